namespace ChestNetwork.Core.Deposit;

/// <summary>Which stacks the network never moves.</summary>
public static class InventoryProtection
{
    /// <summary>Whether <paramref name="stack"/> must stay in the player's inventory.</summary>
    public static bool IsProtected(ItemStack stack, int inventoryWidth, bool protectHotbar = true)
        => stack.Slot is { } slot
           ? stack.IsEquipped || (protectHotbar && slot < inventoryWidth)
           : true;
}
