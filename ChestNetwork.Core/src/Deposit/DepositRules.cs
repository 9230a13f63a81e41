using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ChestNetwork.Core.Deposit;

/// Rules shared by deposit planning: target selection, the player's own slots.
internal static class DepositRules
{
    /// A chest is a target only if it already holds the exact item id.
    public static bool IsTarget(ContainerSnapshot container, string itemId)
        => container.Items.Any(stack => stack.ItemId == itemId && stack.Amount > 0);

    /// <summary>
    /// Slots run from 0 to slotCount - 1. With a slot count of zero or less no slot is valid, so
    /// any stack in that chest makes it unusable for deposits.
    /// </summary>
    public static bool IsValidSlot(int slot, int slotCount) => slot >= 0 && slot < slotCount;

    /// The player's own inventory stacks, first stack per slot.
    public static List<ItemStack> SourcesBySlot(IEnumerable<ItemStack> inventory)
        => Deduplication.ById(inventory, s => s.Slot is { } slot
            ? slot.ToString(CultureInfo.InvariantCulture)
            : null);

    /// Room for an item on a chest stack: only a stack of the same item with the same
    /// non-null stack key takes more, up to the item's max stack.
    public static long RoomOnTop(string occupantItemId, string occupantKey, long occupantAmount,
        string itemId, string stackKey, int maxStack)
        => stackKey != null && occupantItemId == itemId && occupantKey == stackKey
            ? maxStack - occupantAmount
            : 0;
}
