using System;
using ChestNetwork.Plugin.Machines;
using ChestNetwork.Plugin.Ownership;
using ChestNetwork.Plugin.Telemetry;

namespace ChestNetwork.Plugin.Adapters
{
  internal static class ItemReturn
  {
    // originFirst returns the chunk to its own container before the player's
    // inventory; otherwise the inventory comes first and the ground last.
    public static void GiveBack(Player player, string itemId, int quality, long amount, Container origin, bool originFirst = false)
    {
      var prefab = PrefabIndex.Find(itemId);
      // An unknown item id is logged and nothing is returned or dropped.
      if (prefab == null)
      {
        ChestNetworkPlugin.Log.LogError($"Cannot give back {amount} {itemId}: unknown item.");
        return;
      }

      long left = amount;
      while (left > 0)
      {
        // Chunks are capped at max stack size: 130 of a stack-50 item goes back as 50, 50 and 30.
        int chunk = (int)Math.Min(left, (long)prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
        left -= chunk;
        // Each chunk tries origin, inventory and ground on its own, so one return can be split
        // among them.
        if (originFirst && TryAddToOrigin(origin, prefab, chunk, quality))
        {
          continue; // item returned to its own container
        }
        if (TryAddToInventory(player, prefab, chunk, quality))
        {
          continue;
        }
        if (!originFirst && TryAddToOrigin(origin, prefab, chunk, quality))
        {
          continue; // item returned to its own container
        }
        // Ground drops come from a fresh prefab clone, so only quality survives from the original.
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_quality = quality;
        Drop(player, item, chunk);
        ModTelemetry.Record(chunk, (metrics, units) => metrics.ItemReturns.Add(units, "ground"));
      }
    }

    private static bool TryAddToInventory(Player player, UnityEngine.GameObject prefab, int chunk, int quality)
    {
      var inventory = player.GetInventory();
      if (!inventory.CanAddItem(prefab, chunk)) { return false; }
      inventory.AddItem(prefab.name, chunk, quality, 0, 0, string.Empty);
      ModTelemetry.Record(chunk, (metrics, units) => metrics.ItemReturns.Add(units, "inventory"));
      return true;
    }

    private static bool TryAddToOrigin(Container origin, UnityEngine.GameObject prefab, int chunk, int quality)
    {
      if (origin == null ||
          !OwnershipCoordinator.IsCommittable(origin.m_nview) ||
          !origin.GetInventory().CanAddItem(prefab, chunk))
      {
        return false;
      }

      origin.GetInventory().AddItem(prefab.name, chunk, quality, 0, 0, string.Empty);
      ModTelemetry.Record(chunk, (metrics, units) => metrics.ItemReturns.Add(units, "container"));
      return true;
    }

    // Gives a whole item back, dropping it when it does not fit.
    public static void GiveBack(Player player, ItemDrop.ItemData item, Inventory source)
    {
      // No origin container here: the item goes to the inventory or straight to the ground.
      if (!source.AddItem(item))
      {
        Drop(player, item);
      }
    }

    // Drops the item in front of the player; an amount of 0 drops the whole stack.
    public static void Drop(Player player, ItemDrop.ItemData item, int amount = 0)
    {
      var tr = player.transform;
      // The drop lands half a unit ahead of the player and one unit up.
      ItemDrop.DropItem(item, amount > 0 ? amount : item.m_stack, tr.position + tr.forward * 0.5f + UnityEngine.Vector3.up, UnityEngine.Quaternion.identity);
    }
  }
}
