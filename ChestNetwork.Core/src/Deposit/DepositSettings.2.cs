using System.Collections.Generic;

namespace ChestNetwork.Core.Deposit;

/// <summary>
/// What a deposit moves. By default the Material and Trophy categories are included and no item
/// is forced or excluded; a <c>null</c> collection counts as empty.
/// </summary>
public sealed record DepositSettings
{
    /// <summary>
    /// A fresh array per instance, so settings built with object initialisers never share the
    /// default collection with another record.
    /// </summary>
    public DepositSettings()
    {
        IncludedCategories = new[] { "Material", "Trophy" };
    }

    public IReadOnlyCollection<string> IncludedCategories { get; init; }
    public IReadOnlyCollection<string>? ForcedItems { get; init; }
    public IReadOnlyCollection<string>? ExcludedItems { get; init; }

    public static DepositSettings Default { get; } = new();
}

/// <summary>One item as it sits in the player's inventory, with the Chest Network category the caller resolved for it.</summary>
/// <param name="Stack">The concrete per-slot instance (slot, quality, StackKey).</param>
/// <param name="Category">The category label, resolved by the caller; <c>null</c> if uncategorised.</param>
public sealed record CategorizedStack(ItemStack Stack, string? Category);

/// <summary>
/// The user's own filter, applied on top of <see cref="DepositPlanner"/>'s structural rules: an item is
/// movable only if its category is switched on or it's specifically forced, and is never if excluded.
/// </summary>
public sealed class DepositFilter
{
    private readonly HashSet<string> _categories;
    private readonly HashSet<string> _forced;
    private readonly HashSet<string> _excluded;

    public DepositFilter(DepositSettings? settings = null)
    {
        DepositSettings resolved = settings ?? DepositSettings.Default;
        // Ordinal comparison: category and item ids match only on exact case and characters. A
        // null included list is tolerated even though the property is declared non-null.
        _categories = new HashSet<string>(resolved.IncludedCategories ?? System.Array.Empty<string>(), System.StringComparer.Ordinal);
        _forced = new HashSet<string>(resolved.ForcedItems ?? System.Array.Empty<string>(), System.StringComparer.Ordinal);
        _excluded = new HashSet<string>(resolved.ExcludedItems ?? System.Array.Empty<string>(), System.StringComparer.Ordinal);
    }

    public IReadOnlyList<ItemStack> Select(IEnumerable<CategorizedStack> inventory, int inventoryWidth)
    {
        List<ItemStack> movable = new();
        // A null inventory yields an empty list, and null entries are skipped rather than thrown
        // on.
        foreach (CategorizedStack entry in inventory ?? System.Array.Empty<CategorizedStack>())
        {
            ItemStack? stack = entry?.Stack;
            if (stack is not null && IsMovable(stack, entry!.Category, inventoryWidth))
                movable.Add(stack);
        }
        return movable;
    }

    private bool IsMovable(ItemStack stack, string? category, int inventoryWidth)
    {
        // Protection is checked first, so a protected slot stays put even when its item is forced.
        if (InventoryProtection.IsProtected(stack, inventoryWidth, true))
            return false;
        if (string.IsNullOrEmpty(stack.ItemId) || stack.Amount <= 0)
            return false;
        // Exclusion wins over forcing: an id in both lists is never moved.
        if (_excluded.Contains(stack.ItemId))
            return false;
        // A forced id moves regardless of category, including uncategorised stacks; otherwise a
        // null category is never movable.
        return _forced.Contains(stack.ItemId)
            || (category is not null && _categories.Contains(category));
    }
}
