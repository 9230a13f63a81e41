using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core.Armor;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Ownership;
using UnityEngine;

namespace ChestNetwork.Plugin.Armor
{
  // The thin wrapper over an ArmorStand's ZDO. ChestNetwork owns every placement,
  // so nothing flows through the game's PickupItem / AttachItem paths.
  internal sealed class ArmorStandView
  {
    private readonly ArmorStand _stand;

    public ArmorStandView(ArmorStand stand) { _stand = stand; }

    // The view behind the stand; reads and writes resolve through its ZDO.
    public ZNetView View => _stand.m_nview;

    // The ArmorStand that owns the switch, but only while that stand's view is
    // valid and one of its slots uses the switch.
    public static ArmorStand SlotStand(Switch sw)
    {
      // Null when the switch is missing, has no ArmorStand above it, the stand's view is gone or
      // invalid, or none of the stand's slots uses this switch.
      var stand = sw != null ? sw.GetComponentInParent<ArmorStand>() : null;
      if (stand == null || stand.m_nview == null || !stand.m_nview.IsValid() ||
          !stand.m_slots.Exists(slot => slot.m_switch == sw)) { return null; }
      return stand;
    }

    public static bool HasAccess(ArmorStand stand, bool flash)
    {
      // Guard-stone check at the stand's position with radius 0; flash only decides whether a
      // denied ward flashes.
      return PrivateArea.CheckAccess(stand.transform.position, 0f, flash, false);
    }

    public Vector3 Position => _stand.transform.position;
    public string  Id       => OwnershipCoordinator.IdOf(View);

    // Managed slots keyed by armor slot. Belt slots are skipped and the first slot
    // that supports a category takes it, so no piece is read into two slots.
    public Dictionary<ArmorSlot, int> ManagedSlots()
    {
      var managed = new Dictionary<ArmorSlot, int>();
      for (int index = 0; index < _stand.m_slots.Count; index++)
      {
        // A slot that accepts utility items is treated as a belt slot even when it also accepts
        // armor types.
        if (HoldsBelt(index)) continue;
        foreach (var type in _stand.m_slots[index].m_supportedTypes)
        {
          var slot = ArmorPieces.SlotOf(type);
          // First slot wins: a later slot supporting the same category is ignored, so each armor
          // slot maps to exactly one stand index.
          if (slot.HasValue && !managed.ContainsKey(slot.Value)) { managed.Add(slot.Value, index); }
        }
      }
      return managed;
    }

    // Slots that are neither managed nor meant for a belt: the weapon slots.
    public List<int> WeaponSlots()
    {
      // Recomputes the managed map, so any slot not picked as the first holder of a category
      // counts here as a weapon slot.
      var managed  = new HashSet<int>(ManagedSlots().Values);
      var weapons  = new List<int>();
      for (int index = 0; index < _stand.m_slots.Count; index++)
      {
        if (!managed.Contains(index) && !HoldsBelt(index)) { weapons.Add(index); }
      }
      return weapons;
    }

    private bool HoldsBelt(int index)
    {
      return _stand.m_slots[index].m_supportedTypes.Contains(ItemDrop.ItemData.ItemType.Utility);
    }

    public bool Has(int index) => _stand.HaveAttachment(index);

    public ArmorStandMode Mode()                => ArmorStandModes.Of(ManagedOccupied());
    public bool StillIn(ArmorStandMode chosen)  => ArmorStandModes.StillHolds(chosen, ManagedOccupied());
    private IEnumerable<bool> ManagedOccupied() => ManagedSlots().Values.Select(Has);

    // Cloned, so the caller owns what comes back.
    public ItemDrop.ItemData Read(int index)
    {
      // Empty slots and unknown prefab names both read as null; callers treat them alike.
      if (!Has(index)) { return null; }
      var prefab = ObjectDB.instance.GetItemPrefab(_stand.GetAttachedItem(index));
      if (prefab == null) { return null; }
      var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
      // The clone from the prefab lacks a drop prefab, and Write needs one to compute the stable
      // hash.
      item.m_dropPrefab = prefab;
      // Per-item data such as quality and durability comes from the ZDO entries stored for this
      // index.
      ItemDrop.LoadFromZDO(item, View.GetZDO(), index);
      return item;
    }

    public void Write(int index, ItemDrop.ItemData item)
    {
      // The stand always holds a single, unequipped piece, whatever stack the caller passes.
      var stored = item.Clone();
      stored.m_stack      = 1;
      stored.m_equipped   = false;
      int hash = item.m_dropPrefab.name.GetStableHashCode();
      var zdo  = View.GetZDO();
      // The hash comes from the caller's item, so item.m_dropPrefab must not be null here.
      zdo.Set(ArmorStand.s_itemKeyHashes[index], hash);
      zdo.Set(ArmorStand.s_variantKeyHashes[index], stored.m_variant);
      ItemDrop.SaveToZDO(stored, zdo, index);
      // The ZDO holds the lasting state; the RPC only refreshes the shown model on every client.
      View.InvokeRPC(ZNetView.Everybody, "RPC_SetVisualItem", index, hash, stored.m_variant);
    }

    // Moves one piece from the player onto the stand, unequipping it first.
    // A failed write gets the piece back.
    public void PlaceFromInventory(Player player, int index, ItemDrop.ItemData item)
    {
      var inventory = player.GetInventory();
      // Unequipping before removal keeps the player's equipment from pointing at an item no longer
      // in the inventory.
      player.RemoveEquipAction(item);
      player.UnequipItem(item, false);
      var visual = item.Clone();
      visual.m_stack    = 1;
      visual.m_equipped = false;
      // Removal happens before the write, so a failed write cannot leave the piece both worn and
      // on the stand.
      if (!inventory.RemoveOneItem(item)) { throw new System.InvalidOperationException(item.m_shared.m_name + " is no longer in the inventory."); }
      try { Write(index, visual); }
      catch { ItemReturn.GiveBack(player, visual, inventory); throw; }
    }

    public void Clear(int index)
    {
      // Only the item hash is reset; the variant and saved item data for the index stay in the
      // ZDO.
      View.GetZDO().Set(ArmorStand.s_itemKeyHashes[index], 0);
      View.InvokeRPC(ZNetView.Everybody, "RPC_SetVisualItem", index, 0, 0);
    }

    public void PlayEffect()
    {
      _stand.m_effects.Create(_stand.transform.position, Quaternion.identity, null, 1f);
    }

    // A piece fits when the stand accepts it and it has a model to show: legs and
    // chest always do, anything else needs an attach child on its prefab.
    public bool CanPlace(int index, ItemDrop.ItemData item)
    {
      if (item.m_dropPrefab == null || !_stand.CanAttach(_stand.m_slots[index], item)) { return false; }
      var type = item.m_shared.m_itemType;
      if (type == ItemDrop.ItemData.ItemType.Legs || type == ItemDrop.ItemData.ItemType.Chest) { return true; }
      var prefab = item.m_dropPrefab.transform;
      for (int child = 0; child < prefab.childCount; child++)
      {
        string name = prefab.GetChild(child).gameObject.name;
        // Without one of these children the piece has no model to attach to the stand.
        if (name == "attach" || name == "attach_skin") { return true; }
      }
      return false;
    }
  }
}
