using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core;
using ChestNetwork.Core.Credit;
using ChestNetwork.Core.Panel;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Consumption;
using ChestNetwork.Plugin.Interaction;
using ChestNetwork.Plugin.Machines;
using ChestNetwork.Plugin.Net;
using ChestNetwork.Plugin.Storage;
using ChestNetwork.Plugin.Telemetry;
using HarmonyLib;
using UnityEngine;

namespace ChestNetwork.Plugin.Panel
{
    /// <summary>
    /// The sorted list of what is reachable, as a container panel: the container grid, with
    /// the chest count shown beside it. The container is fake as the crafting grid is fake:
    /// its contents are never written by the player, takes go through a take action, and a
    /// take with no room in the inventory says so instead.
    /// </summary>
    internal static class NetworkPanel
    {
        /// <summary>A network panel is eight slots wide, like the chest it replaces.</summary>
        public const int NormalWidth = 8;

        /// <summary>
        /// The screen size, scale and setting the layout had last when it was fitted, so
        /// <see cref="Fit"/> measures the screen and settings only then, not every frame.
        /// </summary>
        private static (int, int, float, bool)? s_fitted;

        /// <summary>The word in the status line when an item is left with nowhere to go.</summary>
        private const string InventoryFull = "$inventory_full";

        /// <summary>
        /// Also the name given to the panel's inventory.
        /// </summary>
        public const string Title = "Chest Network";

        private static Inventory s_inventory;
        /// <summary>
        /// NaN equals nothing, so no capture time can match before the first rebuild stores one.
        /// </summary>
        private static float s_capturedAt = float.NaN;
        private static NetworkPanelLayout s_layout;
        private static int s_width = NormalWidth;
        private static int s_rows;
        private static int s_chests;
        private static bool s_dirty;
        /// <summary>
        /// The inventory most recently shown by it, so a close can tell it from a container
        /// panel's inventory. Kept when it closes.
        /// </summary>
        private static Inventory s_lastContents;

        /// <summary>The panel's implementation as the shared port reads it.</summary>
        public static readonly IContainerPanel Panel = new Shown();

        private sealed class Shown : IContainerPanel
        {
            public string Name => "Network panel";
            public bool IsOpen => NetworkPanel.IsOpen;
            public bool IsGone => false;

            /// <summary>
            /// Null while closed, so callers cannot act on a grid that is no longer shown.
            /// </summary>
            public Inventory Contents => IsOpen ? s_inventory : null;

            public bool IsStale(Inventory inventory)
            {
                // s_lastContents survives Close, so the inventory of a closed panel is still
                // recognised as this panel's and not a chest's.
                return inventory != null && inventory == s_lastContents && !IsOpen;
            }

            public void Close() => NetworkPanel.Close();

            public bool Update(Player player, InventoryGui gui) => NetworkPanel.Update(player, gui);

            public void Decorate(InventoryGui gui) => NetworkPanelLook.Decorate(gui, s_layout, s_chests);

            public bool PickUp(InventoryGui gui, ItemDrop.ItemData copy, bool split)
            {
                return NetworkPanel.PickUp(gui, copy, split);
            }

            public void DropOnPanel(Player player, ItemDrop.ItemData item, int amount, bool fromPanel, Vector2i pos)
            {
                // Dropping a panel item back onto the panel does nothing; only items from
                // elsewhere are stored.
                if (fromPanel)
                {
                    return;
                }
                ServerDeposit.Store(player, item, amount);
                // Store changes the chests without the panel seeing it, so the next Update must
                // refetch.
                Refresh();
            }

            public void DropOnInventory(Player player, ItemDrop.ItemData copy, int amount, Vector2i pos)
            {
                Take(player, copy, amount, pos);
            }

            public void MoveToPanel(Player player, ItemDrop.ItemData item)
            {
                ServerDeposit.Store(player, item, item.m_stack);
                Refresh();
            }

            public void MoveToInventory(Player player, ItemDrop.ItemData copy)
            {
                PanelItem shown = Find(copy);
                // An item no longer shown asks for 0, and Take then finds nothing and returns.
                Take(player, copy, shown == null ? 0 : TakeAmount.Limit(shown.MaxStack, shown.Units));
            }

