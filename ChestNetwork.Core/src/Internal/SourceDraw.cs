namespace ChestNetwork.Core.Internal;

/// <summary>
/// Draws an amount from source containers. Reserve consumption and withdrawal both drain
/// containers in order under their own per-container spare rule.
/// </summary>
internal static class SourceDraw
{
    /// <summary>
    /// Fills <paramref name="amount"/> from sources in order. When <paramref name="keepOnePerContainer"/>
    /// is set, each container first gives up everything beyond one copy of the item before the fill
    /// falls through to using those last copies; otherwise containers are drained in order outright.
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
        long satisfied = 0;
        // The first pass caps each container at its spare beyond one copy. Last copies are touched
        // only if every spare together falls short.
        if (keepOnePerContainer)
        {
            satisfied = GreedyAllocation.Allocate(
                amount,
                count,
                i => Math.Min(capacityOf(sourceAt(i)), sourceAt(i).Spare(itemId)),
                (i, units) => onDrawn(i, sourceAt(i), units));
        }

        // The second pass reads capacityOf again, so onDrawn must shrink what it reports. Example:
        // need 5 from containers holding 3 and 2; spares give 2 and 1, and last copies give 2.
        return satisfied + GreedyAllocation.Allocate(
            amount - satisfied,
            count,
            i => capacityOf(sourceAt(i)),
            (i, units) => onDrawn(i, sourceAt(i), units));
    }
}
