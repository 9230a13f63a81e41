/*
 * These tests check that a host ModConfig survives ModConfigCodec's encoding on its way to a
 * client. A config missing a required key is refused and leaves the default. Only a peer with the
 * same Protocol version is compatible.
 */
using ChestNetwork.Core.Filling;
using ChestNetwork.Core.Multiplayer;

namespace ChestNetwork.Core.Tests;

public class MultiplayerTests
{
    /// <summary>
    /// The forbidden item "a|b" contains the pipe that separates encoded fields, as the missing-key
    /// test's split shows, so the codec must carry it intact.
    /// </summary>
    private static ModConfig HostConfig()
    {
        var config = ModConfig.Default with
        {
            ConnectionRule = ConnectionRule.StationInsideZone,
            InclusiveBoundaries = false,
            ExcludedContainerKinds = [ContainerKind.Ship],
            QualityMatching = QualityMatching.AtLeast,
            AllowEquippedItems = true,
            AutoRefuel = false,
        };
        config.AutoRefuelSettings = FillSettings.Default with
        {
            MinimumReserve = 4, ReserveScope = ReserveScope.PerContainer, MaxPerAction = 20, ForbiddenItems = ["Resin", "a|b"],
        };
        config.ServerKeepsChests = true;
        config.ChestReserve = 3;
        config.OpeningSafetyDelay = 1500;
        return config;
    }

    [Fact]
    public void HostConfigSurvivesTheTripToAClient()
    {
        var sent = HostConfig();
        // The decode error is passed as the assertion message so a failure shows why.
        Assert.True(ModConfigCodec.TryDecode(ModConfigCodec.Encode(sent), out var got, out var error), error);

        Assert.Equal(
            (sent.ConnectionRule, sent.InclusiveBoundaries, sent.QualityMatching, sent.AllowEquippedItems, sent.AutoRefuel),
            (got.ConnectionRule, got.InclusiveBoundaries, got.QualityMatching, got.AllowEquippedItems, got.AutoRefuel));
        // A null station list comes back null, not empty; the listed case at the end checks that a
        // real list survives.
        Assert.Null(got.AllowedStationTypes);
        Assert.Equal([ContainerKind.Ship], got.ExcludedContainerKinds);
        Assert.Equal((true, 3, 1500), (got.ServerKeepsChests, got.ChestReserve, got.OpeningSafetyDelay));
        Assert.Equal((4, ReserveScope.PerContainer, (int?)20), (got.AutoRefuelSettings.MinimumReserve,
            got.AutoRefuelSettings.ReserveScope, got.AutoRefuelSettings.MaxPerAction));
        // Forbidden items are compared after sorting, since their order after decoding is not
        // asserted.
        Assert.Equal(["Resin", "a|b"], got.AutoRefuelSettings.ForbiddenItems.Order(StringComparer.Ordinal));

        var listed = sent with { AllowedStationTypes = ["$piece_forge"] };
        Assert.True(ModConfigCodec.TryDecode(ModConfigCodec.Encode(listed), out got, out _));
        Assert.Equal(["$piece_forge"], got.AllowedStationTypes!);
    }

    [Theory]
    [InlineData("rule")]
    [InlineData("keep")]
    [InlineData("chestreserve")]
    public void AConfigMissingAKeyIsRefusedAndLeavesTheDefault(string key)
    {
        // One "key=value" field is dropped from the pipe-separated text to simulate a missing key.
        var text = string.Join("|", ModConfigCodec.Encode(HostConfig()).Split('|')
            .Where(field => !field.StartsWith(key + "=", StringComparison.Ordinal)));

        Assert.False(ModConfigCodec.TryDecode(text, out var config, out var error));
        Assert.Equal($"Missing key '{key}'.", error);
        // On failure the out config is the same Default instance, not a copy.
        Assert.Same(ModConfig.Default, config);
    }

    [Theory]
    [InlineData(6, true)]
    [InlineData(4, false)]
    public void OnlyTheSameProtocolVersionIsCompatible(int remote, bool compatible)
    {
        // Version 6 is current, and an older version 4 is refused.
        Assert.Equal(6, Protocol.Version);
        Assert.Equal(compatible, Protocol.IsCompatible(remote));
    }
}
