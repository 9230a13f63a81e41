namespace ChestNetwork.Core.Internal;

internal static class Deduplication
{
    /// <summary>
    /// Keeps the first occurrence of each id and drops nulls or empty ids.
    /// An id carried by differing records is dropped entirely: the source was
    /// contradicting itself, and a view the game never owned cannot open its
    /// door — while the surviving record could.
    /// </summary>
    public static List<T> ById<T>(IEnumerable<T>? source, Func<T, string> idOf) where T : class, IEquatable<T>
    {
        List<T> unique = [];
        if (source is null)
        {
            return unique;
        }

        Dictionary<string, int> seen = new(StringComparer.Ordinal);
        HashSet<string>? conflicting = null;
        foreach (T item in source)
        {
            if (item is null)
            {
                continue;
            }

            string id = idOf(item);
            if (string.IsNullOrEmpty(id))
            {
                continue;
            }

            if (seen.TryGetValue(id, out int position))
            {
                // Identical repeats are dropped silently. Only a repeat that differs from the
                // first record marks the id as conflicting.
                if (!unique[position].Equals(item))
                {
                    (conflicting ??= new HashSet<string>(StringComparer.Ordinal)).Add(id);
                }
            }
            else
            {
                seen.Add(id, unique.Count);
                unique.Add(item);
            }
        }

        if (conflicting is not null)
        {
            // Every record with a conflicting id is removed, including the first one that was
            // kept.
            unique.RemoveAll(item => conflicting.Contains(idOf(item)));
        }

        return unique;
    }
}
