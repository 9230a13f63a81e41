using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core.Internal;

namespace ChestNetwork.Core.Deposit;

/// <summary>One placement: the player's stack / part of it, into a concrete grid slot.</summary>
/// <param name="NewStack">True when this slot didn't hold the item's stack key before, so a new stack is created rather than added to.</param>
public sealed record StackDeposit(
    int SourceSlot,
    string ContainerId,
    int TargetSlot,
    string ItemId,
    int Quality,
    string StackKey,
    long Amount,
    bool NewStack);

/// <summary>What didn't fit: items with no spare capacity anywhere, or found nowhere to live at all.</summary>
public sealed record DepositRemainder(string ItemId, long Amount);

public sealed class DepositPlan : INetworkPlan
{
    internal DepositPlan(
        IReadOnlyList<StackDeposit> deposits,
        IReadOnlyList<DepositRemainder> noRoom,
        IReadOnlyList<DepositRemainder> noTarget)
    {
        Deposits = deposits;
        NoRoom = noRoom;
        NoTarget = noTarget;
        // Example: deposits of 40, 60 and 5 units give a total of 105; a stack split over several
        // slots is counted once per placement.
        long total = 0;
        foreach (StackDeposit deposit in deposits)
            total += deposit.Amount;
        TotalDeposited = total;
        ContainersTouched = ContainerIds.Touched(deposits.Select(deposit => deposit.ContainerId));
    }

    public IReadOnlyList<StackDeposit> Deposits { get; }
    public IReadOnlyList<DepositRemainder> NoRoom { get; }
    public IReadOnlyList<DepositRemainder> NoTarget { get; }
    public long TotalDeposited { get; }
    public IReadOnlyList<string> ContainersTouched { get; }
    public bool IsEmpty => Deposits.Count == 0;
}

/// <summary>
/// Plans the reverse of a retrieval: each inventory stack into a grid of the same item already in the
/// network, topping partial stacks up first (cheapest, and no free slot needed) and only opening a fresh
/// slot — capped at the item's max stack — when nothing partial is left. Grid discovery, accumulation
/// and greedy allocation are shared via <see cref="DepositRules"/> / <see cref="Deduplication"/> / <see cref="Accumulation"/> / <see cref="GreedyAllocation"/>.
/// </summary>
public sealed class DepositPlanner
{
    public DepositPlan Plan(IEnumerable<ItemStack> items, IEnumerable<ContainerSnapshot> containers)
    {
        // Grid order (first seen) is the tie-breaker when several containers hold the same item.
        List<Grid> grids = Deduplication.ById(containers, c => c.Id)
            .Select((container, index) => Grid.TryCreate(container, index))
            .Where(grid => grid is not null)
            .Select(grid => grid!)
            .ToList();

        // Empty ids and non-positive amounts are dropped before sorting, so they appear in neither
        // remainder list.
        List<ItemStack> sources = DepositRules.SourcesBySlot(items)
            .Where(s => !string.IsNullOrEmpty(s.ItemId) && s.Amount > 0)
            .OrderBy(s => s.ItemId, System.StringComparer.Ordinal)
            .ThenBy(s => s.StackKey, System.StringComparer.Ordinal) // deterministic when several slots hold the same item
            .ThenBy(s => s.Quality)
            .ThenBy(s => s.Slot)
            .ToList();

        List<StackDeposit> deposits = new();
        // Sorted dictionaries keep the remainder lists in ordinal id order, making the plan
        // reproducible for the same input.
        SortedDictionary<string, long> remainingNoRoom = new(System.StringComparer.Ordinal);
        SortedDictionary<string, long> remainingNoTarget = new(System.StringComparer.Ordinal);

        foreach (ItemStack stack in sources)
        {
            // Each stack sees the grids as updated by earlier stacks, so sort order decides who
            // gets contested room.
            List<Grid> targets = grids.Where(grid => DepositRules.IsTarget(grid.Container, stack.ItemId)).ToList();

            if (targets.Count == 0)
            {
                Accumulation.Accumulate(remainingNoTarget, stack.ItemId, stack.Amount);
                continue;
            }

            // A stack with no positive max stack is never placed; its whole amount is reported as
            // having no room.
            long placed = stack.MaxStack > 0 ? Place(stack, targets, deposits) : 0;
            if (placed < stack.Amount)
                Accumulation.Accumulate(remainingNoRoom, stack.ItemId, stack.Amount - placed);
        }

        return new DepositPlan(
            deposits,
            remainingNoRoom.Select(entry => new DepositRemainder(entry.Key, entry.Value)).ToList(),
            remainingNoTarget.Select(entry => new DepositRemainder(entry.Key, entry.Value)).ToList());
    }

    /// <summary>
    /// A slot offered to the allocator, with the units it can still take for the current stack.
    /// </summary>
    private readonly struct Candidate
    {
        public Candidate(Grid grid, int slot, long capacity, bool newStack)
        {
            Grid = grid;
            Slot = slot;
            Capacity = capacity;
            NewStack = newStack;
        }

        public Grid Grid { get; }
        public int Slot { get; }
        public long Capacity { get; }
        public bool NewStack { get; }
    }

