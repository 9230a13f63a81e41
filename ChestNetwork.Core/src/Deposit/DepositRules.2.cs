using System.Globalization;

namespace ChestNetwork.Core.Deposit;

/// <summary>Pure rules behind the deposit's state transitions.</summary>
internal static class DepositRules
{
    /// <summary>
    /// A container is a target only if it holds a positive amount of the item; zero-amount stacks
    /// don't count.
    /// </summary>
    public static bool IsTarget(ContainerSnapshot container, string itemId) => container.Items.Any(stack => stack.ItemId == itemId && stack.Amount > 0);

    /// <summary>
    /// Zero-based: slotCount itself is already out of range.
    /// </summary>
    public static bool IsValidSlot(int slot, int slotCount) => slot >= 0 && slot < slotCount;

    /// <summary>
    /// Stacks are keyed by slot number in invariant culture, so one stack per slot survives.
    /// </summary>
    public static List<ItemStack> SourcesBySlot(IEnumerable<ItemStack> inventory)
        => Internal.Deduplication.ById(inventory, stack => stack.Slot?.ToString(CultureInfo.InvariantCulture));

    /// <summary>How much of a stack may be piled on a container's top item stack.</summary>
    /// <remarks>
    /// Unknown keys, or a different item or stack, refuse the merge.
    /// </remarks>
    public static long RoomOnTop(string? occupantItemId, string? occupantKey, long occupantAmount, string itemId,
        string? stackKey, int maxStack)
        => stackKey is null || occupantItemId != itemId || occupantKey != stackKey ? 0 : maxStack - occupantAmount;
}
