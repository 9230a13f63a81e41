namespace ChestNetwork.Core.Armor;

/// <summary>How heavily each kind of difference from the chosen set counts against a piece.</summary>
public sealed record ArmorFillSettings
{
    /// <summary>
    /// Default weights differ by factors of ten, so one set mismatch outweighs up to nine tier
    /// steps.
    /// </summary>
    private double _setWeight = 100;
    private double _tierWeight = 10;
    private double _qualityWeight = 1;

    /// <summary>Penalty for a piece that belongs to a different set than the anchor.</summary>
    /// <remarks>Set differs before tier or quality: a mixed set is not the set the player reached for.</remarks>
    public double SetWeight { get => _setWeight; init => _setWeight = Checked(value, nameof(SetWeight)); }

    /// <summary>Penalty per tier a piece sits away from the anchor's tier.</summary>
    public double TierWeight { get => _tierWeight; init => _tierWeight = Checked(value, nameof(TierWeight)); }

    /// <summary>Penalty per quality a piece sits from the set's reference quality.</summary>
    public double QualityWeight { get => _qualityWeight; init => _qualityWeight = Checked(value, nameof(QualityWeight)); }

    /// <summary>Whether the hotbar stays out of reach of the planner.</summary>
    public bool ProtectHotbar { get; init; } = true;

    /// <summary>
    /// One shared instance; records are immutable through init, so sharing it is harmless.
    /// </summary>
    public static ArmorFillSettings Default { get; } = new();

    private static double Checked(double value, string name)
    {
        // Written as !(value >= 0) so NaN fails too, along with negatives and infinities.
        if (!(value >= 0) || double.IsInfinity(value))
            throw new ArgumentOutOfRangeException(name, value, "Must be a finite number, zero or more.");

        return value;
    }
}
