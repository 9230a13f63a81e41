/*
 * Turns live game objects into the plain snapshot types of ChestNetwork.Core: crafting stations,
 * item stacks and containers. Items leaves out stacks from a lower world level and gives each kept
 * stack a row-major slot index and a stack key. Container joins those items with busy and access
 * flags and a slot capacity. It returns null for a container that has no valid view or was not
 * placed by a player.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using ChestNetwork.Core;
using ChestNetwork.Core.Deposit;

namespace ChestNetwork.Plugin.Adapters
{
  internal static class GameSnapshots
  {
    public static Vector3 ToNumerics(UnityEngine.Vector3 v)
    {
      return new Vector3(v.x, v.y, v.z);
    }

    public static List<StationSnapshot> Stations()
    {
      // Null stations are skipped; the id is Unity's instance id, not a saved ZDO id.
      var result = new List<StationSnapshot>(CraftingStation.m_allStations.Count);
      foreach (var station in CraftingStation.m_allStations)
      {
        if (station == null) { continue; }
        result.Add(new StationSnapshot(
          station.GetInstanceID().ToString(CultureInfo.InvariantCulture),
          ToNumerics(station.transform.position),
          station.GetStationBuildRange(),
          station.m_name));
      }

      return result;
    }

    public static List<ItemStack> Items(Inventory inventory)
    {
      var items = inventory.GetAllItems();
      int width = inventory.GetWidth();
      var result = new List<ItemStack>(items.Count);
      foreach (var item in items)
      {
        // Stacks from a lower world level are not counted, moved or keyed.
        if (!IsCountable(item)) { continue; }
        result.Add(new ItemStack(
          item.m_shared.m_name,
          item.m_quality,
          item.m_stack,
          item.m_equipped,
          slot: SlotOf(item.m_gridPos, width),
          key: StackKey(item),
          maxStackSize: item.m_shared.m_maxStackSize));
      }

      return result;
    }

    public static List<CategorizedStack> CategorizedItems(Inventory inventory)
    {
      var result = new List<CategorizedStack>();
      int width = inventory.GetWidth();
      // Every item is tagged by slot, so the lookup below finds each stack that Items kept.
      var tag = new Dictionary<int, string>();
      foreach (var item in inventory.GetAllItems())
      {
        tag[SlotOf(item.m_gridPos, width)] = item.m_shared.m_itemType.ToString();
      }

      foreach (var stack in Items(inventory))
      {
        result.Add(new CategorizedStack(stack, tag[stack.Slot.Value]));
      }

      return result;
    }

    public static int SlotOf(Vector2i gridPos, int width)
    {
      // Row-major: with width 8, grid (3,2) gives 2*8+3 = 19, and GridPosOf(19, 8) gives back
      // (3,2).
      return gridPos.y * width + gridPos.x;
    }

    public static Vector2i GridPosOf(int slot, int width)
    {
      return new Vector2i(slot % width, slot / width);
    }

    // Quality is part of the key only for items that can have more than one.
    public static string StackKey(ItemDrop.ItemData item)
    {
      if (item.m_shared.m_maxQuality <= 1)
      {
        // A name with world level 2 gives "name|w2"; with maxQuality above 1 and quality 3 it
        // gives "name|w2|q3".
        return item.m_shared.m_name + "|w" + item.m_worldLevel.ToString(CultureInfo.InvariantCulture);
      }
      return item.m_shared.m_name + "|w" + item.m_worldLevel.ToString(CultureInfo.InvariantCulture) + "|q" + item.m_quality.ToString(CultureInfo.InvariantCulture);
    }

    public static ContainerSnapshot Container(ContainerRegistry.Entry entry, long playerId, Container openedByPlayer)
    {
      var container = entry.Container;
      var view = container.m_nview;
      if (view == null || !view.IsValid() || entry.Piece == null || !entry.Piece.IsPlacedByPlayer())
      {
        return null;
      }

      var zdo = view.GetZDO();
      var pos = container.transform.position;
      // The container the local player has open is never busy; any other is busy when in use
      // locally or when its ZDO in-use flag is 1.
      bool busy = container != openedByPlayer && (IsInUseHere(container) || zdo.GetInt(ZDOVars.s_inUse, 0) == 1);
      // Access needs the privacy check and, when the container checks guard stones, PrivateArea
      // access at its position without a flash.
      bool access = HasPrivacyAccess(container, playerId) &&
                    (!container.m_checkGuardStone || PrivateArea.CheckAccess(pos, 0f, false, false));
      // The last argument is the capacity, width times height, so an 8 by 4 inventory gives 32.
      return new ContainerSnapshot(
        IdOf(container),
        ToNumerics(pos),
        entry.Kind,
        Items(container.GetInventory()),
        busy,
        access,
        container.GetInventory().GetWidth() * container.GetInventory().GetHeight());
    }

    // A wagon's container also counts as in use while the wagon itself is.
    public static bool IsInUseHere(Container container)
    {
      return container.IsInUse() || (container.m_wagon != null && container.m_wagon.InUse());
    }

    public static bool IsCountable(ItemDrop.ItemData item)
    {
      // An item counts only when its world level is at least the game's current one.
      return item.m_worldLevel >= global::Game.m_worldLevel;
    }

    public static Container OpenedByLocalPlayer()
    {
      if (InventoryGui.instance == null) { return null; }
      return InventoryGui.instance.m_currentContainer;
    }

    public static string IdOf(Container container)
    {
      // The ZDO uid string is the id that ContainerRegistry.Find compares against.
      return container.m_nview.GetZDO().m_uid.ToString();
    }

    public static bool HasPrivacyAccess(Container container, long playerId)
    {
      // && binds tighter than ||, so a public container passes at once and any other needs a piece
      // and CheckAccess.
      return container.m_privacy == global::Container.PrivacySetting.Public ||
             container.m_piece != null && container.CheckAccess(playerId);
    }
  }
}
