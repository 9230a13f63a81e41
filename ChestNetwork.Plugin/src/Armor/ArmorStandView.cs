using System;
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core.Armor;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Ownership;
using UnityEngine;

namespace ChestNetwork.Plugin.Armor;

/// <summary>
/// The armor stand as the mod sees it: the slot it manages for each armor type,
/// its weapon slots, and the items attached to them.
/// </summary>
internal sealed class ArmorStandView(ArmorStand stand)
{
    public ZNetView View => stand.m_nview;

    /// <summary>
    /// The stand a switch belongs to. Returns a stand only if it is valid and the
    /// switch is one of its slot switches.
    /// </summary>
    public static ArmorStand SlotStand(Switch sw)
    {
        // A stand found this way counts only if the switch is one of its own slot switches.
        var stand = sw != null ? sw.GetComponentInParent<ArmorStand>() : null;
        var valid = stand != null
            && stand.m_nview != null
            && stand.m_nview.IsValid()
            && stand.m_slots.Exists(slot => slot.m_switch == sw);

        return valid ? stand : null;
    }

    public static bool HasAccess(ArmorStand stand, bool flash)
        => PrivateArea.CheckAccess(stand.transform.position, 0f, flash, false);

    public Vector3 Position => stand.transform.position;

    public string Id => OwnershipCoordinator.IdOf(View);

    public Dictionary<ArmorSlot, int> ManagedSlots()
    {
        var index = new Dictionary<ArmorSlot, int>();

        // Each armor slot maps to the first stand slot that supports it. Belt slots are never
        // managed.
        for (var slot = 0; slot < stand.m_slots.Count; slot++)
        {
            if (HoldsBelt(slot))
                continue;

            foreach (var type in stand.m_slots[slot].m_supportedTypes)
            {
                if (ArmorPieces.SlotOf(type) is { } armorSpot && !index.ContainsKey(armorSpot))
                    index.Add(armorSpot, slot);
            }
        }

        return index;
    }

    /// <summary>
    /// Every slot that is neither managed nor a belt slot counts as a weapon slot, including a slot
    /// whose only type was already taken by an earlier slot.
    /// </summary>
    public List<int> WeaponSlots()
    {
        var managed = new HashSet<int>(ManagedSlots().Values);
        var weapons = new List<int>();

        for (var slot = 0; slot < stand.m_slots.Count; slot++)
        {
            if (!managed.Contains(slot) && !HoldsBelt(slot))
                weapons.Add(slot);
        }

        return weapons;
    }

    private bool HoldsBelt(int index) =>
        stand.m_slots[index].m_supportedTypes.Contains(ItemDrop.ItemData.ItemType.Utility);

    public bool Has(int index) => stand.HaveAttachment(index);

    public ArmorStandMode Mode() => ArmorStandModes.Of(ManagedOccupied());

    public bool StillIn(ArmorStandMode chosen) => ArmorStandModes.StillHolds(chosen, ManagedOccupied());

    private IEnumerable<bool> ManagedOccupied() => ManagedSlots().Values.Select(Has);

    public ItemDrop.ItemData Read(int index)
    {
        if (!Has(index))
            return null;

        // An unknown prefab reads as an empty slot.
        var prefab = ObjectDB.instance.GetItemPrefab(stand.GetAttachedItem(index));
        if (prefab == null)
            return null;

        // The prefab's item data is cloned so it is not altered. The slot's saved state is then
        // loaded from the ZDO.
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        ItemDrop.LoadFromZDO(item, View.GetZDO(), index);
        return item;
    }

    /// <summary>
    /// Stores one copy of the item in the stand's ZDO and tells every client to show it.
    /// </summary>
    public void Write(int index, ItemDrop.ItemData item)
    {
        // The stand holds exactly one unequipped unit per slot, whatever the stack being written.
        var copy = item.Clone();
        copy.m_stack = 1;
        copy.m_equipped = false;

        // The prefab is stored as the stable hash of its name.
        var hash = StringExtensionMethods.GetStableHashCode(item.m_dropPrefab.name);

        var zdo = View.GetZDO();
        zdo.Set(ArmorStand.s_itemKeyHashes[index], hash);
        zdo.Set(ArmorStand.s_variantKeyHashes[index], copy.m_variant);
        ItemDrop.SaveToZDO(copy, zdo, index);

        // Every client, including this one, updates the slot's visual.
        View.InvokeRPC(
            ZNetView.Everybody,
            "RPC_SetVisualItem",
            index, hash, copy.m_variant);
    }

    /// <summary>
    /// Moves one of the player's items onto the slot. The item is unequipped and
    /// removed from the inventory, and it goes back there if writing it to the stand fails.
    /// </summary>
    public void PlaceFromInventory(Player player, int index, ItemDrop.ItemData item)
    {
        var inventory = player.GetInventory();

        // The item is unequipped before it leaves the inventory, so the player does not keep
        // wearing a removed item.
        player.RemoveEquipAction(item);
        player.UnequipItem(item);

        // Copied before removal, so the unit written or given back does not depend on what removal
        // leaves in the item.
        var copy = item.Clone();
        copy.m_stack = 1;
        copy.m_equipped = false;

        // Throws instead of writing an item the player no longer holds.
        if (!inventory.RemoveOneItem(item))
            throw new InvalidOperationException(item.m_shared.m_name + " is no longer in the inventory.");

        try
        {
            Write(index, copy);
        }
        catch
        {
            // The one unit goes back to the inventory, or to the ground when it is full, and the
            // exception still propagates.
            ItemReturn.GiveBack(player, copy, inventory);
            throw;
        }
    }

    public void Clear(int index)
    {
        // Sets the item key to 0 and tells every client to show nothing in that slot.
        View.GetZDO().Set(ArmorStand.s_itemKeyHashes[index], 0);
        View.InvokeRPC(ZNetView.Everybody, "RPC_SetVisualItem", index, 0, 0);
    }

    public void PlayEffect()
        => stand.m_effects.Create(stand.transform.position, Quaternion.identity);

    /// <summary>
    /// Whether the game lets the item onto the slot. Chest and leg pieces always fit.
    /// Any other item fits only when its prefab has an attach point.
    /// </summary>
    public bool CanPlace(int index, ItemDrop.ItemData item)
    {
        // A missing drop prefab or the game's own attach check rejects the item before any type
        // rule applies.
        if (item.m_dropPrefab == null || !stand.CanAttach(stand.m_slots[index], item))
            return false;

        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Chest:
                return true;
        }

        var prefab = item.m_dropPrefab.transform;

        // Only direct children named attach or attach_skin count.
        for (var i = 0; i < prefab.childCount; i++)
        {
            var part = prefab.GetChild(i).gameObject.name;
            if (part == "attach" || part == "attach_skin")
                return true;
        }

        return false;
    }
}