            public void RightClick(Player player, ItemDrop.ItemData copy)
            {
            }

            public void DropOutside(ItemDrop.ItemData copy)
            {
            }

            public void TakeAll(Player player)
            {
            }
        }

        /// <summary>Whether the panel is where an open container presents its own.</summary>
        public static bool IsOpen => s_inventory != null && s_layout != null;

        /// <summary>The panel exactly as shown, or null while it is not open.</summary>
        public static NetworkPanelLayout Layout => IsOpen ? s_layout : null;

        /// <summary>How many chests the panel draws from.</summary>
        public static int Chests => s_chests;

        /// <summary>Whether the panel is what a chest is opened as: the setting is on and there is something to show.</summary>
        public static bool Applies(Player player)
        {
            // Update checks this every frame, so turning the setting off, the session ending or
            // the network emptying all close the panel.
            return player != null && ChestNetworkPlugin.Settings.NetworkPanelEnabled &&
                   CreditSession.Active && !NetworkContext.Wide(player).Network.IsEmpty;
        }

        /// <summary>
        /// Opens the panel, or does nothing if it should not show: while a container or a
        /// container panel is the one shown, or while the panel does not apply.
        /// </summary>
        public static void TryOpen(InventoryGui gui)
        {
            Player player = Player.m_localPlayer;
            // Never takes the place of a real container or of another container panel.
            if (gui == null || gui.m_currentContainer != null || ContainerPanels.Open != null || !Applies(player))
            {
                return;
            }
            // Every open starts from the normal width with the fit forgotten, so Fit measures
            // again. s_rows 0 lets the grid grow from nothing, and dirty forces a full rebuild.
            s_width = NormalWidth;
            s_fitted = null;
            s_inventory = new Inventory(Title, null, s_width, 1);
            s_lastContents = s_inventory;
            // An empty layout, so the first Rebuild has a non-null layout to compare against.
            s_layout = NetworkPanelLayout.Of(null, s_width);
            s_rows = 0;
            s_dirty = true;
            NetworkPanelLook.Opened(gui);
            Fit(gui);
            Rebuild(player);
        }

        /// <summary>
        /// The inventory key shows the inventory with no container: in the network, the panel
        /// takes the container's place (TryOpen leaves a real chest alone).
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
        private static class OpenWithInventory
        {
            private static void Postfix(InventoryGui __instance) => TryOpen(__instance);
        }

        /// <summary>Flips the wide setting.</summary>
        public static void ToggleWide()
        {
            ChestNetworkPlugin.Settings.NetworkPanelWide = !ChestNetworkPlugin.Settings.NetworkPanelWide;
        }

        /// <summary>
        /// Works out the width once per screen size, scale and setting: wider when the setting
        /// asks and there is spare space for it. Nothing but the container grid is touched.
        /// </summary>
        private static void Fit(InventoryGui gui)
        {
            bool wanted = ChestNetworkPlugin.Settings.NetworkPanelWide;
            // A null s_fitted matches no tuple, so the first call after an open always fits.
            if (s_fitted == (Screen.width, Screen.height, gui.m_container.lossyScale.x, wanted))
            {
                return;
            }
            s_fitted = (Screen.width, Screen.height, gui.m_container.lossyScale.x, wanted);
            float space = gui.m_containerGrid.m_elementSpace;
            int columns = wanted ? NetworkPanelWidth.Columns(NormalWidth, NetworkPanelLook.SpareSpace(gui), space) : NormalWidth;
            // Set before the unchanged-width return, so the look follows the setting even when the
            // column count stays the same.
            NetworkPanelLook.SetWide(columns > NormalWidth);
            if (columns == s_width)
            {
                return;
            }
            s_width = columns;
            s_inventory.m_width = columns;
            // The cells move at a new width, so the grid is rebuilt from scratch.
            s_rows = 0;
            s_dirty = true;
            // Widens by the extra columns times the spacing: 10 columns at a spacing of 70 add
            // 140.
            ContainerPanelLook.Widen(gui, (columns - NormalWidth) * space);
        }

