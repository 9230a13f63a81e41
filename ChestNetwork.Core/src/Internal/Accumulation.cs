using System.Collections.Generic;

namespace ChestNetwork.Core.Internal;

/// <summary>
/// Shared bookkeeping helpers.
/// </summary>
internal static class Accumulation
{
	/// <summary>Adds `amount` to the total recorded under `key`, starting from zero.</summary>
	public static void Accumulate<TKey>(
		this IDictionary<TKey, long> totals, TKey key, long amount)
	{
		// A missing key leaves current at 0, so the first call stores the amount itself.
		totals.TryGetValue(key, out var current);
		totals[key] = current + amount;
	}
}
