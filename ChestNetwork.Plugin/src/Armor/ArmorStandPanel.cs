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
    // Shows the armor stand's slots inside the game's own inventory panel, laid out by the stand's
    // panel layout. The copies in the panel are rebuilt from the stand; every move is written
    // through the stand while its view is valid and committable, and the panel closes otherwise.
    static internal class ArmorStandPanel
    {
        /// <summary>The copies of the pieces on the stand. Null when closed.</summary>
        static internal Inventory Contents { get { return IsOpen ? s_inventory : null; } }

        /// <summary>The layout of the stand's slots in the panel. Null when closed.</summary>
        static internal StandPanelLayout Layout { get { return IsOpen ? s_layout : null; } }

        /// <summary>The stand whose armor is open, or null.</summary>
        static internal ArmorStand Stand { get { return IsOpen ? s_stand : null; } }

        /// <summary>True when the stand went away while the panel was still open.</summary>
        static internal bool IsGone { get { return s_inventory != null && !IsOpen; } }

        /// <summary>True for an Inventory from a panel that has already closed.</summary>
        static internal bool IsStale(Inventory inventory) { return inventory != null && ReferenceEquals(inventory, s_lastContents) && !IsOpen; }

        /// <summary>
        /// s_stand is a Unity object, so once the stand is destroyed it compares equal to null.
        /// IsOpen then turns false while s_inventory still holds the copies, which is the case
        /// IsGone reports.
        /// </summary>
        static internal bool IsOpen { get { return s_stand != null && s_view != null && s_inventory != null && s_layout != null; } }

        /// <summary>True while the panel shows the stand behind this view.</summary>
        static internal bool IsOpenOn(ZNetView view) { return IsOpen && view != null && s_view.View == view; }

        const string InventoryFull = "$inventory_full";

        static ArmorStand s_stand;
        static ArmorStandView s_view;
        static StandPanelLayout s_layout;
        static Inventory s_inventory;
        /// <summary>
        /// The stand's data revision at the last rebuild of the copies. Refresh compares against it
        /// to skip unchanged frames.
        /// </summary>
        static uint s_revision;
        /// <summary>
        /// Kept after Close, so IsStale can still recognise an Inventory handed out by an earlier
        /// open.
        /// </summary>
        static Inventory s_lastContents;

        internal static readonly IContainerPanel Panel = new Shown();

        /// <summary>Opens the panel for the stand behind a switch. True when the switch belongs to a stand handled here, whether or not the panel could open.</summary>
        static internal bool TryOpen(Player player, Switch sw)
        {
            var stand = StandOf(sw);
            if (stand == null) return false;

            if (ArmorStandView.HasAccess(stand, flash: true))
                new ArmorPanelOpenAction(player, stand).Start();
            return true;
        }

        /// <summary>The hover text with the take prompt replaced by the open prompt, or null when this does not apply.</summary>
        static internal string Hover(Player player, Switch sw, string text)
        {
            var stand = StandOf(sw);
            if (stand == null || !ArmorStandView.HasAccess(stand, flash: false)) return null;

            // Where the hover has no take line, the open line is appended instead of replaced.
            var take = Interaction.AltInteraction.Line("$KEY_Use", "$piece_itemstand_take");
            var opens = Interaction.AltInteraction.Line("$KEY_Use", "$piece_container_open");
            return text.Contains(take) ? text.Replace(take, opens) : text + opens;
        }

        static internal void Show(Player player, ArmorStand stand)
        {
            var gui = InventoryGui.instance;
            // Uses the same auto-close distance that Update checks, so the panel is never opened
            // only to be closed on the next update.
            if (gui == null || gui.m_currentContainer != null || stand == null || stand.m_nview == null || !stand.m_nview.IsValid() ||
                Vector3.Distance(stand.transform.position, player.transform.position) > gui.m_autoCloseDistance) return;

            // This must run before the fields below are set. Close clears them, so closing any
            // panel afterwards would undo this open.
            ContainerPanels.CloseAll();

            // Both lists are indexed by slot index. Slots whose value is not a StandPlace pass
            // null.
            s_layout = StandPanelLayout.For(stand.m_slots.Select(StandPlaceOf).ToList(),
                Enumerable.Range(0, stand.m_slots.Count).Select(stand.HaveAttachment).ToList());
            // The four columns match the i % 4 cell mapping in ArmorStandPanelLook. An empty
            // layout still gets one row, so a Height of 0 gives a 4×1 inventory.
            s_inventory = new Inventory(stand.m_name, null, 4, Math.Max(1, s_layout.Height));

            // This is the same instance as s_inventory, so IsStale matches it by reference after
            // Close.
            s_lastContents = s_inventory;
            s_stand = stand;
            s_view = new ArmorStandView(stand);
            // Forced because s_revision may still hold a value from the previous stand, and a
            // match would leave the copies empty.
            Refresh(force: true);

            gui.Show(null);
            ArmorStandPanelLook.Opened(gui);
        }

        static internal void Close()
        {
            // This is a no-op when nothing was open, so Closed runs once per open. A destroyed
            // stand still leaves s_inventory set, so the panel is still torn down.
            if (s_stand == null && s_inventory == null) return;

            s_stand = null;
            s_view = null;
            s_layout = null;
            s_inventory = null;

            ArmorStandPanelLook.Closed(InventoryGui.instance);
        }

        /// <summary>False when the panel has closed, whatever the reason.</summary>
        static internal bool Update(Player player, float autoCloseDistance)
        {
            if (!IsOpen || player == null) return false;

            // The panel closes when the view is invalid, the stand cannot be committed from here,
            // or the player is beyond the auto-close distance.
            if (s_stand == null || !s_view.View.IsValid() || !OwnershipCoordinator.IsCommittable(s_view.View) ||
                Vector3.Distance(s_stand.transform.position, player.transform.position) > autoCloseDistance)
            {
                Close();
                return false;
            }

            // The copies are rebuilt only when the stand's data revision changed, so changes made
            // elsewhere show up without rebuilding on every call.
            Refresh(force: false);
            return true;
        }

        /// <summary>Dropped on a cell of the panel.</summary>
        static internal void DropOnStand(Player player, ItemDrop.ItemData item, bool fromStand, Vector2i pos)
        {
            // SlotAt is negative for cells without a slot; drops there are ignored. Writable
            // closes the panel when writes are no longer allowed.
            var slot = s_layout.SlotAt(pos.x, pos.y);
            if (slot < 0 || !Writable()) return;

            // A piece dragged within the stand is never treated as placeable; the rules decide
            // what that drop does.
            var accepted = !fromStand && Accepts(slot, item);
            var target = new StandSlotState(slot, accepted, s_view.Has(slot));

            Execute(player, StandPanelRules.DropOnStand(fromStand, target, SourceFreed(item), Free(player)), item, null);
        }

        /// <summary>Dropped from the stand copy onto the player's inventory.</summary>
        static internal void DropOnInventory(Player player, ItemDrop.ItemData standCopy, Vector2i pos)
        {
            var slot = SlotOf(standCopy);
            if (slot < 0 || !Writable()) return;

            var occupant = player.GetInventory().GetItemAt(pos.x, pos.y);
            // A swap is offered only with a single-item occupant that the slot accepts.
            var accepted = occupant != null && occupant.m_stack == 1 && Accepts(slot, occupant);

            var decision = StandPanelRules.DropOnInventory(occupant != null, accepted, Free(player));
            // Handled here rather than in Execute. Execute's swap would place the stand copy
            // itself and return the old piece to that copy's cell; here the inventory occupant is
            // placed and the stand's piece goes to pos.
            if (decision.Move == PanelMove.Swap)
            {
                Swap(player, slot, occupant, pos);
                return;
            }
            Execute(player, decision, standCopy, pos);
        }

        static internal void MoveToStand(Player player, ItemDrop.ItemData item)
        {
            if (!Writable()) return;

            var targets = s_layout.Priority.Select(slot => new StandSlotState(slot, Accepts(slot, item), s_view.Has(slot)));
            Execute(player, StandPanelRules.MoveToStand(targets, SourceFreed(item), Free(player)), item, null);
        }

        /// <summary>Takes the piece into the player's inventory; with equip set it is used right after.</summary>
        static internal void MoveToInventory(Player player, ItemDrop.ItemData standCopy, bool equip)
        {
            var slot = SlotOf(standCopy);
            if (slot < 0 || !Writable()) return;

            // The stand is left untouched when the rules find no room for the piece.
            if (StandPanelRules.Detach(Free(player)).Move == PanelMove.InventoryFull)
            {
                player.Message(MessageHud.MessageType.Center, InventoryFull);
                return;
            }
            var removed = Detach(player, slot, null);

            // The piece is equipped only if it actually landed in the player's inventory.
            if (equip && removed != null && player.GetInventory().ContainsItem(removed))
                player.UseItem(player.GetInventory(), removed, fromInventoryGui: true);
        }

        static internal void DropToGround(ItemDrop.ItemData standCopy)
        {
            var slot = SlotOf(standCopy);
            if (slot < 0 || !Writable()) return;

            s_stand.DropItem(slot);
            // Forced so the copy disappears now, whatever the revision says.
            Refresh(force: true);
        }

        static internal void TakeAll(Player player)
        {
            if (!Writable()) return;

            // Only occupied slots are passed, in priority order. The rules say which ones fit and
            // whether any were left behind.
            var (removals, overflowed) = StandPanelRules.TakeAll(s_layout.Priority.Where(s_view.Has), Free(player));
            foreach (var slot in removals)
                Detach(player, slot, null);

            if (overflowed) player.Message(MessageHud.MessageType.Center, InventoryFull);
        }

        static void Execute(Player player, PanelDecision decision, ItemDrop.ItemData item, Vector2i? pos)
        {
            switch (decision.Move)
            {
                case PanelMove.Attach: Attach(player, decision.Slot, item); break;
                case PanelMove.Swap: Swap(player, decision.Slot, item, item.m_gridPos); break;
                // SlotOf gives -1 for an item that is not one of this panel's copies; Detach then
                // only refreshes.
                case PanelMove.DetachHere: Detach(player, SlotOf(item), pos); break;
                case PanelMove.DetachAnywhere: Detach(player, SlotOf(item)); break;
                case PanelMove.InventoryFull: player.Message(MessageHud.MessageType.Center, InventoryFull); break;
                default: return;
            }
        }

        static void Attach(Player player, int slot, ItemDrop.ItemData item)
        {
            // The finally keeps the copies in step with the stand even when placing throws. The
            // effect and the stat count only a completed place.
            try { s_view.PlaceFromInventory(player, slot, item); }
            finally { Refresh(force: true); }

            s_view.PlayEffect();
            Game.instance.IncrementPlayerStat(PlayerStatType.ArmorStandUses);
        }

        /// <summary>Places the item and gives the previous piece back, into the item's cell when that is free.</summary>
        static void Swap(Player player, int slot, ItemDrop.ItemData item, Vector2i cell)
        {
            var inventory = player.GetInventory();
            var occupant = s_view.Read(slot);
            // The slot was emptied in the meantime, so there is nothing to swap; only the view is
            // brought up to date.
            if (occupant == null) { Refresh(force: true); return; }

            // On failure the old piece stays on the stand and is not handed out.
            try { s_view.PlaceFromInventory(player, slot, item); }
            catch { Refresh(force: true); throw; }

            // The old piece goes to the placed item's cell only if placing left that cell empty.
            Give(player, occupant, inventory.GetItemAt(cell.x, cell.y) != null ? null : (Vector2i?)cell);
            Refresh(force: true);

            s_view.PlayEffect();
            Game.instance.IncrementPlayerStat(PlayerStatType.ArmorStandUses);
        }

        /// <summary>The removed piece, or null when the slot held none.</summary>
        static ItemDrop.ItemData Detach(Player player, int slot, Vector2i? pos = null)
        {
            // A negative slot or an empty slot removes nothing and only refreshes.
            var piece = slot >= 0 ? s_view.Read(slot) : null;
            if (piece == null) { Refresh(force: true); return null; }

            // The stand is cleared before the piece is handed over, so the piece is not in both
            // places at once.
            s_view.Clear(slot);
            Give(player, piece, pos);
            Refresh(force: true);
            return piece;
        }

        /// <summary>Into the given cell when it is free and takes the piece, otherwise handed back the usual way.</summary>
        static void Give(Player player, ItemDrop.ItemData piece, Vector2i? pos)
        {
            var inventory = player.GetInventory();
            // If AddItem at the cell fails, the normal return path still gets the piece.
            if (pos.HasValue && inventory.GetItemAt(pos.Value.x, pos.Value.y) == null && inventory.AddItem(piece, pos.Value)) return;

            ItemReturn.GiveBack(player, piece, inventory);
        }

        /// <summary>The stand under a switch, while the feature and its open-on-use setting both allow it.</summary>
        static ArmorStand StandOf(Switch sw)
        {
            if (!NetworkSession.FeaturesEnabled || !ChestNetworkPlugin.Settings.ArmorStandOpenOnUse) return null;
            return ArmorStandView.SlotStand(sw);
        }

        static bool Writable()
        {
            if (IsOpen && s_view.View.IsValid() && OwnershipCoordinator.IsCommittable(s_view.View)) return true;
            Close();
            return false;
        }

        static bool Accepts(int slot, ItemDrop.ItemData item)
        {
            // Quest items never go onto a stand.
            return !item.m_shared.m_questItem && s_view.CanPlace(slot, item);
        }

        static int SlotOf(ItemDrop.ItemData copy)
        {
            // Containment is checked by reference. Copies from an earlier rebuild or an earlier
            // open are no longer in s_inventory and give -1.
            return !IsOpen || !s_inventory.ContainsItem(copy) ? -1 : s_layout.SlotAt(copy.m_gridPos.x, copy.m_gridPos.y);
        }

        static bool SourceFreed(ItemDrop.ItemData item)
        {
            // Moving a single-item stack empties its cell. A larger stack keeps its cell occupied.
            return item.m_stack == 1;
        }

        static int Free(Player player)
        {
            return player.GetInventory().GetEmptySlots();
        }

        /// <summary>The slot's place when it names one, otherwise null.</summary>
        static StandPlace? StandPlaceOf(ArmorStand.ArmorStandSlot slot)
        {
            var place = (int)slot.m_slot;
            return Enum.IsDefined(typeof(StandPlace), place) ? (StandPlace?)place : null;
        }

        /// <summary>Rebuilds the copies from the stand; unless forced, only when its data has changed.</summary>
        static void Refresh(bool force)
        {
            if (!IsOpen) return;

            var zdo = s_view.View.GetZDO();
            // s_revision is updated before the rebuild, so a rebuild that throws is not retried
            // until the data changes again.
            if (!force && zdo.DataRevision == s_revision) return;
            s_revision = zdo.DataRevision;

            // Every rebuild replaces all copies, so references held from the previous rebuild no
            // longer map to a slot.
            s_inventory.m_inventory.Clear();
            for (var slot = 0; slot < s_layout.Cells.Count; slot++)
            {
                // Cells is indexed by slot. Slots without a cell are never shown.
                var piece = s_layout.Cells[slot] == null ? null : s_view.Read(slot);
                if (piece == null) continue;

                var cell = s_layout.Cells[slot].Value;
                // SlotOf maps this grid position back to the slot.
                piece.m_gridPos = new Vector2i(cell.X, cell.Y);
                s_inventory.m_inventory.Add(piece);
            }
        }

        sealed class Shown : IContainerPanel
        {
            public string Name { get { return "Armor stand panel"; } }
            public bool IsOpen { get { return ArmorStandPanel.IsOpen; } }
            public bool IsGone { get { return ArmorStandPanel.IsGone; } }
            public Inventory Contents { get { return ArmorStandPanel.Contents; } }
            public bool IsStale(Inventory inventory) { return ArmorStandPanel.IsStale(inventory); }
            public void Close() { ArmorStandPanel.Close(); }
            public bool Update(Player player, InventoryGui gui) { return ArmorStandPanel.Update(player, gui.m_autoCloseDistance); }
            public void Decorate(InventoryGui gui) { ArmorStandPanelLook.Decorate(gui, ArmorStandPanel.Stand, ArmorStandPanel.Layout, Contents); }
            public bool PickUp(InventoryGui gui, ItemDrop.ItemData copy, bool split) { return true; }
            public void DropOnPanel(Player player, ItemDrop.ItemData item, int amount, bool fromPanel, Vector2i pos) { ArmorStandPanel.DropOnStand(player, item, fromPanel, pos); }
            public void DropOnInventory(Player player, ItemDrop.ItemData copy, int amount, Vector2i pos) { ArmorStandPanel.DropOnInventory(player, copy, pos); }
            public void MoveToPanel(Player player, ItemDrop.ItemData item) { ArmorStandPanel.MoveToStand(player, item); }
            public void MoveToInventory(Player player, ItemDrop.ItemData copy) { ArmorStandPanel.MoveToInventory(player, copy, false); }
            public void RightClick(Player player, ItemDrop.ItemData copy) { ArmorStandPanel.MoveToInventory(player, copy, true); }
            public void DropOutside(ItemDrop.ItemData copy) { ArmorStandPanel.DropToGround(copy); }
            public void TakeAll(Player player) { ArmorStandPanel.TakeAll(player); }
        }
    }
}
