namespace ChestNetwork.Core.Internal;

internal static class SourceDraw
{
    /// <summary>
    /// Draws up to amount from ordered sources, holding one unit back per
    /// source when asked, and reports what each source gave. Shared by the
    /// abstract service and the Valheim adapter so recipe planning and real
    /// retrieval draw containers in exactly the same order.
    /// </summary>
    public static long Draw(
        long amount,
        int count,
        Func<int, SourceStock> sourceAt,
        string itemId,
        bool keepOnePerContainer,
        Func<SourceStock, long> capacityOf,
        Action<int, SourceStock, long> onDrawn)
    {
        long drawn = 0;

        // The first pass respects the one-unit reserve. The second pass takes the rest, so
        // reserves are drawn only after every source's spare is used up.
        if (keepOnePerContainer)
        {
            // One unit stays per container so nothing sublists empty, except
            // where the whole stock is a single copy — those containers emit
            // nothing otherwise.
            drawn = GreedyAllocation.Allocate(amount, count, index =>
            {
                SourceStock source = sourceAt(index);
                return Math.Min(capacityOf(source), source.Spare(itemId));
            }, (index, units) => onDrawn(index, sourceAt(index), units));
        }

        // Example: amount 5, sources holding 3 and 3 with keep-one. The first pass takes 2 and 2,
        // and the second takes 1 from the first source.
        return drawn + GreedyAllocation.Allocate(amount - drawn, count, index => capacityOf(sourceAt(index)), (index, units) => onDrawn(index, sourceAt(index), units));
    }
}