        /// <summary>Takes the panel down: nothing keeps redrawing a closed inventory.</summary>
        public static void Close()
        {
            if (s_inventory == null)
            {
                return;
            }
            // s_lastContents is deliberately kept here; IsStale depends on it.
            s_inventory = null;
            s_layout = null;
            NetworkPanelLook.Closed(InventoryGui.instance);
        }

        /// <summary>Refetches what is there after a change the panel has not seen, or was not told of.</summary>
        public static void Refresh()
        {
            s_dirty = true;
            // Dirty forces the local rebuild, and the invalidation makes the context refetch the
            // chests.
            NetworkContext.Invalidate();
        }

        /// <summary>Picking one up keeps it: dragging it into the player's inventory is a take.</summary>
        private static bool PickUp(InventoryGui gui, ItemDrop.ItemData copy, bool split)
        {
            PanelItem item = Find(copy);
            if (item != null)
            {
                int limit = TakeAmount.Limit(item.MaxStack, item.Units);
                // The split dialog shows only when more than one unit can be taken, and its limit
                // is capped at that amount.
                if (split && limit > 1)
                {
                    gui.ShowSplitDialog(copy, s_inventory);
                    gui.m_splitDialog.UpdateLimits(limit, false);
                }
                else if (limit > 0)
                {
                    gui.SetupDragItem(copy, s_inventory, limit);
                }
            }
            // Returns false in every case, whether or not a drag or split was started.
            return false;
        }

        /// <summary>
        /// Takes some into the player's inventory if there is room for it.
        /// <paramref name="cell"/> keeps it where it was dropped instead of in the first free
        /// slot.
        /// </summary>
        private static void Take(Player player, ItemDrop.ItemData copy, int amount, Vector2i? cell = null)
        {
            PanelItem item = Find(copy);
            if (item == null)
            {
                return;
            }
            // Items that stack to one are taken singly. Other amounts are clamped to between 1 and
            // Units: with 30 units shown, 50 takes 30 and 0 takes 1.
            int wanted = item.MaxStack <= 1 ? 1 : (int)System.Math.Min((long)System.Math.Max(1, amount), item.Units);
            Inventory inventory = player.GetInventory();
            // A copy of what is shown, with the levels the game would stamp on a pick-up here.
            ItemDrop.ItemData taken = copy.Clone();
            taken.m_worldLevel = (byte)Game.m_worldLevel;
            ItemDrop.ItemData slot = cell.HasValue ? inventory.GetItemAt(cell.Value.x, cell.Value.y) : null;
            // A target cell must be empty or hold the same type, and CanAddItem must still find
            // room. Otherwise only the message is shown and no take starts.
            bool room = (slot == null ? inventory.CanAddItem(taken, wanted) : slot.IsSameType(taken) && inventory.CanAddItem(taken, wanted));
            if (!room)
            {
                player.Message(MessageHud.MessageType.Center, InventoryFull);
                return;
            }
            new PanelTakeAction(player, item, wanted, cell).Start();
        }

        private static PanelItem Find(ItemDrop.ItemData copy)
        {
            // Only an object actually in the panel's inventory counts, and it is looked up by its
            // grid position.
            if (!IsOpen || !s_inventory.ContainsItem(copy))
            {
                return null;
            }
            return s_layout.ItemAt(copy.m_gridPos.x, copy.m_gridPos.y);
        }

        /// <summary>
        /// The per-frame maintenance while it is dealt with: close when there is nothing left
        /// to show or the setting has been turned off, otherwise fit the width and restock the
        /// grid from the chests. Returns whether the panel is still the one shown, so the game
        /// goes on to its own panel the frame it closes.
        /// </summary>
        private static bool Update(Player player, InventoryGui gui)
        {
            if (!IsOpen || !Applies(player))
            {
                Close();
                return false;
            }
            Fit(gui);
            Rebuild(player);
            return true;
        }

