namespace ChestNetwork.Core.Internal;

/// <summary>
/// Fills <paramref name="amount"/> from candidates in order, each taking as much as it can. The
/// callback receives only positive allocations; exhausted sources are skipped.
/// </summary>
internal static class GreedyAllocation
{
    public static long Allocate(
        long amount,
        int count,
        Func<int, long> capacityOf,
        Action<int, long> onAllocated)
    {
        long satisfied = 0;
        for (int index = 0; index < count && satisfied < amount; index++)
        {
            // Negative capacities count as zero. Example: amount 10 against capacities 4, 0, 9
            // allocates 4 and 6 and skips index 1. A non-positive amount allocates nothing.
            long wanted = Math.Min(Math.Max(0, capacityOf(index)), amount - satisfied);
            if (wanted <= 0)
                continue;
            satisfied += wanted;
            onAllocated(index, wanted);
        }
        return satisfied;
    }
}
