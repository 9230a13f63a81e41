using System;
using System.Collections.Generic;

namespace ChestNetwork.Core.Internal;

/// <summary>
/// Pure helpers for container id lists.
/// </summary>
internal static class ContainerIds
{
	/// <summary>
	/// Distinct non-null ids in the order first seen.
	/// </summary>
	public static IReadOnlyList<string> Touched(IEnumerable<string> ids)
	{
		List<string> touched = [];
		// Ordinal comparison keeps ids that differ only in case distinct. Null is skipped before
		// it reaches the set.
		HashSet<string> seen = new(StringComparer.Ordinal);
		foreach (var id in ids)
		{
			if (id != null && seen.Add(id))
				touched.Add(id);
		}
		return touched;
	}
}
