/*
 * Checks that decoding kept every item and quality at its saved total amount; a saved stack with
 * no item id fails the check.
 */
using System.Collections.Generic;
using System.Linq;

namespace ChestNetwork.Core.Serving;

// Checks that a decoded container kept its contents exactly.
public static class InventoryIntegrity
{
    public static bool IsPreserved(IEnumerable<SavedStack> saved, IEnumerable<SavedStack> decoded)
    {
        // Materialized once, because it is scanned for null ids and then totalled.
        var source = saved.ToList();
        if (source.Any(stack => stack.ItemId is null)) return false;
        var before = Totals(source);
        var after = Totals(decoded);
        // Equal key counts plus each saved total matching means the totals are identical, so
        // stacks of 4 and 6 may decode as one stack of 10.
        return before.Count == after.Count && before.All(total => after.TryGetValue(total.Key, out var amount) && amount == total.Value);
    }

    static Dictionary<(string ItemId, int Quality), long> Totals(IEnumerable<SavedStack> stacks)
        => stacks.GroupBy(stack => (stack.ItemId, stack.Quality)).ToDictionary(group => group.Key, group => group.Sum(stack => (long)stack.Amount));
}
