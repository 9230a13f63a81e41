using System.Collections.Generic;
using ChestNetwork.Core.Armor;
using ChestNetwork.Plugin.Adapters;
using ArmorItem = ChestNetwork.Core.Armor.ArmorPiece;

namespace ChestNetwork.Plugin.Armor
{
    /// <summary>
    /// The side of the game handled by the armor options: telling an armor piece
    /// apart, and turning the ones a storage container holds into values the core
    /// understands.
    /// </summary>
    internal static class ArmorPieces
    {
        /// <summary>
        /// Only the four slots a stand has something to say about.
        /// </summary>
        public static ArmorSlot? SlotOf(ItemDrop.ItemData.ItemType type)
        {
            // Any other type, such as utility or weapons, gives null and is treated as not armor.
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.Helmet:
                    return ArmorSlot.Helmet;
                case ItemDrop.ItemData.ItemType.Chest:
                    return ArmorSlot.Chest;
                case ItemDrop.ItemData.ItemType.Legs:
                    return ArmorSlot.Legs;
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return ArmorSlot.Shoulder;
                default:
                    return null;
            }
        }

        /// <summary>The snapshot of an item seen somewhere, or null if it is not an armor piece.</summary>
        public static ArmorItem Of(ItemDrop.ItemData item, string containerId, int slot)
        {
            // Items without a drop prefab are skipped, since the prefab name identifies the piece.
            if (item?.m_dropPrefab == null || SlotOf(item.m_shared.m_itemType) is not { } armorSlot) return null;

            return new ArmorItem(containerId, slot, item.m_dropPrefab.name, item.m_shared.m_name, item.m_quality,
                                 armorSlot, item.m_shared.m_setName, item.m_shared.m_armor, item.m_equipped);
        }

        /// <summary>Every armor piece of an inventory.</summary>
        public static List<ArmorItem> In(Inventory inventory, string containerId)
        {
            var slots = inventory.GetWidth();
            var pieces = new List<ArmorItem>();

            foreach (var item in inventory.GetAllItems())
            {
                // The position is flattened into one slot index using the inventory width; Find
                // reverses it with the same width.
                var piece = Of(item, containerId, GameSnapshots.SlotOf(item.m_gridPos, slots));
                if (piece != null) pieces.Add(piece);
            }

            return pieces;
        }

        /// <summary>
        /// The item a snapshot points to, if it is still there, is still the same
        /// piece and is not worn: nothing accepts an item that has become another
        /// one since it was seen.
        /// </summary>
        public static ItemDrop.ItemData Find(Inventory inventory, ArmorItem piece)
        {
            var pos = GameSnapshots.GridPosOf(piece.Slot, inventory.GetWidth());
            var item = inventory.GetItemAt(pos.x, pos.y);
            // The current item is re-snapshotted with the old container id and slot, so
            // IsSameItemAs compares only what the item is.
            var now = item == null ? null : Of(item, piece.ContainerId, piece.Slot);

            // A worn item is never handed out, even when it is still the same piece.
            return now != null && now.IsSameItemAs(piece) && !now.IsEquipped ? item : null;
        }

        /// <summary>What a player wears, one item per managed slot at most.</summary>
        public static Dictionary<ArmorSlot, ItemDrop.ItemData> Worn(Player player)
        {
            var worn = new Dictionary<ArmorSlot, ItemDrop.ItemData>();

            // Empty slots are left out, so the dictionary may hold anywhere from zero to four
            // entries.
            Add(worn, ArmorSlot.Helmet, player.m_helmetItem);
            Add(worn, ArmorSlot.Chest, player.m_chestItem);
            Add(worn, ArmorSlot.Legs, player.m_legItem);
            Add(worn, ArmorSlot.Shoulder, player.m_shoulderItem);

            return worn;
        }

        private static void Add(Dictionary<ArmorSlot, ItemDrop.ItemData> worn, ArmorSlot slot, ItemDrop.ItemData item)
        {
            if (item != null) worn.Add(slot, item);
        }
    }
}
