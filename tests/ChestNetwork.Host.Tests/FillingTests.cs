/*
 * Runs host scripts that start once the server keeps the network's chests, then checks the printed
 * machine, chest and inventory states. It covers filling the aimed machine, filling every machine
 * of a family, the server's automatic refuel, and how reserves and the inventory setting limit
 * what is taken. Assertions match text anywhere in the single output string, where each chest line
 * gives a slot position and its stack.
 */
namespace ChestNetwork.Host.Tests;

/// <summary>Through the host: filling the aimed machine, every machine of a family, and the
/// server's refuel. Each script first lets the server take its network's chests into keeping.</summary>
public class FillingTests
{
    [Fact]
    public void FillTheAimedSmelter_FromInventoryThenChests_ThenItIsFull()
    {
        var output = HostProcess.RunOnceChestsAreKept("aim smelter.ore\naltuse\nmachine smelter\nchest chest2\ninv\naltuse\n");

        Assert.Contains("[Left Shift + E] Fill from chests", output);
        Assert.Contains("centre: +10 Copper ore", output);                // 3 from the inventory, 7 from chest2
        Assert.Contains("Smelter: ore 10/10 (CopperOre x10)", output);
        Assert.Contains("1,0  Copper ore x5", output);
        Assert.DoesNotContain("3,1  Copper ore", output);
        // The second altuse meets a smelter that is already full.
        Assert.Contains("centre: Already full", output);
    }

    /// <summary>
    /// The smelter takes Coal up to 20/20 and the cooking station and campfire take Wood. The last
    /// row fills smelter2's ore through a configured F shortcut.
    /// </summary>
    [Theory]
    [InlineData("aim smelter.fuel\naltuse\nmachine smelter", "centre: +20 Coal", "fuel 20/20")]
    [InlineData("aim cooking.fuel\naltuse\nmachine cooking", "centre: +9 Wood", "Cooking station: fuel 9.9")]
    [InlineData("aim fire\naltuse\nmachine fire", "centre: +7 Wood", "Campfire: fuel 9.")]
    [InlineData("config Interaction.Shortcut F\naim smelter2.ore\nshortcut\nmachine smelter2", "centre: +10 Copper ore", "ore 10/10")]
    public void FillThroughFuelSwitchesAFireAndTheShortcut(string script, string message, string state)
    {
        var output = HostProcess.RunOnceChestsAreKept(script + "\n");
        Assert.Contains(message, output);
        Assert.Contains(state, output);
    }

    [Fact]
    public void FillEveryMachineOfTheFamily_SaysHowManyFilledAndShort()
    {
        var output = HostProcess.RunOnceChestsAreKept("aim smelter.ore\ntype A\nmachines\nchest chest2\n");

        // The 14 Copper ore are the first smelter's 10 plus the second's 4, and the second also
        // takes the 5 Tin ore.
        Assert.Contains("centre: 2 machine(s) filled: +14 Copper ore, +34 Coal, +5 Tin ore", output);
        Assert.Contains("Not enough in the chests for 1 machine(s)", output);
        Assert.Contains("Smelter: ore 10/10 (CopperOre x10), fuel 20/20", output);
        Assert.Contains("Smelter: ore 9/10 (CopperOre x4, TinOre x5), fuel 16/20", output);
        Assert.Contains("Charcoal kiln: ore 0/25", output);                 // another family
        Assert.Contains("0,0  Coal x1\n    1,0  Copper ore x1\n    2,0  Tin ore x1", output);
    }

    [Theory]
    [InlineData("true", "0", "Campfire: fuel 9.", "Wood x10")]
    [InlineData("true", "35", "Campfire: fuel 0/10, out", "Wood x36")]      // the reserve leaves 4 of 40 (less the chest's 1)
    [InlineData("false", "0", "Campfire: fuel 0/10, out", "Wood x40")]
    public void RefuelFromTheServer_KeepsItsReserve_AndStopsWhenOff(string enabled, string reserve, string fire, string wood)
    {
        // Row one refuels the fire from chest1's 40 Wood, down to 10, and only there does smelter2
        // reach fuel 20/20. Switched off, no refuel is logged and chest1 keeps all 40.
        var output = HostProcess.RunOnceChestsAreKept($"config AutoRefuel.Enabled {enabled}\nconfig AutoRefuel.MinimumReserve {reserve}\n"
            + "aim smelter2.ore\naltuse\nframes 130 0.5\nmachine smelter2\nmachine fire\nchest chest1\n");

        Assert.Contains(fire, output);
        Assert.Contains("0,0  " + wood + "\n", output);
        Assert.Equal(enabled == "true" && reserve == "0", output.Contains("fuel 20/20"));
        Assert.Equal(enabled == "true", output.Contains("Refuel of fire"));
    }

    [Theory]
    [InlineData("8", "0", "centre: +4 Copper ore\n", "Copper ore x8")]   // Filling.MinimumReserve kept across the network
    [InlineData("0", "5", "centre: +7 Copper ore, +1 Tin ore", "Copper ore x5")] // Containers.ChestReserve kept per chest
    public void FillKeepsTheInventoryUseAndTheReserves(string minimum, string chestReserve, string message, string left)
    {
        // Neither row takes from the inventory. Row one keeps 8 of the 12 Copper ore at 1,0, so
        // +4; row two keeps 5 there, so +7. The 3 at 3,1 stay in both rows.
        var output = HostProcess.RunOnceChestsAreKept($"config Filling.InventoryUse Never\nconfig Filling.MinimumReserve {minimum}\n"
            + $"config Containers.ChestReserve {chestReserve}\naim smelter.ore\naltuse\nchest chest2\ninv\n");

        Assert.Contains(message, output);
        Assert.Contains("1,0  " + left + "\n", output);
        Assert.Contains("3,1  Copper ore x3", output);
    }

    [Fact]
    public void WithFillingOff_TheGameAddsOneAndTheChestsStay()
    {
        var output = HostProcess.RunOnceChestsAreKept("config Filling.Enabled false\naim smelter.ore\naltuse\nchest chest2\n");

        Assert.DoesNotContain("Fill from chests", output);
        Assert.Contains("centre: Added Copper ore", output);
        // The game's own add takes one ore from the inventory, and chest2's 12 stay where they
        // are.
        Assert.Contains("1,0  Copper ore x12", output);
    }

    [Fact]
    public void WithNothingUsableInTheNetwork_ItSaysSo()
    {
        var output = HostProcess.RunOnceChestsAreKept("config Filling.InventoryUse Never\nconfig Containers.ChestReserve 12\naim smelter.ore\naltuse\nmachine smelter\n");

        // With the inventory excluded and a reserve of 12 per chest, nothing is usable and the
        // smelter stays empty.
        Assert.Contains("centre: Nothing to add", output);
        Assert.Contains("Smelter: ore 0/10", output);
    }
}
