using System;
using System.Collections.Generic;
using System.Linq;

namespace ChestNetwork.Core.Deposit;

/// <summary>An item stack together with the category the menu resolved for it.</summary>
/// <param name="Stack">The stack that sits in the player's inventory.</param>
/// <param name="Category">Its category, or null when none could be resolved.</param>
public sealed record CategorizedStack(ItemStack Stack, string? Category);

/// <summary>
/// Decides which inventory stacks the deposit could move into the network.
/// A stack qualifies through its category or through a forced item, unless the player
/// excluded it. Protected stacks never qualify.
/// </summary>
public sealed class DepositFilter
{
    private readonly HashSet<string> _categories;
    private readonly HashSet<string> _forced;
    private readonly HashSet<string> _excluded;

    /// <summary>Builds the filter from the player's deposit setup.</summary>
    /// <param name="settings">The setup to interpret, or null for the built-in defaults.</param>
    public DepositFilter(DepositSettings? settings = null)
    {
        // A null setup falls back to the defaults, and any null list inside it is read as empty,
        // so the filter never holds a null set.
        var resolved = settings ?? DepositSettings.Default;
        // Categories and item ids are matched ordinally, so they must agree exactly, including
        // case.
        _categories = new HashSet<string>(resolved.IncludedCategories ?? Array.Empty<string>(), StringComparer.Ordinal);
        _forced = new HashSet<string>(resolved.ForcedItems ?? Array.Empty<string>(), StringComparer.Ordinal);
        _excluded = new HashSet<string>(resolved.ExcludedItems ?? Array.Empty<string>(), StringComparer.Ordinal);
    }

    /// <summary>Selects the inventory stacks the deposit should draft from.</summary>
    /// <param name="inventory">Every stack in the inventory with its resolved category.</param>
    /// <param name="inventoryWidth">The inventory width within a slot row.</param>
    /// <returns>The qualifying stacks in inventory order.</returns>
    public IReadOnlyList<ItemStack> Select(IEnumerable<CategorizedStack> inventory, int inventoryWidth)
    {
        var selected = new List<ItemStack>();
        // A null inventory yields an empty selection; null entries and entries without a stack are
        // skipped.
        foreach (var entry in inventory ?? Array.Empty<CategorizedStack>())
        {
            var stack = entry?.Stack;
            if (stack is not null && IsMovable(stack, entry!.Category, inventoryWidth))
            {
                selected.Add(stack);
            }
        }

        return selected;
    }

    private bool IsMovable(ItemStack stack, string? category, int inventoryWidth)
    {
        // Protection is checked first, so a protected stack stays put even when its item is
        // forced. Stacks with no item id or no units never qualify.
        if (InventoryProtection.IsProtected(stack, inventoryWidth, true) || string.IsNullOrEmpty(stack.ItemId) || stack.Amount <= 0)
        {
            return false;
        }

        // Exclusion outranks both the forced list and the category match.
        if (_excluded.Contains(stack.ItemId))
        {
            return false;
        }

        // A forced item qualifies even when its category is null; otherwise the category must be
        // known and included.
        return _forced.Contains(stack.ItemId) || (category is not null && _categories.Contains(category));
    }
}

/// <summary>How much was stored from one inventory slot.</summary>
/// <param name="Slot">The inventory slot the units came from.</param>
/// <param name="Units">The units stored from this slot.</param>
public readonly record struct SlotUnits(int Slot, long Units);

/// <summary>
/// Guards the drafted stacks of a deposit request while the server stores them.
/// Only one request can be in flight at a time.
/// </summary>
public sealed class DepositHold
{
    private List<ItemStack> _held = new List<ItemStack>();
    private long _lastId;

    /// <summary>Whether a deposit request is in flight.</summary>
    public bool IsPending => PendingId != 0;

    /// <summary>The id of the in-flight request, 0 when none.</summary>
    public long PendingId { get; private set; }

    /// <summary>The guarded stacks, ordered by slot.</summary>
    public IReadOnlyList<ItemStack> Held => _held;

