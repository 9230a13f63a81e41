namespace ChestNetwork.Core.Filling;

public enum FuelRoomKind
{
    Fire,
    Stored,
}

/// <summary>
/// What a fuel-using machine is allowed to take. A fire keeps its maximum as a float,
/// while a stored furnace keeps an integer and takes whole units only.
/// </summary>
public sealed record FuelRule(FuelRoomKind Kind, double MaxFuel, bool Refillable)
{
    /// <summary>
    /// The brazier or fire pit. It takes fuel only when it can be refilled, does not burn
    /// forever and has a fuel item.
    /// </summary>
    public static FuelRule Fire(double maxFuel, bool canRefill, bool infiniteFuel, bool hasFuelItem) =>
        new(FuelRoomKind.Fire, maxFuel, canRefill && !infiniteFuel && hasFuelItem);

    /// <summary>
    /// Refillable only with a fuel item and a positive maximum. The maximum is whole, so Room's
    /// ceiling on it changes nothing: max 10 with fuel 3.2 gives 10 − 4 = 6.
    /// </summary>
    public static FuelRule Stored(int maxFuel, bool hasFuelItem) =>
        new(FuelRoomKind.Stored, maxFuel, hasFuelItem && maxFuel > 0);

    /// <summary>How much more fuel the machine will take, or NaN for a machine that
    /// is not a valid target at all.</summary>
    public double Room(double fuel) => !Refillable ? double.NaN
        : Kind is FuelRoomKind.Fire
            // Floor, not ceiling: only whole pieces fit.
            ? Math.Max(0, Math.Floor(MaxFuel - fuel))
            // A stored furnace counts both values in whole units.
            : Math.Max(0, Math.Ceiling(MaxFuel) - Math.Ceiling(fuel));

    /// <summary>The fuel left once <paramref name="units"/> have been put in.</summary>
    public double Added(double fuel, long units)
    {
        // Zero or negative units leave the fuel as it was, so this never lowers a reading.
        if (units < 1) return fuel;
        if (Kind is FuelRoomKind.Fire) return fuel + units;            // the burner Adds a plain float
        // Fuel 8 of 10 plus 5 units gives 10, not 13.
        return Math.Min(Math.Max(fuel + units, 0), MaxFuel);          // the furnace Adds and clamps to [0, max]
    }
}

/// <summary>
/// Remembers each machine's reading between checks, to notice that one unit was
/// burned while this side wasn't watching.
/// </summary>
public sealed class FuelWatch
{
    private readonly Dictionary<string, double> _last = new(StringComparer.Ordinal);

    public int Count => _last.Count;

    /// <summary>Records <paramref name="fuel"/> and reports whether one unit of it was
    /// burned since the last reading. The first reading for a machine is a baseline
    /// and counts nothing.</summary>
    public bool Observe(string machineId, double fuel)
    {
        // The overwrite runs on every call, so a reading that burned nothing still becomes the
        // next baseline.
        var burned = _last.TryGetValue(machineId, out var prev) && FuelConsumption.UnitBurned(prev, fuel);
        _last[machineId] = fuel;
        return burned;
    }

    /// <summary>Forgets every machine not in <paramref name="watched"/>.</summary>
    public void KeepOnly(IEnumerable<string> watched)
    {
        var keep = new HashSet<string>(watched, StringComparer.Ordinal);
        // The keys are copied first because removing from a Dictionary while enumerating it
        // throws.
        foreach (var id in new List<string>(_last.Keys)) if (!keep.Contains(id)) _last.Remove(id);
    }

    public void Clear() => _last.Clear();
}
