namespace ChestNetwork.Core.Internal;

internal static class GreedyAllocation
{
    /// <summary>
    /// Walks an ordered collection, giving each element what it can take,
    /// until the amount is exhausted or the walk ends. Returns what was
    /// allocated, which is less than asked when capacity runs out.
    /// </summary>
    public static long Allocate(
        long amount,
        int count,
        Func<int, long> capacityOf,
        Action<int, long> onAllocated)
    {
        long allocated = 0;

        // The walk stops once the amount is met, so later elements are never queried.
        for (int index = 0; index < count && allocated < amount; index++)
        {
            // Negative capacities are treated as zero and skipped without a callback.
            long capacity = Math.Max(0, capacityOf(index));
            long take = Math.Min(capacity, amount - allocated);
            if (take <= 0)
            {
                continue;
            }

            allocated += take;
            onAllocated(index, take);
        }

        return allocated;
    }
}