    /// <summary>Guards the drafted stacks for a new request.</summary>
    /// <param name="stacks">The drafted inventory stacks.</param>
    /// <returns>The request id to match the outcome against.</returns>
    /// <exception cref="InvalidOperationException">When another request is still in flight.</exception>
    public long Hold(IEnumerable<ItemStack> stacks)
    {
        // The caller must settle or release the current request before holding another.
        if (IsPending)
        {
            throw new InvalidOperationException("A deposit is already pending.");
        }

        // Zero-amount stacks are dropped so they never show up as remaining.
        _held = DepositRules.SourcesBySlot(stacks)
            .Where(stack => stack.Amount > 0)
            .OrderBy(stack => stack.Slot)
            .ToList();
        // Ids start at 1, which keeps 0 free to mean that nothing is pending.
        return PendingId = ++_lastId;
    }

    /// <summary>Settles a request with the server outcome.</summary>
    /// <param name="requestId">The id returned when the request was guarded.</param>
    /// <param name="stored">How much the server stored from each source slot.</param>
    /// <returns>The remaining amount per guarded slot, or null when no request with this id is pending.</returns>
    public IReadOnlyList<SlotUnits>? Settle(long requestId, IEnumerable<SlotUnits> stored)
    {
        // A stale or unknown id leaves the hold untouched, so a late reply cannot settle a newer
        // request.
        if (!IsPending || requestId != PendingId)
        {
            return null;
        }

        var gone = new Dictionary<int, long>();
        foreach (var entry in stored ?? Array.Empty<SlotUnits>())
        {
            // Repeated entries for one slot add up, and negative units count as zero.
            gone[entry.Slot] = (gone.TryGetValue(entry.Slot, out var current) ? current : 0) + Math.Max(0, entry.Units);
        }

        var remaining = new List<SlotUnits>();
        foreach (var stack in _held)
        {
            // A slot's stored units are capped at what was held there: holding 10 with 4 and 8
            // reported counts as 10 moved, not 12. Slots that were not held are ignored.
            var moved = gone.TryGetValue(stack.Slot.Value, out var units) ? Math.Min(units, (long)stack.Amount) : 0;
            // Fully stored slots are left out, so an empty list means everything was stored.
            if (stack.Amount - moved > 0)
            {
                remaining.Add(new SlotUnits(stack.Slot.Value, stack.Amount - moved));
            }
        }

        Clear();
        return remaining;
    }

    /// <summary>Releases a request orphaned by a disconnect.</summary>
    /// <returns>The guarded stacks, ordered by slot.</returns>
    public IReadOnlyList<ItemStack> Disconnected()
    {
        // Clear swaps in a new list, so the old one is captured first and handed back intact.
        var held = _held;
        Clear();
        return held;
    }

    private void Clear()
    {
        PendingId = 0;
        _held = new List<ItemStack>();
    }
}

/// <summary>What a deposit stored, per inventory slot, and how many chests took part.</summary>
/// <param name="Stored">How much was stored from each inventory slot.</param>
/// <param name="Chests">The chests that stored something.</param>
public sealed record DepositReceipt(IReadOnlyList<SlotUnits> Stored, int Chests)
{
    /// <summary>Everything that was stored.</summary>
    public long Total => Stored.Sum(units => units.Units);

    /// <summary>Builds the receipt from the planned deposits and what arrived.</summary>
    /// <param name="deposits">The planned deposits.</param>
    /// <param name="written">How much reached the chest behind each deposit, same order.</param>
    public static DepositReceipt Of(IReadOnlyList<StackDeposit> deposits, IReadOnlyList<long> written)
    {
        // Deposits and written amounts pair up by index, so their counts must match.
        if (deposits is null || written is null || deposits.Count != written.Count)
        {
            throw new ArgumentException("One written amount per deposit is expected.");
        }

        // Sorted by slot so the receipt lists slots in order; several deposits from one slot add
        // up.
        var stored = new SortedDictionary<int, long>();
        var chests = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < deposits.Count; index++)
        {
            // The written amount is clamped to between zero and what was planned: 15 written for
            // 10 planned counts as 10, and -3 counts as 0 and is skipped.
            var units = Math.Min(Math.Max(0, written[index]), deposits[index].Amount);
            if (units <= 0)
            {
                continue;
            }

            stored[deposits[index].SourceSlot] = (stored.TryGetValue(deposits[index].SourceSlot, out var current) ? current : 0) + units;
            // Only chests that actually received units are counted, each once.
            chests.Add(deposits[index].ContainerId);
        }

        return new DepositReceipt(
            stored.Select(entry => new SlotUnits(entry.Key, entry.Value)).ToList(),
            chests.Count);
    }
}
