namespace ChestNetwork.Core.Internal;

/// <summary>
/// What one source container holds as it is being drawn down: each stack is its own bucket and
/// shrinks as units are taken, so two orders against the same container never plan against the same
/// snapshot twice.
/// </summary>
internal sealed class SourceStock
{
    /// <summary>Buckets ordered from lowest to highest quality, mirroring the order items are taken.</summary>
    private readonly Dictionary<string, List<Bucket>> _bucketsByItem = new(StringComparer.Ordinal);

    /// <summary>
    /// One bucket is made per tallied item and quality.
    /// </summary>
    public SourceStock(string containerId, Dictionary<ItemKey, long> tally)
    {
        ContainerId = containerId;
        foreach (KeyValuePair<ItemKey, long> pair in tally)
        {
            if (!_bucketsByItem.TryGetValue(pair.Key.ItemId, out List<Bucket>? buckets))
            {
                buckets = [];
                _bucketsByItem.Add(pair.Key.ItemId, buckets);
            }
            buckets.Add(new Bucket(pair.Key.Quality, pair.Value));
        }
        // Sorting by ascending quality makes Take drain the lowest accepted quality first.
        foreach (List<Bucket> buckets in _bucketsByItem.Values)
            buckets.Sort((a, b) => a.Quality.CompareTo(b.Quality));
    }

    public string ContainerId { get; }

    /// <summary>How much of an item it holds at every quality.</summary>
    public long Total(string itemId)
    {
        long total = 0;
        // An item this container never held totals 0.
        if (_bucketsByItem.TryGetValue(itemId, out List<Bucket>? buckets))
            foreach (Bucket bucket in buckets)
                total += bucket.Remaining;
        return total;
    }

    /// <summary>How much of an item a filter might still match.</summary>
    public long Available(string itemId, Func<int, bool> accepts)
    {
        long total = 0;
        if (_bucketsByItem.TryGetValue(itemId, out List<Bucket>? buckets))
            foreach (Bucket bucket in buckets)
                if (accepts(bucket.Quality))
                    total += bucket.Remaining;
        return total;
    }

    /// <summary>Everything beyond one copy of the item — what the reserve phase may take.</summary>
    public long Spare(string itemId) =>
        ContainerId is null ? long.MaxValue : Math.Max(0, Total(itemId) - 1);

    /// <summary>
    /// Takes up to <paramref name="units"/> of an item from the lowest qualities it accepts, returning
    /// what it could. Reporting goes through the callback so each order keeps its own where-it-came-from
    /// tally while all of them are drawn against the same stock.
    /// </summary>
    public long Take(string itemId, long units, Func<int, bool> accepts, Action<int, long> onTaken)
    {
        // The indexer throws KeyNotFoundException for an item this container never held.
        List<Bucket> buckets = _bucketsByItem[itemId];
        // Rejected qualities report zero capacity and are skipped.
        return GreedyAllocation.Allocate(
            units,
            buckets.Count,
            i => accepts(buckets[i].Quality) ? buckets[i].Remaining : 0,
            (i, amount) =>
            {
                // Remaining shrinks here so later orders see only what is left. Example: quality 0
                // ×3 and quality 2 ×5, taking 4 at any quality, takes 3 and then 1.
                buckets[i].Remaining -= amount;
                onTaken(buckets[i].Quality, amount);
            });
    }

    private sealed class Bucket
    {
        public Bucket(int quality, long remaining)
        {
            Quality = quality;
            Remaining = remaining;
        }

        public int Quality { get; }
        public long Remaining { get; set; }
    }
}