        /// <summary>
        /// Restocks the grid from the wide network while it is open. Nothing changed is no work,
        /// and a change keeps the panel's slot object for an item still in the same cell, which
        /// is what lets the game finish a deposit it started from the panel: a fresh object in a
        /// slot mid-drag would swallow the drag with the drop clearing what the slot shows.
        /// </summary>
        private static void Rebuild(Player player)
        {
            NetworkContext wide = NetworkContext.Wide(player);
            // Nothing marked dirty and no new capture: no work this frame.
            if (!s_dirty && wide.CapturedAt == s_capturedAt)
            {
                return;
            }
            s_capturedAt = wide.CapturedAt;
            // Items whose prefab is unknown cannot be shown, so they are left out.
            IReadOnlyList<PanelSection> sections = NetworkPanelContent
                .Build(wide.Selected, NetworkSession.Config.ChestReserve, Facts, ProgressionTable.Default,
                       (chest, slot) =>
                       {
                           var item = wide.ItemAt(chest, slot);
                           return item == null ? null : GameSnapshots.Fingerprint(item);
                       })
                .Select(section => new PanelSection(section.Category, section.Items
                    .Where(item => PrefabIndex.Find(item.Item.ItemId) != null).ToList()))
                .ToList();
            NetworkPanelLayout layout = NetworkPanelLayout.Of(sections, s_width);
            // The chest count is updated even when the grid itself stays as it is.
            s_chests = wide.Selected.Count;
            if (!s_dirty && layout.Items.SequenceEqual(s_layout.Items))
            {
                return;
            }
            // Read before s_dirty is cleared: a dirty rebuild always replaces the slot objects.
            bool sameCells = !s_dirty && HoldsCopiesOf(layout);
            s_dirty = false;
            s_layout = layout;
            s_rows = layout.GridRows(s_rows);
            s_inventory.m_height = s_rows;
            if (sameCells)
            {
                // Updated in place by index. HoldsCopiesOf has checked that the count and each
                // index's cell match, so slot objects mid-drag survive.
                for (int i = 0; i < layout.Items.Count; i++)
                {
                    s_inventory.m_inventory[i].m_stack = (int)System.Math.Min(layout.Items[i].Units, int.MaxValue);
                }
                return;
            }
            s_inventory.m_inventory.Clear();
            for (int i = 0; i < layout.Items.Count; i++)
            {
                PanelItem item = layout.Items[i];
                // A piece is shown as a copy of its own slot, anything else as a fresh copy.
                ItemDrop.ItemData copy = SeenPiece(wide, item) ?? PrefabIndex.NewItem(item.Item.ItemId,
                    item.Item.Quality, item.Units);
                copy.m_gridPos = new Vector2i(layout.Cells[i].X, layout.Cells[i].Y);
                s_inventory.m_inventory.Add(copy);
            }
        }

        /// <summary>Whether the fresh layout keeps every item at the cell it already has, whatever its stack is now.</summary>
        private static bool HoldsCopiesOf(NetworkPanelLayout layout)
        {
            // Equal counts and matching cells per index are what make the in-place update by index
            // line up.
            if (!layout.HasSameCells(s_layout) || s_inventory.m_inventory.Count != layout.Items.Count)
            {
                return false;
            }
            for (int i = 0; i < layout.Items.Count; i++)
            {
                Vector2i at = s_inventory.m_inventory[i].m_gridPos;
                if (at.x != layout.Cells[i].X || at.y != layout.Cells[i].Y)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>A copy of the slot's own piece when what is in it is the same one, so an upgraded piece does not start over.</summary>
        private static ItemDrop.ItemData SeenPiece(NetworkContext wide, PanelItem item)
        {
            PanelPiece piece = item.Piece;
            // If the piece's slot has emptied, a fresh copy from the prefab is shown instead.
            if (piece == null || wide.ItemAt(piece.Slot.Chest, piece.Slot.Slot) == null)
            {
                return null;
            }
            ItemDrop.ItemData copy = wide.ItemAt(piece.Slot.Chest, piece.Slot.Slot).Clone();
            // A piece is shown as a single one.
            copy.m_stack = 1;
            return copy;
        }

        /// <summary>The facts the panel orders and labels an item by, read from its prefab.</summary>
        private static ItemFacts Facts(string itemId)
        {
            GameObject prefab = PrefabIndex.Find(itemId);
            ItemDrop item = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            // A prefab without an ItemDrop gives no facts.
            return item == null
                ? null
                : new ItemFacts(item.m_itemData.m_shared.m_itemType.ToString(), item.m_itemData.m_shared.m_food > 0f);
        }
    }
}
