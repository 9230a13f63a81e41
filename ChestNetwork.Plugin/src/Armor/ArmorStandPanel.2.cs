/*
 * Shows an armor stand's slots as a container panel and moves pieces between it and the player's
 * inventory, keeping all panel state in static fields. Show builds a layout from the stand's
 * slots, a four-column Inventory sized to that layout and a view wrapper, then opens the inventory
 * screen with no container; Close clears that state. Each move first calls Writable, asks
 * StandPanelRules for a PanelDecision built from slot states and the player's free cells, and
 * carries it out through Attach, Swap or Detach. After each change Refresh rebuilds the panel
 * inventory from the stand, placing each piece at its layout cell, so SlotOf can map a panel item
 * back to its slot by grid position.
 */
using System;
using System.Linq;
using ChestNetwork.Core.Armor;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Interaction;
using ChestNetwork.Plugin.Net;
using ChestNetwork.Plugin.Ownership;
using UnityEngine;

namespace ChestNetwork.Plugin.Armor
{
    /// <summary>
    /// Shows an armor stand's slots as a container panel and moves pieces between it and the
    /// player's inventory.
    /// </summary>
    static class ArmorStandPanel
    {
        const string InventoryFull = "$inventory_full";

        /// <summary>
        /// The stand being shown; because it is a Unity component, it also compares equal to null
        /// once the stand object is destroyed, which closes the panel through IsOpen.
        /// </summary>
        static ArmorStand s_stand;
        /// <summary>
        /// Wraps the stand's network view; all reads, writes and placement checks go through it.
        /// </summary>
        static ArmorStandView s_view;

        // One grid, one layout: built in Show, used by every entry point until Close.
        static StandPanelLayout s_layout;
        /// <summary>
        /// The panel's own inventory; Refresh empties and refills it, and it is non-null from Show
        /// until Close.
        /// </summary>
        static Inventory s_inventory;

        // Refresh re-reads only when the stand's data revision moved past this.
        static uint s_revision;

        // The last inventory handed to the panel (see IsStale).
        static Inventory s_lastContents;

        /// <summary>
        /// All four fields must be set, so a destroyed stand or a partly cleared panel counts as
        /// closed.
        /// </summary>
        public static bool IsOpen => s_stand != null && s_view != null && s_inventory != null && s_layout != null;

        /// <summary>
        /// These accessors return null unless the panel is open, so callers never see half-closed
        /// state.
        /// </summary>
        public static Inventory Contents => IsOpen ? s_inventory : null;

        public static StandPanelLayout Layout => IsOpen ? s_layout : null;

        public static ArmorStand Stand => IsOpen ? s_stand : null;

        // The stand went away while the panel was showing and Close has not run yet.
        public static bool IsGone => s_inventory != null && !IsOpen;

        /// <summary>
        /// s_lastContents survives Close, so a caller still holding the inventory from the last
        /// Show can recognise it as belonging to a panel that is no longer open.
        /// </summary>
        public static bool IsStale(Inventory inventory)
        {
            return inventory != null && ReferenceEquals(inventory, s_lastContents) && !IsOpen;
        }

        public static bool IsOpenOn(ZNetView view)
        {
            // Matches against the view wrapper's ZNetView, so the check tells whether that
            // networked object is the one being shown.
            return IsOpen && view != null && s_view.View == view;
        }

        /// <summary>
        /// Returns true for any stand handled here, even when the access check fails, so the
        /// vanilla interaction is suppressed either way; only with access does the open action
        /// start.
        /// </summary>
        public static bool TryOpen(Player player, Switch sw)
        {
            ArmorStand stand = StandOf(sw);
            if (stand == null)
            {
                return false; // not ours: the vanilla interaction runs
            }
            if (ArmorStandView.HasAccess(stand, true))
            {
                new ArmorPanelOpenAction(player, stand).Start();
            }
            return true;
        }

        public static string Hover(Player player, Switch sw, string text)
        {
            ArmorStand stand = StandOf(sw);
            // Null tells the caller to keep the vanilla hover text unchanged.
            if (stand == null || !ArmorStandView.HasAccess(stand, false))
            {
                return null;
            }
            string take = AltInteraction.Line("$KEY_Use", "$piece_itemstand_take");     // "[{0}] Take"
            string open = AltInteraction.Line("$KEY_Use", "$piece_container_open");     // "[{0}] Open"
            // The take line is swapped for the open line when present; otherwise the open line is
            // appended to the end.
            return text.Contains(take) ? text.Replace(take, open) : text + open;
        }

