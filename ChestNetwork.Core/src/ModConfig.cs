using System;
using System.Collections.Generic;
using ChestNetwork.Core.Filling;

namespace ChestNetwork.Core;

/// <summary>
/// The mod's settings. Built as a plain resolved value: a host turns its own
/// configuration format into one of these before handing it to the planner, so the
/// planner never has to know where the numbers came from.
/// </summary>
public sealed record ModConfig
{
    /// <summary>
    /// A missing config falls back to the default; an unknown connection rule or
    /// quality matching throws instead of reaching access checks or the fill algorithm.
    /// </summary>
    internal static ModConfig Validate(ModConfig? config)
    {
        // A null config is replaced by Default before the enum checks, so Default itself must
        // carry defined enum values.
        var result = config ?? Default;
        // Enum.IsDefined catches values cast from out-of-range integers, which the type system
        // would otherwise accept.
        if (!Enum.IsDefined(typeof(ConnectionRule), result.ConnectionRule))
        {
            throw new ArgumentOutOfRangeException(nameof(config), result.ConnectionRule, "Unknown connection rule.");
        }

        if (!Enum.IsDefined(typeof(QualityMatching), result.QualityMatching))
        {
            throw new ArgumentOutOfRangeException(nameof(config), result.QualityMatching, "Unknown quality matching.");
        }

        return result;
    }

    public static ModConfig Default { get; } = new();

    public ConnectionRule ConnectionRule { get; init; }

    /// <summary>
    /// Defaults to true, so the boundaries are included unless a host turns this off.
    /// </summary>
    public bool InclusiveBoundaries { get; init; } = true;

    /// <summary>Null admits every station type.</summary>
    public IReadOnlyCollection<string>? AllowedStationTypes { get; init; }

    /// <summary>
    /// By default, cart and ship containers are left out of the network unless a host supplies a
    /// different set.
    /// </summary>
    public IReadOnlyCollection<ContainerKind> ExcludedContainerKinds { get; init; }
        = new[] { ContainerKind.Cart, ContainerKind.Ship };

    public QualityMatching QualityMatching { get; init; }

    public bool AllowEquippedItems { get; init; }

    public bool AutoRefuel { get; init; } = true;

    // Settable, since the codec assigns these after a `with`.
    public FillSettings AutoRefuelSettings { get; set; } = FillSettings.Default;

    public bool ServerKeepsChests { get; set; }

    /// <summary>Units of each item a chest keeps back from the network.</summary>
    public int ChestReserve { get; set; }

    /// <summary>How long, in milliseconds, a chest opening waits for reclaims; the gate's own 5 s.</summary>
    public int OpeningSafetyDelay { get; set; } = 5000;
}
