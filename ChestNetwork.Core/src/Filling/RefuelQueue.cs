namespace ChestNetwork.Core.Filling;

/// <summary>
/// Machines waiting for fuel: at most one per id, kept in the order they were noticed.
/// </summary>
public sealed class RefuelQueue
{
    private readonly Queue<string> _order = new();
    private readonly HashSet<string> _queued = new(StringComparer.Ordinal);

    /// <summary>
    /// The set and the queue change together, so both hold the same count.
    /// </summary>
    public int Count => _queued.Count;

    /// <returns>False if the machine was already waiting.</returns>
    public bool Enqueue(string machineId)
    {
        // Null is refused. Once dequeued, a machine can be queued again.
        if (machineId == null || !_queued.Add(machineId)) return false;
        _order.Enqueue(machineId);
        return true;
    }

    public bool TryDequeue(out string machineId)
    {
        // Gives an empty string, not null, on failure.
        if (_order.Count == 0) { machineId = string.Empty; return false; }
        machineId = _order.Dequeue();
        _queued.Remove(machineId);
        return true;
    }

    public void Clear()
    {
        _order.Clear();
        _queued.Clear();
    }
}
