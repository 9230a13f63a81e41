using ChestNetwork.Plugin.Machines;
using ChestNetwork.Plugin.Telemetry;

namespace ChestNetwork.Plugin.Adapters;

/// <summary>
/// Returned items go where the player would put them: into the inventory when
/// there is room, and onto the ground when there is none.
/// </summary>
internal static class ItemReturn
{
    /// <summary>
    /// Gives back <paramref name="amount"/> of an item, found by its prefab name, in
    /// chunks of at most one stack. Each chunk goes into the inventory, or onto the
    /// ground when it does not fit.
    /// </summary>
    public static void GiveBack(Player player, string itemId, int quality, long amount)
    {
        var prefab = PrefabIndex.Find(itemId);
        if (prefab == null)
        {
            ChestNetworkPlugin.Log.LogError(
                $"Cannot give back {amount} {itemId}: unknown item.");
            return;
        }

        var remaining = amount;
        // An amount of zero or below gives nothing back. Example: max stack 50 and amount 120 give
        // chunks of 50, 50 and 20.
        while (remaining > 0)
        {
            // The minimum never exceeds the max stack size, so the cast to int cannot overflow.
            var chunk = (int)System.Math.Min(
                remaining, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
            remaining -= chunk;

            if (!TryAddToInventory(player, prefab, chunk, quality))
            {
                // The dropped item is a fresh clone of the prefab's data at the requested quality.
                // Drop sets the count to the chunk.
                var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_quality = quality;

                Drop(player, item, chunk);
                ModTelemetry.Record(chunk,
                    (metrics, units) => metrics.ItemReturns.Add(units, "ground"));
            }
        }
    }

    private static bool TryAddToInventory(
        Player player,
        UnityEngine.GameObject prefab,
        int chunk,
        int quality)
    {
        var inventory = player.GetInventory();
        if (!inventory.CanAddItem(prefab, chunk))
            return false;

        // The item is added at the requested quality, with no crafter.
        inventory.AddItem(prefab.name, chunk, quality, 0, 0, string.Empty, false);
        ModTelemetry.Record(chunk,
            (metrics, units) => metrics.ItemReturns.Add(units, "inventory"));
        return true;
    }

    /// <summary>
    /// Puts the item back into <paramref name="source"/>, and drops it at the
    /// player's feet when it does not fit.
    /// </summary>
    public static void GiveBack(Player player, ItemDrop.ItemData item, Inventory source)
    {
        // When the add fails, the whole item drops.
        if (!source.AddItem(item))
            Drop(player, item);
    }

    /// <summary>
    /// Drops the item in front of the player. An amount of 0 drops the whole stack.
    /// </summary>
    public static void Drop(Player player, ItemDrop.ItemData item, int amount = 0)
    {
        var t = player.transform;
        // The item lands half a unit in front of the player and one unit up.
        ItemDrop.DropItem(
            item,
            amount > 0 ? amount : item.m_stack,
            t.position + t.forward * 0.5f + UnityEngine.Vector3.up,
            UnityEngine.Quaternion.identity);
    }
}
