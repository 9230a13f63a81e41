namespace ChestNetwork.Core.Filling;

/// <summary>
/// Policy for automatic station loading — what the player chose in the drawer.
/// </summary>
public sealed record FillSettings
{
    private readonly int _minimumReserve;
    private readonly int? _maxPerAction;

    public static FillSettings Default { get; } = new();

    /// <summary>
    /// Where inputs may be withdrawn from.
    /// </summary>
    public InventoryUse InventoryUse { get; init; }

    /// <summary>
    /// Stock held back per material before the station is filled.
    /// </summary>
    public int MinimumReserve
    {
        get => _minimumReserve;
        // Init accessors also run for with-expressions, so a copy cannot skip this check.
        init
        {
            // Zero means nothing is held back.
            if (value < 0)
                throw new ArgumentOutOfRangeException(nameof(MinimumReserve), value, "Must be zero or more.");
            _minimumReserve = value;
        }
    }

    public ReserveScope ReserveScope { get; init; }

    /// <summary>
    /// Cap on units one automatic action may move; null is unlimited.
    /// </summary>
    public int? MaxPerAction
    {
        get => _maxPerAction;
        init
        {
            // Zero is rejected because it would move nothing. Null is the way to say no limit.
            if (value is { } limit && limit <= 0)
                throw new ArgumentOutOfRangeException(nameof(MaxPerAction), value, "Must be positive, or null for no limit.");
            _maxPerAction = value;
        }
    }

    /// <summary>Item ids this cycle is forbidden from withdrawing, as the player keeps them in the drawer.</summary>
    public IReadOnlyCollection<string> ForbiddenItems { get; init; }
}
