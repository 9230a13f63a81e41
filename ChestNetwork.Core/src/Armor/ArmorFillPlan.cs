/*
 * Holds the weights and hotbar option for filling armor, plus the resulting plan of one chosen
 * piece per slot. The weights are checked when an initializer sets them. The plan works out its
 * touched-container list once, from the container IDs of its chosen pieces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core.Internal;

namespace ChestNetwork.Core.Armor;

public sealed record ArmorFillSettings
{
    /// <summary>
    /// These defaults are used when an initializer omits a weight; they never pass through Checked.
    /// </summary>
    private readonly double _setWeight = 100;
    private readonly double _tierWeight = 10;
    private readonly double _qualityWeight = 1;

    public double SetWeight
    {
        get => _setWeight;
        init => _setWeight = Checked(value, nameof(SetWeight));
    }

    public double TierWeight
    {
        get => _tierWeight;
        init => _tierWeight = Checked(value, nameof(TierWeight));
    }

    public double QualityWeight
    {
        get => _qualityWeight;
        init => _qualityWeight = Checked(value, nameof(QualityWeight));
    }

    public bool ProtectHotbar { get; init; } = true;

    /// <summary>
    /// NaN fails the value &gt;= 0 test, so it throws just as -1 or PositiveInfinity does, naming
    /// the property being set.
    /// </summary>
    private static double Checked(double value, string name)
        => value >= 0 && !double.IsInfinity(value)
            ? value
            : throw new ArgumentOutOfRangeException(name, value, "Must be a finite number, zero or more.");

    public static ArmorFillSettings Default { get; } = new();
}

public sealed class ArmorFillPlan : INetworkPlan
{
    internal ArmorFillPlan(string anchorSet, int anchorTier, int referenceQuality,
        IReadOnlyList<KeyValuePair<ArmorSlot, ArmorPiece>> choices)
    {
        AnchorSet = anchorSet;
        AnchorTier = anchorTier;
        ReferenceQuality = referenceQuality;
        Choices = choices;
        // Worked out only here, so it reflects the choices as they were at construction.
        ContainersTouched = ContainerIds.Touched(choices.Select(choice => choice.Value.ContainerId));
    }

    public string AnchorSet { get; }
    public int AnchorTier { get; }
    public int ReferenceQuality { get; }
    public IReadOnlyList<KeyValuePair<ArmorSlot, ArmorPiece>> Choices { get; }
    public IReadOnlyList<string> ContainersTouched { get; }
    public bool IsEmpty => Choices.Count == 0;
}
