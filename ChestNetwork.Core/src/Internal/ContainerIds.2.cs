namespace ChestNetwork.Core.Internal;

/// <summary>
/// The containers a plan or send physically touched. A multi-drawer cabinet
/// expands to one view per drawer, all naming the same piece of furniture, so
/// an identity-less inventory counts once.
/// </summary>
internal static class ContainerIds
{
    public static IReadOnlyList<string> Touched(IEnumerable<string> ids)
    {
        List<string> touched = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (string id in ids)
        {
            // Order of first appearance is kept. Null ids are skipped, and repeated drawer ids
            // collapse to one entry.
            if (id is not null && seen.Add(id))
            {
                touched.Add(id);
            }
        }

        return touched;
    }
}
