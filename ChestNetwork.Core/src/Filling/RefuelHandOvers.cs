namespace ChestNetwork.Core.Filling;

/// <summary>
/// Pending hand-overs: refuels handed to another peer and not yet confirmed, at most
/// one per machine and up to a limit, each with the owner it was sent to and when.
/// </summary>
/// <remarks>
/// An entry is cleared when the result comes back, and failing that when it is older
/// than the timeout.
/// </remarks>
public sealed class RefuelHandOvers
{
    private readonly Dictionary<string, Asked> _asked =
        new(StringComparer.Ordinal);

    public RefuelHandOvers(double timeout, int maxAwaited)
    {
        Timeout = timeout;
        // A limit below one is raised to one, so a hand-over can always be pending.
        MaxAwaited = Math.Max(1, maxAwaited);
    }

    public double Timeout { get; }
    public int MaxAwaited { get; }
    public int Count => _asked.Count;
    public bool HasRoom => _asked.Count < MaxAwaited;
    /// <summary>
    /// This is a live view of the keys, so enumerating it while asking or expiring throws.
    /// </summary>
    public IReadOnlyCollection<string> Awaited => _asked.Keys;

    /// <returns>False when the machine is already awaited or the table is full.</returns>
    public bool Ask(string machineId, long owner, double now)
    {
        // A repeated ask keeps the first owner and time, so it does not push the expiry back.
        if (_asked.ContainsKey(machineId) || !HasRoom) return false;
        _asked[machineId] = new Asked(owner, now);
        return true;
    }

    /// <summary>The result arrived; returns the owner it was sent to.</summary>
    public bool Arrived(string machineId, out long owner)
    {
        if (!_asked.TryGetValue(machineId, out var asked))
        {
            // Zero is only a placeholder, so check the return value.
            owner = 0;
            return false;
        }
        _asked.Remove(machineId);
        owner = asked.Owner;
        return true;
    }

    /// <summary>Drops every entry at least as old as the timeout; returns what was dropped, oldest first.</summary>
    public IReadOnlyList<string> Expire(double now)
    {
        // Entries expire at or past the timeout: one asked at 10 with a timeout of 5 expires at
        // 15. The list is built before removing because a Dictionary cannot change
        // mid-enumeration.
        var expired = _asked.Where(entry => now - entry.Value.At >= Timeout)
            .OrderBy(entry => entry.Value.At).ThenBy(entry => entry.Key, StringComparer.Ordinal)
            .Select(entry => entry.Key).ToList();
        foreach (var machineId in expired) _asked.Remove(machineId);
        return expired;
    }

    public void Clear() => _asked.Clear();

    private readonly struct Asked
    {
        public Asked(long owner, double at)
        {
            Owner = owner;
            At = at;
        }
        public long Owner { get; }
        public double At { get; }
    }
}
