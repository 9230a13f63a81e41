namespace ChestNetwork.Core.Internal;

internal sealed class SourceStock
{
    /// <summary>
    /// Buckets are sorted ascending and ties keep their tally order, so draw
    /// order matches Valheim's EmptyOne and therefore service allocations.
    /// </summary>
    public SourceStock(string? containerId, Dictionary<ItemKey, long> tally)
    {
        ContainerId = containerId;

        foreach (KeyValuePair<ItemKey, long> item in tally)
        {
            if (!_bucketsByItem.TryGetValue(item.Key.ItemId, out List<Bucket>? buckets))
            {
                buckets = [];
                _bucketsByItem.Add(item.Key.ItemId, buckets);
            }

            buckets.Add(new Bucket(item.Key.Quality, item.Value));
        }

        foreach (List<Bucket> buckets in _bucketsByItem.Values)
        {
            // List.Sort is not stable, so ties in quality are not guaranteed to keep tally order.
            buckets.Sort((a, b) => a.Quality.CompareTo(b.Quality));
        }
    }

    private readonly Dictionary<string, List<Bucket>> _bucketsByItem =
        new(StringComparer.Ordinal);

    /// <summary>Null for virtual sources, which are never kept down to one copy.</summary>
    public string? ContainerId { get; }

    public long Total(string itemId)
    {
        long total = 0;
        if (_bucketsByItem.TryGetValue(itemId, out List<Bucket>? buckets))
        {
            foreach (Bucket bucket in buckets)
            {
                total += bucket.Remaining;
            }
        }

        return total;
    }

    public long Available(string itemId, Func<int, bool> accepts)
    {
        long total = 0;
        if (_bucketsByItem.TryGetValue(itemId, out List<Bucket>? buckets))
        {
            foreach (Bucket bucket in buckets)
            {
                if (accepts(bucket.Quality))
                {
                    total += bucket.Remaining;
                }
            }
        }

        return total;
    }

    /// <summary>
    /// How much may be taken while one unit stays behind — zero for a mirror
    /// onto a copy the network already owns. Virtual sources stock a single
    /// pass and never keep a copy.
    /// </summary>
    public long Spare(string itemId)
    {
        // With one copy or none, Spare is 0.
        return ContainerId is null ? long.MaxValue : Math.Max(0, Total(itemId) - 1);
    }

    /// <summary>
    /// Takes up to units, lowest quality first among bucket copies whose
    /// quality is accepted. onTaken reports each bucket copy drawn and is how the
    /// authority keeps its own inventory in step with what the method promised.
    /// Returns what was actually taken.
    /// </summary>
    public long Take(string itemId, long units, Func<int, bool> accepts, Action<int, long> onTaken)
    {
        // Indexing throws KeyNotFoundException for an item with no buckets, so callers must only
        // take items the source stocks.
        List<Bucket> buckets = _bucketsByItem[itemId];
        return GreedyAllocation.Allocate(units, buckets.Count, i => accepts(buckets[i].Quality) ? buckets[i].Remaining : 0, (i, amount) =>
        {
            // Remaining is changed here, so later Total, Spare and Available calls see the reduced
            // stock.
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