    private static long Place(ItemStack stack, List<Grid> targets, List<StackDeposit> deposits)
    {
        int maxStack = stack.MaxStack;
        List<Candidate> candidates = new();

        foreach (Grid grid in targets)
        foreach (var cell in grid.Cells)
        {
            // Room is asked of every occupied cell; only cells that can still take this stack
            // yield positive room.
            long room = DepositRules.RoomOnTop(cell.Value.ItemId, cell.Value.StackKey, cell.Value.Amount, stack.ItemId, stack.StackKey, maxStack);
            if (room > 0)
                candidates.Add(new Candidate(grid, cell.Key, room, newStack: false));
        }

        // Example: top-up room of 10 and 15 against a stack of 60 leaves 35 to cover, so with max
        // stack 20 two fresh slots are opened.
        long capacity = candidates.Sum(c => c.Capacity);

        // Top-ups count as existing capacity, so fresh slots are only opened for what's left,
        // in the containers initially holding the most of the item first.
        foreach (Grid grid in targets.OrderByDescending(g => g.InitiallyHeld(stack.ItemId)).ThenBy(g => g.Index))
        foreach (int slot in grid.FreeSlots())
        {
            // Stops once offered capacity covers the amount; the last fresh slot may be only
            // partly filled.
            if (capacity >= stack.Amount)
                break;
            candidates.Add(new Candidate(grid, slot, maxStack, newStack: true));
            capacity += maxStack;
        }

        return GreedyAllocation.Allocate(
            stack.Amount,
            candidates.Count,
            i => candidates[i].Capacity,
            (i, units) =>
            {
                Candidate candidate = candidates[i];
                // The grid is updated as units are placed, so later stacks of the same item see
                // these cells as occupied.
                candidate.Grid.Put(candidate.Slot, stack, units);
                deposits.Add(new StackDeposit(
                    stack.Slot!.Value,
                    candidate.Grid.Id,
                    candidate.Slot,
                    stack.ItemId,
                    stack.Quality,
                    stack.StackKey,
                    units,
                    candidate.NewStack));
            });
    }

    private sealed class Cell
    {
        public Cell(string itemId, string stackKey, long amount)
        {
            ItemId = itemId;
            StackKey = stackKey;
            Amount = amount;
        }

        public string ItemId { get; }
        public string StackKey { get; }
        public long Amount { get; set; }
    }

    private sealed class Grid
    {
        private readonly Dictionary<string, long> _initiallyHeld;

        /// <summary>
        /// Cells are keyed by slot in ascending order, which fixes the order top-up candidates are
        /// offered.
        /// </summary>
        private Grid(ContainerSnapshot container, int index, SortedDictionary<int, Cell> cells, Dictionary<string, long> initiallyHeld)
        {
            Container = container;
            Index = index;
            Cells = cells;
            _initiallyHeld = initiallyHeld;
        }

        public ContainerSnapshot Container { get; }
        public string Id => Container.Id;
        public int Index { get; }
        public SortedDictionary<int, Cell> Cells { get; }

        /// <summary>
        /// Returns null for a container whose occupied slots lack a slot number, fall outside its
        /// slot count or repeat; such a container is left out of the plan entirely.
        /// </summary>
        public static Grid? TryCreate(ContainerSnapshot container, int index)
        {
            SortedDictionary<int, Cell> cells = new();
            Dictionary<string, long> held = new(System.StringComparer.Ordinal);

            foreach (ItemStack stack in container.Items)
            {
                // Empty or non-positive entries are treated as free slots.
                if (string.IsNullOrEmpty(stack.ItemId) || stack.Amount <= 0)
                    continue;
                if (!stack.Slot.HasValue || !DepositRules.IsValidSlot(stack.Slot.Value, container.SlotCount) || cells.ContainsKey(stack.Slot.Value))
                    return null;

                cells.Add(stack.Slot.Value, new Cell(stack.ItemId, stack.StackKey, stack.Amount));
                Accumulation.Accumulate(held, stack.ItemId, stack.Amount);
            }

            return new Grid(container, index, cells, held);
        }

        /// <summary>
        /// Uses the counts from the snapshot only; deposits made during planning don't change it.
        /// </summary>
        public long InitiallyHeld(string itemId) => _initiallyHeld[itemId];

        public IEnumerable<int> FreeSlots()
        {
            // Yielded lazily, so slots filled by Put before enumeration starts are not returned.
            for (int slot = 0; slot < Container.SlotCount; slot++)
                if (!Cells.ContainsKey(slot))
                    yield return slot;
        }

        public void Put(int slot, ItemStack stack, long units)
        {
            if (Cells.TryGetValue(slot, out Cell? cell))
                cell.Amount += units;
            else
                Cells.Add(slot, new Cell(stack.ItemId, stack.StackKey, units));
        }
    }
}