        public static void Show(Player player, ArmorStand stand)
        {
            InventoryGui gui = InventoryGui.instance;
            // Refuses when there is no GUI, another container is already open, the stand's view is
            // invalid, or the player is beyond the GUI's auto-close distance.
            if (gui == null || gui.m_currentContainer != null || stand == null || stand.m_nview == null
                || !stand.m_nview.IsValid()
                || Vector3.Distance(stand.transform.position, player.transform.position) > gui.m_autoCloseDistance)
            {
                return;
            }
            // Clears any earlier panel before the new state is assigned, so the look changes are
            // undone once and then reapplied.
            Close();
            // Each slot contributes its place (null when its value is not a StandPlace) and
            // whether it has an attachment, both in slot order.
            s_layout = StandPanelLayout.For(
                stand.m_slots.Select(slot => Enum.IsDefined(typeof(StandPlace), (int)slot.m_slot) ? (StandPlace?)slot.m_slot : null).ToList(),
                Enumerable.Range(0, stand.m_slots.Count).Select(stand.HaveAttachment).ToList());
            // Four columns wide, with at least one row so an empty layout still yields a usable
            // inventory.
            s_inventory = new Inventory(stand.m_name, null, 4, Math.Max(1, s_layout.Height));
            s_lastContents = s_inventory;
            s_stand = stand;
            s_view = new ArmorStandView(stand);
            // A forced refresh fills the panel before the screen is shown, whatever revision was
            // stored from an earlier panel.
            Refresh(true);
            // The GUI is opened with no container, and ArmorStandPanelLook then adapts the vanilla
            // panel to this one.
            gui.Show(null, 1);
            ArmorStandPanelLook.Opened(gui);
        }

        public static void Close()
        {
            // Nothing to clear, so the look is not restored twice; s_revision and s_lastContents
            // are kept.
            if (s_stand == null && s_inventory == null)
            {
                return;
            }
            s_stand = null;
            s_view = null;
            s_layout = null;
            s_inventory = null;
            ArmorStandPanelLook.Closed(InventoryGui.instance);
        }

        /// <summary>
        /// True while the panel is showing. Closes the panel when the stand is out of reach or its
        /// view is no longer writable.
        /// </summary>
        public static bool Update(Player player, float autoCloseDistance)
        {
            if (!IsOpen || player == null)
            {
                return false;
            }
            if (s_stand == null || !s_view.View.IsValid() || !OwnershipCoordinator.IsCommittable(s_view.View)
                || Vector3.Distance(s_stand.transform.position, player.transform.position) > autoCloseDistance)
            {
                Close();
                return false;
            }
            // A non-forced refresh rereads the stand only when its data revision has changed.
            Refresh(false);
            return true;
        }

        public static void DropOnStand(Player player, ItemDrop.ItemData item, bool fromStand, Vector2i pos)
        {
            // pos is the panel cell dropped on; -1 means that cell holds no slot.
            int slot = s_layout.SlotAt(pos.x, pos.y);
            if (slot < 0 || !Writable())
            {
                return;
            }
            // A piece dragged within the stand never counts as accepted, so the rules cannot
            // attach it to another slot.
            bool accepts = !fromStand && Accepts(slot, item);
            StandSlotState state = new StandSlotState(slot, accepts, s_view.Has(slot));
            Execute(player, StandPanelRules.DropOnStand(fromStand, state, SourceFreed(item), Free(player)), item, null);
        }

        /// <summary>
        /// standCopy is the panel item being dragged and pos the inventory cell it lands on.
        /// </summary>
        public static void DropOnInventory(Player player, ItemDrop.ItemData standCopy, Vector2i pos)
        {
            int slot = SlotOf(standCopy);
            if (slot < 0 || !Writable())
            {
                return;
            }
            ItemDrop.ItemData occupant = player.GetInventory().GetItemAt(pos.x, pos.y);
            // A swap needs an occupant that is a single item the slot accepts; a stack of two or
            // more cannot be hung.
            bool single = occupant != null && occupant.m_stack == 1 && Accepts(slot, occupant);
            PanelDecision decision = StandPanelRules.DropOnInventory(occupant != null, single, Free(player));
            if (decision.Move == PanelMove.Swap)
            {
                // The occupant becomes the incoming piece, and pos is where the stand's piece goes
                // if it is free after the placement.
                Swap(player, slot, occupant, pos);
            }
            else
            {
                // Here an Inventory decision detaches into pos and a Surface decision lets Give
                // choose a cell.
                Execute(player, decision, standCopy, pos);
            }
        }

