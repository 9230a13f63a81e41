/*
 * Adapts the vanilla container panel to show an armor stand. Opened saves the stack-all button's
 * state and the container size before hiding the button, and Closed restores both. Decorate sets
 * the name and weight, moves each grid element to its layout cell or hides it, hangs a slot label
 * beneath it, draws a faded silhouette in empty cells, and grows the container to fit. Silhouette
 * sprites come from item icons in ObjectDB and are cached by prefab name.
 */
using System;
using System.Collections.Generic;
using ChestNetwork.Core.Armor;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ChestNetwork.Plugin.Armor
{
    static class ArmorStandPanelLook
    {
        const string LabelName = "chestnetwork_label";
        /// <summary>
        /// LabelHeight is added to each row's vertical step; Margin is extra room left below the
        /// drawn rows.
        /// </summary>
        const float LabelHeight = 18f;
        const float Margin = 12f;

        /// <summary>
        /// Both adjustments belong to the vanilla panel, so both are undone on close.
        /// </summary>
        static bool s_stackAllWasActive;
        /// <summary>
        /// Null when there is nothing to restore; cleared after restoring so a second Closed does
        /// not apply it again.
        /// </summary>
        static Vector2? s_containerSize;

        public static void Opened(InventoryGui gui)
        {
            s_stackAllWasActive = gui.m_stackAllButton.gameObject.activeSelf;
            gui.m_stackAllButton.gameObject.SetActive(false);
            s_containerSize = gui.m_container.sizeDelta;
            gui.m_firstContainerUpdate = true;
        }

        public static void Closed(InventoryGui gui)
        {
            if (gui == null)
            {
                return;
            }
            // The button stays active if it was active before opening or has been activated since.
            gui.m_stackAllButton.gameObject.SetActive(s_stackAllWasActive || gui.m_stackAllButton.gameObject.activeSelf);
            if (s_containerSize.HasValue)
            {
                gui.m_container.sizeDelta = s_containerSize.Value;
                s_containerSize = null;
            }
            gui.m_containerGrid.m_width = -1;
            gui.m_firstContainerUpdate = true;
        }

        public static void Decorate(InventoryGui gui, ArmorStand stand, StandPanelLayout layout, Inventory contents)
        {
            gui.m_containerName.text = Localization.instance.Localize(stand.m_name);
            gui.m_containerWeight.text = Mathf.CeilToInt(contents.GetTotalWeight()).ToString();

            // Every cell is placed by the layout over a four-column grid, with room for a label
            // beneath each row.
            InventoryGrid grid = gui.m_containerGrid;
            float space = grid.m_elementSpace;
            float vertical = space + LabelHeight;
            RectTransform container = grid.transform as RectTransform;
            // Centres the four columns horizontally: for example, width 600 and space 70 give an x
            // origin of (600 - 315) / 2 = 142.5.
            Vector2 origin = new Vector2((container.rect.width - 4.5f * space) / 2f, 0f);
            for (int i = 0; i < grid.m_elements.Count; i++)
            {
                InventoryElement element = grid.m_elements[i];
                // Element i is read as column i % 4, row i / 4; element 6 is column 2, row 1, and
                // elements with no slot there are hidden.
                int slot = layout.SlotAt(i % 4, i / 4);
                element.gameObject.SetActive(slot >= 0);
                if (slot < 0)
                {
                    continue;
                }
                PanelCell cell = layout.Cells[slot].Value;
                (element.transform as RectTransform).anchoredPosition =
                    origin + new Vector2(cell.Left * space, -cell.Top * vertical);
                StandPlace? place = PlaceOf(stand, slot);

                // A place with no name entry gets an empty label rather than a raw key.
                string key = place.HasValue && Names.TryGetValue(place.Value, out string name) ? name : string.Empty;
                TMP_Text label = Label(element, space);
                label.text = key.Length > 0 ? Localization.instance.Localize(key) : string.Empty;

                // The silhouette goes only on elements not marked m_used, and only when a sprite
                // resolves for the slot's supported types.
                if (!element.m_used && GhostOf(GhostItem(stand.m_slots[slot].m_supportedTypes, place)) is Sprite ghost)
                {
                    element.m_icon.enabled = true; // empty cells otherwise leave the icon disabled
                    element.m_icon.sprite = ghost;
                    element.m_icon.color = GhostColor;
                }
            }

            // The container grows to cover what is drawn; it never shrinks below its opening size.
            float height = layout.DrawnHeight * vertical;
            grid.m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            float overflow = height + Margin - container.rect.height;
            if (overflow > 0f && s_containerSize.HasValue)
            {
                Vector2 size = s_containerSize.Value;
                // The saved opening size plus overflow is the target, and it is applied only when
                // the container is not already that tall.
                if (gui.m_container.sizeDelta.y < size.y + overflow)
                {
                    gui.m_container.sizeDelta = new Vector2(size.x, size.y + overflow);
                }
            }
        }

        /// <summary>
        /// A shield wins when it is the only type or the place is Left; back places then prefer
        /// two-handed weapons; then one-handed; otherwise the first listed type, and no types
        /// yields an empty string.
        /// </summary>
        static string GhostItem(List<ItemDrop.ItemData.ItemType> types, StandPlace? place)
        {
            bool back = place == StandPlace.LeftBack || place == StandPlace.RightBack;
            ItemDrop.ItemData.ItemType? type;
            if (types.Contains(ItemDrop.ItemData.ItemType.Shield) && (types.Count == 1 || place == StandPlace.Left))
            {
                type = ItemDrop.ItemData.ItemType.Shield;
            }
            else if (back && types.Contains(ItemDrop.ItemData.ItemType.TwoHandedWeapon))
            {
                type = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            }
            else if (types.Contains(ItemDrop.ItemData.ItemType.OneHandedWeapon))
            {
                type = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            }
            else
            {
                type = types.Count > 0 ? types[0] : default(ItemDrop.ItemData.ItemType?);
            }
            return type.HasValue && Silhouettes.TryGetValue(type.Value, out string prefab) ? prefab : string.Empty;
        }

        static StandPlace? PlaceOf(ArmorStand stand, int slot)
        {
            // Null for slot values outside StandPlace, which then get no label and the fallback
            // silhouette choice.
            int place = (int)stand.m_slots[slot].m_slot;
            return Enum.IsDefined(typeof(StandPlace), place) ? (StandPlace?)place : null;
        }
        static TMP_Text Label(InventoryElement element, float space)
        {
            // A label found by name is reused, so repeated Decorate calls never stack labels on
            // one element.
            Transform existing = element.transform.Find(LabelName);
            if (existing != null)
            {
                return existing.GetComponent<TMP_Text>();
            }
            // A clone of the element's binding text, so the label carries the same font and material.
            GameObject clone = UnityEngine.Object.Instantiate(element.transform.Find("binding").gameObject, element.transform);
            clone.name = LabelName;
            RectTransform rect = clone.transform as RectTransform;
            // Anchored at the element's bottom centre with a top pivot, it hangs 2 units below the
            // cell, and its width of 1.8 spaces lets it extend past the cell.
            Vector2 bottom = new Vector2(0.5f, 0f);
            rect.anchorMax = bottom;
            rect.anchorMin = bottom;
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, -2f);
            rect.sizeDelta = new Vector2(space * 1.8f, LabelHeight);
            TMP_Text label = clone.GetComponent<TMP_Text>();
            label.enabled = true;
            label.alignment = TextAlignmentOptions.Center;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            label.fontSize = 14f;
            label.color = LabelColor;
            return label;
        }
        static Sprite GhostOf(string prefabName)
        {
            // An empty prefab name or no ObjectDB gives no silhouette.
            if (prefabName.Length == 0 || ObjectDB.instance == null)
            {
                return null;
            }
            // Only non-null sprites are cached, so a prefab missing now is looked up again on the
            // next call.
            if (!Ghosts.TryGetValue(prefabName, out Sprite sprite) || sprite == null)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                sprite = drop != null ? drop.m_itemData.GetIcon() : null;
                if (sprite != null)
                {
                    Ghosts[prefabName] = sprite;
                }
            }
            return sprite;
        }

        /// <summary>
        /// The silhouette tint has a quarter alpha, so it reads as a hint rather than an item.
        /// </summary>
        static readonly Color GhostColor = new Color(0.75f, 0.75f, 0.75f, 0.25f);
        static readonly Color LabelColor = new Color(0.73f, 0.65f, 0.51f, 1f);

        static readonly Dictionary<StandPlace, string> Names = new Dictionary<StandPlace, string>
        {
            { StandPlace.Helmet, "$chestnetwork_slot_helmet" },
            { StandPlace.Cape, "$chestnetwork_slot_cape" },
            { StandPlace.Chest, "$chestnetwork_slot_chest" },
            { StandPlace.Utility, "$item_utility" },
            { StandPlace.Legs, "$chestnetwork_slot_legs" },
            { StandPlace.Right, "$chestnetwork_slot_hand_right" },
            { StandPlace.Left, "$chestnetwork_slot_hand_left" },
            { StandPlace.RightBack, "$chestnetwork_slot_back_right" },
            { StandPlace.LeftBack, "$chestnetwork_slot_back_left" }
        };

        // Missing any of these from the ObjectDB silences the slot rather than faulting the panel.
        static readonly Dictionary<ItemDrop.ItemData.ItemType, string> Silhouettes = new Dictionary<ItemDrop.ItemData.ItemType, string>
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
            { ItemDrop.ItemData.ItemType.Tool, "Hammer" }
        };

        /// <summary>
        /// Shared by every panel opening, keyed by prefab name.
        /// </summary>
        static readonly Dictionary<string, Sprite> Ghosts = new Dictionary<string, Sprite>();
    }
}
