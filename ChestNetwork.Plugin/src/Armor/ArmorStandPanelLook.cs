/*
 * Lays out and dresses the game's container grid for an armor stand. Decorate walks every grid
 * element and maps it to a stand slot through the layout. It then moves the element to that slot's
 * cell, or gives it no position, and adds a caption and a faint icon of an accepted piece.
 * Captions come from a place-to-key table and icons from a type-to-prefab table, with sprites
 * fetched from ObjectDB and cached by prefab name. Decorate expects the stand, layout and contents
 * of an open panel, while Opened and Closed hand off to the shared container look.
 */
using System;
using System.Collections.Generic;
using ChestNetwork.Core.Armor;
using ChestNetwork.Plugin.Interaction;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ChestNetwork.Plugin.Armor
{
    // The look of the stand slots: a faint icon of a piece each one accepts, and its caption.
    // Cells without a slot get no position.
    static internal class ArmorStandPanelLook
    {
        /// <summary>
        /// An alpha of 0.25 keeps the placeholder icon faint, so it reads as a hint of what fits
        /// and not as a stored item.
        /// </summary>
        static readonly Color GhostColor = new Color(0.75f, 0.75f, 0.75f, 0.25f);
        static readonly Color LabelColor = new Color(0.73f, 0.65f, 0.51f, 1f);

        /// <summary>
        /// A slot whose place has no entry here gets an empty caption.
        /// </summary>
        static readonly Dictionary<StandPlace, string> Labels = new Dictionary<StandPlace, string>
        {
            { StandPlace.Helmet, "$chestnetwork_slot_helmet" },
            { StandPlace.Shoulder, "$chestnetwork_slot_cape" },
            { StandPlace.Chest, "$chestnetwork_slot_chest" },
            { StandPlace.Utility, "$item_utility" },
            { StandPlace.Legs, "$chestnetwork_slot_legs" },
            { StandPlace.HandRight, "$chestnetwork_slot_hand_right" },
            { StandPlace.HandLeft, "$chestnetwork_slot_hand_left" },
            { StandPlace.BackRight, "$chestnetwork_slot_back_right" },
            { StandPlace.BackLeft, "$chestnetwork_slot_back_left" },
        };

        // Prefabs whose icons stand in for each item type.
        static readonly Dictionary<ItemDrop.ItemData.ItemType, string> GhostItems = new Dictionary<ItemDrop.ItemData.ItemType, string>
        {
            { ItemDrop.ItemData.ItemType.Helmet, "HelmetLeather" },
            { ItemDrop.ItemData.ItemType.Chest, "ArmorLeatherChest" },
            { ItemDrop.ItemData.ItemType.Legs, "ArmorLeatherLegs" },
            { ItemDrop.ItemData.ItemType.Shoulder, "CapeDeerHide" },
            { ItemDrop.ItemData.ItemType.Utility, "BeltStrength" },
            { ItemDrop.ItemData.ItemType.OneHandedWeapon, "SwordBronze" },
            { ItemDrop.ItemData.ItemType.Shield, "ShieldWood" },
            { ItemDrop.ItemData.ItemType.TwoHandedWeapon, "Battleaxe" },
            { ItemDrop.ItemData.ItemType.Bow, "Bow" },
            { ItemDrop.ItemData.ItemType.Torch, "Torch" },
            { ItemDrop.ItemData.ItemType.Tool, "Hammer" },
        };

        /// <summary>
        /// GhostOf fills this lazily and stores only sprites that are not null, so a failed lookup
        /// is tried again on the next call.
        /// </summary>
        static readonly Dictionary<string, Sprite> Ghosts = new Dictionary<string, Sprite>();

        /// <summary>
        /// Label finds the caption child by this name, so later calls reuse it instead of cloning a
        /// new one.
        /// </summary>
        const string LabelName = "chestnetwork_label";
        const float LabelHeight = 18f;
        const float Margin = 12f;

        static internal void Opened(InventoryGui gui) { ContainerPanelLook.Opened(gui, hideTakeAll: false); }
        static internal void Closed(InventoryGui gui) { ContainerPanelLook.Closed(gui); }

        static internal void Decorate(InventoryGui gui, ArmorStand stand, StandPanelLayout layout, Inventory contents)
        {
            gui.m_containerName.text = Localization.instance.Localize(stand.m_name);
            gui.m_containerWeight.text = Mathf.CeilToInt(contents.GetTotalWeight()).ToString();

            // Each row leaves room for a caption under the cells; the grid is centred in its frame.
            var grid = gui.m_containerGrid;
            var space = grid.m_elementSpace;
            var cell = space + LabelHeight;
            var frame = (RectTransform)grid.transform;
            // The grid is 4 cells wide. Taking 4.5 cell widths from the frame width and halving
            // the rest centres it. For example, a frame of 400 with a space of 70 gives (400 -
            // 315) / 2 = 42.5.
            var origin = new Vector2((frame.rect.width - 4.5f * space) / 2f, 0f);

            for (var i = 0; i < grid.m_elements.Count; i++)
            {
                var element = grid.m_elements[i];
                // Elements run row by row over a 4-wide grid, so element 5 is column 1, row 1. A
                // negative slot means that cell holds no stand slot.
                var slot = layout.SlotAt(i % 4, i / 4);

                // Columns step by space and rows by space plus LabelHeight, which leaves room for
                // the caption. Cells without a slot are placed at null.
                ContainerPanelLook.Place(element, slot < 0 ? (Vector2?)null : origin + new Vector2(layout.Cells[slot].Value.Left * space, -layout.Cells[slot].Value.Top * cell));
                if (slot < 0) continue;

                var place = PlaceOf(stand, slot);
                Label(element, space).text = Caption(place);

                // Only for empty cells.
                if (!element.m_used) Draw(element.m_icon, GhostOf(GhostItem(stand.m_slots[slot].m_supportedTypes, place)));
            }

            // The grid root is sized to the drawn rows including captions. The frame then grows by
            // the difference between that height plus Margin and its current height.
            var drawn = layout.DrawnHeight * cell;
            grid.m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, drawn);
            ContainerPanelLook.Grow(gui, drawn + Margin - frame.rect.height);
        }

        /// <summary>The prefab whose icon stands for what the slot accepts, or empty.</summary>
        static string GhostItem(List<ItemDrop.ItemData.ItemType> types, StandPlace? place)
        {
            var onBack = place == StandPlace.BackLeft || place == StandPlace.BackRight;
            // Shield wins if it is the only type or the slot is the left hand. Next come
            // two-handed weapons on a back place, then one-handed weapons, then the first listed
            // type. For example, a hand slot taking {OneHandedWeapon, Shield} shows ShieldWood on
            // the left hand and SwordBronze on the right.
            var kind = types.Contains(ItemDrop.ItemData.ItemType.Shield) && (types.Count == 1 || place == StandPlace.HandLeft) ? ItemDrop.ItemData.ItemType.Shield :
                onBack && types.Contains(ItemDrop.ItemData.ItemType.TwoHandedWeapon) ? ItemDrop.ItemData.ItemType.TwoHandedWeapon :
                types.Contains(ItemDrop.ItemData.ItemType.OneHandedWeapon) ? ItemDrop.ItemData.ItemType.OneHandedWeapon :
                types.Count > 0 ? types[0] : (ItemDrop.ItemData.ItemType?)null;
            string prefab;
            // A type with no entry in GhostItems gives an empty name, which GhostOf treats as no
            // icon.
            return kind.HasValue && GhostItems.TryGetValue(kind.Value, out prefab) ? prefab : string.Empty;
        }

        /// <summary>The localized caption for the slot's place, or empty when it has none.</summary>
        static string Caption(StandPlace? place)
        {
            string key;
            var found = place.HasValue && Labels.TryGetValue(place.Value, out key) ? key : string.Empty;
            // An empty key skips localization and yields an empty caption.
            return found.Length > 0 ? Localization.instance.Localize(found) : string.Empty;
        }

        static StandPlace? PlaceOf(ArmorStand stand, int slot)
        {
            // The game's slot value is cast and kept only if StandPlace defines it, otherwise the
            // place is null and the slot gets no caption.
            var id = (int)stand.m_slots[slot].m_slot;
            return Enum.IsDefined(typeof(StandPlace), id) ? (StandPlace?)id : null;
        }

        static TMP_Text Label(InventoryElement element, float space)
        {
            var existing = element.transform.Find(LabelName);
            // A caption made on an earlier Decorate call is reused.
            if (existing != null) return existing.GetComponent<TMP_Text>();

            // A copy of the cell's binding hint, so the caption takes its font and material.
            var go = UnityEngine.Object.Instantiate(element.transform.Find("binding").gameObject, element.transform);
            go.name = LabelName;

            // The caption is anchored at the bottom centre with a top pivot, so it hangs 2 units
            // under the cell. A width of 1.8 cells lets a long caption reach past the cell edges
            // without wrapping.
            var rect = (RectTransform)go.transform;
            var below = new Vector2(0.5f, 0f);
            rect.anchorMax = below;
            rect.anchorMin = below;
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, -2f);
            rect.sizeDelta = new Vector2(space * 1.8f, LabelHeight);

            var text = go.GetComponent<TMP_Text>();
            // It is enabled here because the clone keeps whatever state the binding hint had.
            text.enabled = true;
            text.alignment = TextAlignmentOptions.Top;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.fontSize = 14f;
            text.color = LabelColor;
            return text;
        }

        /// <summary>The prefab's icon, cached by name.</summary>
        static Sprite GhostOf(string prefabName)
        {
            // An empty prefab name, or no ObjectDB yet, gives no icon and no lookup.
            if (prefabName.Length == 0 || ObjectDB.instance == null) return null;

            Sprite icon;
            if (!Ghosts.TryGetValue(prefabName, out icon) || icon == null)
            {
                var prefab = ObjectDB.instance.GetItemPrefab(prefabName);
                var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                icon = item != null ? item.m_itemData.GetIcon() : null;
                if (icon != null) Ghosts[prefabName] = icon;
            }
            return icon;
        }

        static void Draw(Image image, Sprite sprite)
        {
            // With no sprite, the cell's icon is left as the grid set it.
            if (sprite == null) return;
            image.enabled = true;
            image.sprite = sprite;
            image.color = GhostColor;
        }
    }
}
