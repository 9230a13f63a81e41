namespace ChestNetwork.Core.Internal;

/// <summary>
/// Collapses duplicate snapshots. The same container or machine is sometimes compressed and
/// reported more than once; limits and item availability must not be double counted.
/// </summary>
internal static class Deduplication
{
    /// <summary>
    /// Keeps the first snapshot per id, dropping exact duplicates. When two genuinely different
    /// snapshots share an id, neither is trustworthy and both are dropped: overwriting one with the
    /// other would let a stale or rogue snapshot replace live data.
    /// </summary>
    public static List<T> ById<T>(IEnumerable<T> source, Func<T, string> idOf)
        where T : class, IEquatable<T>
    {
        List<T> kept = [];
        if (source is null)
            return kept;

        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        HashSet<string>? conflicting = null;
        foreach (T item in source)
        {
            if (item is null)
                continue;
            string id = idOf(item);
            if (string.IsNullOrEmpty(id))
                continue;

            // A repeated id whose snapshot equals the kept one is dropped quietly. A differing one
            // marks the id, and every copy of that id is removed later.
            if (index.TryGetValue(id, out int existingIndex))
            {
                if (!kept[existingIndex].Equals(item))
                    (conflicting ??= new HashSet<string>(StringComparer.Ordinal)).Add(id);
                continue;
            }

            index.Add(id, kept.Count);
            kept.Add(item);
        }

        // Removal waits until after the loop so the stored indices stay valid while scanning.
        // Example: A, B, A′ (same id as A, different content) yields just B.
        if (conflicting is not null)
            kept.RemoveAll(item => conflicting.Contains(idOf(item)));
        return kept;
    }
}
