namespace ChestNetwork.Core.Deposit;

/// Inventory stacks a deposit leaves alone: equipped items, stacks without a slot,
/// and the first inventory row unless that protection is turned off.
public static class InventoryProtection
{
    /// <summary>
    /// Slots below inventoryWidth form the first row. A stack without a slot is protected whether
    /// or not the hotbar is.
    /// </summary>
    public static bool IsProtected(ItemStack stack, int inventoryWidth, bool protectHotbar = true)
        => stack.IsEquipped || stack.Slot is not { } slot || (protectHotbar && slot < inventoryWidth);
}
