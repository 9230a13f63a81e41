using System;
using System.Collections.Generic;
using System.Linq;

namespace ChestNetwork.Core.Armor
{
    /// <summary>The five equipment grids of an armor stand.</summary>
    public enum ArmorSlot
    {
        Helmet,
        Chest,
        Legs,
        Cape,
        Belt,
    }

    /// <summary>The display places of equipment mounted on a stand.</summary>
    public enum StandPlace
    {
        HandLeft,
        HandRight,
        BackLeft,
        BackRight,
        Chest,
        Legs,
        Helmet,
        Shoulder,
        Utility,
    }

    /// <summary>How a stand panel click is carried out.</summary>
    public enum ArmorStandMode
    {
        /// <summary>Put gear on: first empty accepting slot, else swap into one.</summary>
        Fill,

        /// <summary>Swap: move between the inventory and the stand, keeping whatever is displaced.</summary>
        Swap,
    }

    /// <summary>
    /// What a drag ended up doing, as <see cref="StandPanelRules"/> decides it,
    /// handed out to the adapter to be carried out.
    /// </summary>
    public enum PanelMove
    {
        /// <summary>Nothing applies: a point that neither accepts the gear nor lifts it off.</summary>
        None,

        /// <summary>Take the inventory item onto a stand slot left empty.</summary>
        Attach,

        /// <summary>Change places between the inventory item and a stand slot.</summary>
        Swap,

        /// <summary>Lift the stand gear to the inventory cell that was released on.</summary>
        DetachHere,

        /// <summary>Lift the stand gear off into any free inventory slot.</summary>
        DetachAnywhere,

        /// <summary>The stand gear would fit into the inventory, but there is no room.</summary>
        InventoryFull,
    }

    /// <summary>One stand slot as seen when a drop decision is made.</summary>
    public readonly record struct StandSlotState(int Slot, bool Accepts, bool Occupied);

    /// <summary>
    /// Decides what drags and clicks on the stand panel do.
    /// </summary>
    public static class StandPanelRules
    {
        /// <summary>
        /// Decides a drag that ended on a stand slot.
        /// </summary>
        public static PanelDecision DropOnStand(bool fromStand, StandSlotState target, bool sourceFreed, int freeInventorySlots)
        {
            // A drag that started on the stand cannot be dropped back onto it, and a slot that
            // refuses the gear ends the drag with nothing done.
            if (fromStand || !target.Accepts)
                return new PanelDecision(PanelMove.None);

            // An empty slot takes the item outright; an occupied one needs room for the displaced
            // gear, which SwapInto checks.
            return !target.Occupied
                ? new PanelDecision(PanelMove.Attach, target.Slot)
                : SwapInto(target.Slot, sourceFreed, freeInventorySlots);
        }

        /// <summary>
        /// Decides a drag from a stand slot, over the player's inventory grid.
        /// </summary>
        public static PanelDecision DropOnInventory(bool cellOccupied, bool occupantFits, int freeInventorySlots)
        {
            // An empty cell under the release point always takes the gear, whatever the free-slot
            // count says.
            if (!cellOccupied)
                return new PanelDecision(PanelMove.DetachHere);

            // Swap only when the cell's item can go onto the stand slot being emptied; otherwise
            // the gear goes to any free slot, or reports a full inventory.
            return occupantFits
                ? new PanelDecision(PanelMove.Swap)
                : Detach(freeInventorySlots);
        }

        /// <summary>
        /// Fill mode: an empty accepting slot first, else swap into the first one.
        /// <paramref name="sourceFreed"/> means the item being moved vacates the
        /// inventory when it goes onto the stand, so the displaced item has room
        /// even on a full inventory.
        /// </summary>
        public static PanelDecision MoveToStand(IEnumerable<StandSlotState> slots, bool sourceFreed, int freeInventorySlots)
        {
            // Slots keep their given order, so "first" means first in the caller's sequence among
            // those that accept the gear.
            var accepted = (slots ?? throw new ArgumentNullException(nameof(slots)))
                .Where(slot => slot.Accepts)
                .ToList();

            int empty = accepted.FindIndex(slot => !slot.Occupied);
            if (empty >= 0)
                return new PanelDecision(PanelMove.Attach, accepted[empty].Slot);

            // With no accepting slot at all the result is None, not InventoryFull.
            return accepted.Count > 0
                ? SwapInto(accepted[0].Slot, sourceFreed, freeInventorySlots)
                : new PanelDecision(PanelMove.None);
        }

        /// <summary>
        /// Lifts the piece off the stand into any free inventory slot, or reports
        /// that the inventory is full.
        /// </summary>
        public static PanelDecision Detach(int freeInventorySlots) =>
            new(freeInventorySlots > 0 ? PanelMove.DetachAnywhere : PanelMove.InventoryFull);

        /// <summary>
        /// Takes as many of a stand's occupied slots as the inventory has room for,
        /// and tells whether any are left over.
        /// </summary>
        public static (IReadOnlyList<int> Taken, bool DropsExcess) TakeAll(IEnumerable<int> occupiedSlots, int freeInventorySlots)
        {
            var occupied = (occupiedSlots ?? throw new ArgumentNullException(nameof(occupiedSlots))).ToList();
            // A negative free count is clamped to zero, taking nothing. With five occupied and
            // three free, the first three are taken and DropsExcess is true.
            var taken = occupied.Take(Math.Max(0, freeInventorySlots)).ToList();
            return (taken, taken.Count < occupied.Count);
        }

        /// <summary>
        /// When the moved item leaves its inventory cell, that cell holds the displaced gear, so a
        /// full inventory still allows the swap.
        /// </summary>
        private static PanelDecision SwapInto(int slot, bool sourceFreed, int freeInventorySlots) =>
            sourceFreed || freeInventorySlots > 0
                ? new PanelDecision(PanelMove.Swap, slot)
                : new PanelDecision(PanelMove.InventoryFull);
    }
}