        public static void MoveToStand(Player player, ItemDrop.ItemData item)
        {
            if (!Writable())
            {
                return;
            }
            // Every slot is offered in the layout's priority order with its accept and occupied
            // flags, and the rules pick the slot.
            System.Collections.Generic.IEnumerable<StandSlotState> states = s_layout.Priority.Select(
                slot => new StandSlotState(slot, Accepts(slot, item), s_view.Has(slot)));
            Execute(player, StandPanelRules.MoveToStand(states, SourceFreed(item), Free(player)), item, null);
        }

        public static void MoveToInventory(Player player, ItemDrop.ItemData standCopy, bool equip)
        {
            int slot = SlotOf(standCopy);
            if (slot < 0 || !Writable())
            {
                return;
            }
            // The full check comes before anything is cleared, so a full inventory leaves the
            // stand untouched.
            if (StandPanelRules.Detach(Free(player)).Move == PanelMove.Full)
            {
                player.Message(MessageHud.MessageType.Center, "$inventory_full");
                return;
            }
            ItemDrop.ItemData piece = Detach(player, slot, null);
            // Equips only when the detached piece is found in the player's inventory; Give may
            // have handed it back through ItemReturn instead.
            if (equip && piece != null && player.GetInventory().ContainsItem(piece))
            {
                player.UseItem(player.GetInventory(), piece, true);
            }
        }

        public static void DropToGround(ItemDrop.ItemData standCopy)
        {
            int slot = SlotOf(standCopy);
            if (slot < 0 || !Writable())
            {
                return;
            }
            s_stand.DropItem(slot);
            Refresh(true);
        }

        public static void TakeAll(Player player)
        {
            if (!Writable())
            {
                return;
            }
            (System.Collections.Generic.IReadOnlyList<int> slots, bool full) = StandPanelRules.TakeAll(
                s_layout.Priority.Where(s_view.Has), Free(player));
            foreach (int slot in slots)
            {
                Detach(player, slot, null);
            }
            if (full)
            {
                player.Message(MessageHud.MessageType.Center, "$inventory_full");
            }
        }

        static void Execute(Player player, PanelDecision decision, ItemDrop.ItemData item, Vector2i? pos)
        {
            // Swap returns the stand's piece to the item's own grid cell; Inventory and Surface
            // find the slot from the item through SlotOf, so item must be a panel item there.
            switch (decision.Move)
            {
                case PanelMove.Attach:
                    Attach(player, decision.Slot, item);
                    break;
                case PanelMove.Swap:
                    Swap(player, decision.Slot, item, item.m_gridPos);
                    break;
                case PanelMove.Inventory:
                    Detach(player, SlotOf(item), pos);
                    break;
                case PanelMove.Surface:
                    Detach(player, SlotOf(item), null);
                    break;
                case PanelMove.Full:
                    player.Message(MessageHud.MessageType.Center, "$inventory_full");
                    break;
                default:
                    break;
            }
        }

        static void Attach(Player player, int slot, ItemDrop.ItemData item)
        {
            // The finally refresh keeps the panel in step with the stand even when placement
            // throws; the effect and stat run only after success.
            try
            {
                s_view.PlaceFromInventory(player, slot, item);
            }
            finally
            {
                Refresh(true);
            }
            s_view.PlayEffect();
            Game.instance.IncrementPlayerStat(PlayerStatType.ArmorStandUses);
        }

        static void Swap(Player player, int slot, ItemDrop.ItemData item, Vector2i cell)
        {
            Inventory inventory = player.GetInventory();
            // Read before placing, because placement overwrites the slot; an empty slot means
            // nothing to swap, so the panel is only resynced.
            ItemDrop.ItemData existing = s_view.Read(slot);
            if (existing == null)
            {
                Refresh(true);
                return;
            }
            try
            {
                s_view.PlaceFromInventory(player, slot, item);
            }
            catch
            {
                Refresh(true);
                throw;
            }

            // The incoming item normally vacates its cell, so the old piece goes there; if the
            // cell is still taken, Give falls back to ItemReturn.
            Give(player, existing, inventory.GetItemAt(cell.x, cell.y) == null ? (Vector2i?)cell : null);
            Refresh(true);
            s_view.PlayEffect();
            Game.instance.IncrementPlayerStat(PlayerStatType.ArmorStandUses);
        }

