/*
 * Converts game items into ArmorPiece records tied to a container id and a flat slot index, and
 * rereads a slot to confirm that a planned piece is still there. Slot indices are derived from
 * grid positions using the inventory width. Scans and rereads therefore agree only while that
 * width is unchanged. The class also gathers the armor a player is wearing, keyed by stand slot.
 */
using System.Collections.Generic;

using ChestNetwork.Core.Armor;

using ChestNetwork.Plugin.Adapters;



namespace ChestNetwork.Plugin.Armor
{
    internal static class ArmorPieces
    {
        /// <summary>
        /// Shoulder items map to the Cape slot. Every other non-armor type gives null, which Of
        /// treats as not armor.
        /// </summary>
        public static ArmorSlot? SlotOf(ItemDrop.ItemData.ItemType type)
        {
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return ArmorSlot.Helmet;
                case ItemDrop.ItemData.ItemType.Chest: return ArmorSlot.Chest;
                case ItemDrop.ItemData.ItemType.Legs: return ArmorSlot.Legs;
                case ItemDrop.ItemData.ItemType.Shoulder: return ArmorSlot.Cape;
                default: return null;
            }
        }

        /// <summary>
        /// Null when the item is missing, has no drop prefab, or is not an armor type. The prefab
        /// name and the item's quality, set name, armor value and equipped flag are copied into the
        /// piece.
        /// </summary>
        public static ArmorPiece Of(ItemDrop.ItemData item, string containerId, int slot)
            => item != null && item.m_dropPrefab != null && SlotOf(item.m_shared.m_itemType) is ArmorSlot armorSlot
                ? new ArmorPiece(containerId, slot, item.m_dropPrefab.name, item.m_shared.m_name,
                    item.m_quality, armorSlot, item.m_shared.m_setName, item.m_shared.m_armor,
                    item.m_equipped)
                : null;

        public static List<ArmorPiece> In(Inventory inventory, string containerId)
        {
            var pieces = new List<ArmorPiece>();
            var columns = inventory.GetWidth();
            foreach (var item in inventory.GetAllItems())
            {
                var piece = Of(item, containerId, GameSnapshots.SlotOf(item.m_gridPos, columns));
                if (piece != null) pieces.Add(piece);
            }
            return pieces;
        }

        /// <summary>Reads a slot for a planned piece; anything but the same unequipped armor is stale.</summary>
        public static ItemDrop.ItemData Find(Inventory inventory, ArmorPiece piece)
        {
            var grid = GameSnapshots.GridPosOf(piece.Slot, inventory.GetWidth());
            var item = inventory.GetItemAt(grid.x, grid.y);
            // The piece is rebuilt with the planned container and slot so that IsSameItemAs
            // compares like with like. An equipped item counts as stale, so it is never returned
            // for taking.
            var actual = item == null ? null : Of(item, piece.ContainerId, piece.Slot);
            return actual != null && actual.IsSameItemAs(piece) && !actual.IsEquipped ? item : null;
        }

        public static Dictionary<ArmorSlot, ItemDrop.ItemData> Worn(Player player)
        {
            var worn = new Dictionary<ArmorSlot, ItemDrop.ItemData>();
            Add(worn, ArmorSlot.Helmet, player.m_helmetItem);
            Add(worn, ArmorSlot.Chest, player.m_chestItem);
            Add(worn, ArmorSlot.Legs, player.m_legItem);
            Add(worn, ArmorSlot.Cape, player.m_shoulderItem);
            return worn;
        }

        private static void Add(Dictionary<ArmorSlot, ItemDrop.ItemData> worn, ArmorSlot slot,
            ItemDrop.ItemData item)
        {
            // Empty equipment slots are left out, so the result holds from zero to four entries.
            if (item != null) worn.Add(slot, item);
        }
    }
}
