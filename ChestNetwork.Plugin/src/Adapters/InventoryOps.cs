/*
 * Removes an amount of one item, matched by name and quality, from an inventory by handing the
 * matching stacks, their sizes and a RemoveItem callback to GreedyAllocation.Allocate, whose
 * result is returned.
 */
using System.Linq;
using ChestNetwork.Core.Internal;
using ItemData = ItemDrop.ItemData;

namespace ChestNetwork.Plugin.Adapters;

/// <summary>
/// Removes items from an inventory by name and quality.
/// </summary>
internal static class InventoryOps
{
    public static long Remove(
        Inventory inventory,
        string itemName,
        int quality,
        long amount,
        bool includeEquipped)
    {
        // ToList fixes the matches, so each index keeps naming the same stack while RemoveItem
        // changes the inventory.
        var matching = inventory.GetAllItems()
                .Where(item => item.m_shared.m_name == itemName
                               && item.m_quality == quality
                               && GameSnapshots.IsCountable(item)
                               && (!item.m_equipped || includeEquipped)).ToList();

        return GreedyAllocation.Allocate(
            amount,
            matching.Count,
            index => matching[index].m_stack,
            (index, taken) => inventory.RemoveItem(matching[index], (int)taken));
    }
}