        /// <summary>
        /// Returns the piece handed to the player, or null for a negative or empty slot after
        /// resyncing the panel.
        /// </summary>
        static ItemDrop.ItemData Detach(Player player, int slot, Vector2i? pos)
        {
            ItemDrop.ItemData piece = slot >= 0 ? s_view.Read(slot) : null;
            if (piece == null)
            {
                Refresh(true);
                return null;
            }
            // The slot is cleared before the piece is given.
            s_view.Clear(slot);
            Give(player, piece, pos);
            Refresh(true);
            return piece;
        }

        static void Give(Player player, ItemDrop.ItemData piece, Vector2i? pos)
        {
            Inventory inventory = player.GetInventory();
            // The exact cell is used only when a position was given, the cell is empty and AddItem
            // succeeds; every other case goes through ItemReturn.GiveBack.
            if (pos.HasValue && inventory.GetItemAt(pos.Value.x, pos.Value.y) == null
                && inventory.AddItem(piece, pos.Value))
            {
                return;
            }
            ItemReturn.GiveBack(player, piece, inventory);
        }

        static ArmorStand StandOf(Switch sw)
        {
            // With the feature or setting off, no stand is claimed and TryOpen and Hover leave the
            // vanilla behaviour alone.
            if (!NetworkSession.FeaturesEnabled || !ChestNetworkPlugin.Settings.ArmorStandOpenOnUse)
            {
                return null;
            }
            return ArmorStandView.SlotStand(sw);
        }
        /// <summary>
        /// Every mutating entry point calls this first; an invalid or uncommittable view closes the
        /// panel and the action is dropped.
        /// </summary>
        static bool Writable()
        {
            if (IsOpen && s_view.View.IsValid() && OwnershipCoordinator.IsCommittable(s_view.View))
            {
                return true;
            }
            Close();
            return false;
        }

        static bool Accepts(int slot, ItemDrop.ItemData item)
        {
            // Quest items are refused for any slot before the view's placement check.
            return !item.m_shared.m_questItem && s_view.CanPlace(slot, item);
        }

        // The copies are the handles the rest of this class trades in.
        static int SlotOf(ItemDrop.ItemData copy)
        {
            // -1 for items not in the panel inventory, including after Close; otherwise the slot
            // comes from the layout at the item's grid position.
            return IsOpen && s_inventory.ContainsItem(copy)
                ? s_layout.SlotAt(copy.m_gridPos.x, copy.m_gridPos.y) : -1;
        }
        static bool SourceFreed(ItemDrop.ItemData item)
        {
            // A single item leaves its cell empty when moved, which the rules weigh together with
            // the free count.
            return item.m_stack == 1;
        }
        static int Free(Player player)
        {
            return player.GetInventory().GetEmptySlots();
        }

        static void Refresh(bool force)
        {
            if (!IsOpen)
            {
                return;
            }
            // The revision is read from the stand's ZDO, so any change to the stand's data, from
            // any source, moves it.
            ZDO zdo = s_view.View.GetZDO();
            if (!force && zdo.DataRevision == s_revision)
            {
                return;
            }
            s_revision = zdo.DataRevision;
            // The list is emptied and refilled in place, so the panel inventory object stays the
            // same one that IsStale and the GUI hold.
            s_inventory.m_inventory.Clear();
            for (int slot = 0; slot < s_layout.Cells.Count; slot++)
            {
                // Slots without a layout cell are never shown, even when occupied.
                ItemDrop.ItemData piece = s_layout.Cells[slot] != null ? s_view.Read(slot) : null;
                if (piece == null)
                {
                    continue;
                }
                PanelCell cell = s_layout.Cells[slot].Value;
                // Example: a slot whose cell is (2,1) puts its piece at grid position (2,1), and
                // SlotOf maps that position back to the same slot.
                piece.m_gridPos = new Vector2i(cell.X, cell.Y);
                s_inventory.m_inventory.Add(piece);
            }
        }
    }
}
