/*
 * Turns item stacks into amounts keyed by item id and quality, summing stacks that share a key.
 * Null stacks, empty ids and non-positive amounts are skipped. Equipped stacks count in
 * containers, but in the inventory only when the config allows it. Matches checks a stack's
 * quality against an optional required quality.
 */
using System.Collections.Generic;

namespace ChestNetwork.Core.Internal
{
    /// <summary>Tally items by id and quality, ignoring stacks that cannot move.</summary>
    internal static class Stock
    {
        public static Dictionary<ItemKey, long> Tally(IEnumerable<ItemStack>? stacks, bool includeEquipped)
        {
            var tally = new Dictionary<ItemKey, long>();
            // A null list gives an empty tally rather than throwing.
            if (stacks == null)
                return tally;

            foreach (var stack in stacks)
            {
                if (stack == null || string.IsNullOrEmpty(stack.ItemId) || stack.Amount <= 0)
                    continue;
                if (stack.IsEquipped && !includeEquipped)
                    continue;
                var key = new ItemKey(stack.ItemId, stack.Quality);
                // For a new key, existing stays 0, so the first stack simply sets the amount.
                tally.TryGetValue(key, out var existing);
                tally[key] = existing + stack.Amount;
            }
            return tally;
        }

        public static Dictionary<ItemKey, long> TallyInventory(IEnumerable<ItemStack>? inventory, ModConfig config)
            => Tally(inventory, config.AllowEquippedItems);

        public static Dictionary<ItemKey, long> TallyContainer(ContainerSnapshot container)
            => Tally(container.Items, includeEquipped: true);

        public static bool Matches(QualityMatching matching, int stackQuality, int? requiredQuality)
        {
            // No required quality means any quality matches. Otherwise Exact needs equality and
            // any other mode needs at least the required quality; for example, with 2 required, a
            // quality-3 stack matches only in the second case.
            if (requiredQuality == null)
                return true;
            return matching == QualityMatching.Exact
                ? stackQuality == requiredQuality.Value
                : stackQuality >= requiredQuality.Value;
        }
    }
}
