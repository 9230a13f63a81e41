namespace ChestNetwork.Core;

/// <summary>
/// One stack of an item as the host sees it: what it is, its quality, how many of it
/// there are, and whether it is currently worn by the player. A <c>null</c>
/// <see cref="Slot"/> means the stack is not in a numbered position.
/// </summary>
public sealed record ItemStack(
    string ItemId,
    int Quality,
    int Amount,
    bool IsEquipped = false,
    int? Slot = null,
    string? StackKey = null,
    int MaxStack = 0);
