/*
 * Adds an amount to a dictionary entry, treating a missing key as a running total of zero.
 */
namespace ChestNetwork.Core.Internal;

internal static class Accumulation
{
    public static void Accumulate<TKey>(this IDictionary<TKey, long> totals, TKey key, long amount)
    {
        totals.TryGetValue(key, out long current);
        totals[key] = current + amount;
    }
}
