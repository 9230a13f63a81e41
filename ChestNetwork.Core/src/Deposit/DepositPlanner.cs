using System;
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core.Internal;

namespace ChestNetwork.Core.Deposit;

/// <summary>
/// Plans the whole deposit before anything moves. Each inventory stack goes
/// only to chests that already hold its item. Every planned unit gets a chest
/// and a cell, and cells are tracked per chest as the plan fills them.
/// </summary>
public sealed class DepositPlanner
{
    /// <summary>
    /// Stacks are placed in sorted order, and each placement updates the chest grids. A later stack
    /// therefore sees the cells an earlier one filled or created.
    /// </summary>
    public DepositPlan Plan(IEnumerable<ItemStack> items,
        IEnumerable<ContainerSnapshot> containers)
    {
        // Duplicate chest ids keep one snapshot each. A chest that cannot be read as a grid is
        // dropped, but indexes are assigned before the drop, so Index can skip numbers.
        var grids = Deduplication.ById(containers, c => c.Id)
            .Select((container, index) => Grid.TryCreate(container, index))
            .Where(grid => grid is not null)
            .Select(grid => grid!)
            .ToList();
        // Sorting by item, key, quality and slot makes the plan come out the same whatever order
        // the inventory arrives in.
        var inventory = DepositRules.SourcesBySlot(items)
            .Where(s => !string.IsNullOrEmpty(s.ItemId) && s.Amount > 0)
            .OrderBy(s => s.ItemId, StringComparer.Ordinal)
            .ThenBy(s => s.StackKey, StringComparer.Ordinal)
            .ThenBy(s => s.Quality)
            .ThenBy(s => s.Slot)
            .ToList();

        var deposits = new List<StackDeposit>();
        var unplaced = new SortedDictionary<string, long>(StringComparer.Ordinal);
        var rejected = new SortedDictionary<string, long>(StringComparer.Ordinal);
        foreach (var stack in inventory)
        {
            // Targets come from the starting snapshot. A chest that gets this item only through
            // the plan does not become a target.
            var targets = grids.Where(grid => DepositRules.IsTarget(grid.Container, stack.ItemId)).ToList();
            if (targets.Count == 0)
            {
                // No chest holds this item, so none of it is deposited. It is
                // reported apart from what did not fit into a target chest.
                Accumulation.Accumulate(rejected, stack.ItemId, stack.Amount);
                continue;
            }
            // With a max stack of zero or less, nothing is placed and the whole stack counts as
            // unplaced.
            var placed = stack.MaxStack > 0 ? Place(stack, targets, deposits) : 0L;
            if (placed < stack.Amount)
                Accumulation.Accumulate(unplaced, stack.ItemId, stack.Amount - placed);
        }
        // The sorted dictionaries give one remainder per item, in ordinal item order.
        return new DepositPlan(deposits,
            unplaced.Select(entry => new DepositRemainder(entry.Key, entry.Value)).ToList(),
            rejected.Select(entry => new DepositRemainder(entry.Key, entry.Value)).ToList());
    }

    private static long Place(ItemStack stack, List<Grid> targets, List<StackDeposit> deposits)
    {
        var maxStack = stack.MaxStack;
        // Matching stacks already in the target chests are topped up first.
        // Free cells are added only while the room counted so far is less
        // than the stack to deposit.
        var candidates = new List<Candidate>();
        foreach (var grid in targets)
            foreach (var (slot, cell) in grid.Cells)
            {
                var room = DepositRules.RoomOnTop(cell.ItemId, cell.StackKey, cell.Amount,
                    stack.ItemId, stack.StackKey, maxStack);
                if (room > 0)
                    candidates.Add(new Candidate(grid, slot, room, false));
            }

        var tops = candidates.Sum(c => c.Capacity);

        // New stacks go first to the chests that held most of the item at the
        // start, then in snapshot order.
        foreach (var grid in targets.OrderByDescending(g => g.InitiallyHeld(stack.ItemId))
                     .ThenBy(g => g.Index))
        {
            foreach (var slot in grid.FreeSlots())
            {
                // Example: 250 units, a max stack of 100 and 30 units of top-up room. Free cells
                // are added until the room reaches 330, which takes three new stacks.
                if (tops >= stack.Amount)
                    break;
                candidates.Add(new Candidate(grid, slot, maxStack, true));
                tops += maxStack;
            }
        }

        // Top-ups sit ahead of new cells in the candidate list. Each share is written into its
        // grid at once, so the next stack of the same item can top up a stack created here.
        return GreedyAllocation.Allocate(stack.Amount, candidates.Count,
            i => candidates[i].Capacity, (i, units) =>
            {
                var c = candidates[i];
                c.Grid.Put(c.Slot, stack, units);
                deposits.Add(new StackDeposit(stack.Slot!.Value, c.Grid.Id, c.Slot,
                    stack.ItemId, stack.Quality, stack.StackKey, units, c.NewStack));
            });
    }

    /// A cell somewhere in the pass: either free, or a top-up to a stack that
    /// is already there.
    private readonly record struct Candidate(Grid Grid, int Slot, long Capacity, bool NewStack);

    /// One cell of a chest grid.
    private sealed class Cell(string itemId, string stackKey, long amount)
    {
        public string ItemId { get; } = itemId;
        public string StackKey { get; } = stackKey;
        public long Amount { get; set; } = amount;
    }

    private sealed class Grid
    {
        private readonly Dictionary<string, long> _initiallyHeld;

        private Grid(ContainerSnapshot container, int index, SortedDictionary<int, Cell> cells,
            Dictionary<string, long> initiallyHeld)
        {
            Container = container;
            Index = index;
            Cells = cells;
            _initiallyHeld = initiallyHeld;
        }

        public ContainerSnapshot Container { get; }
        public string Id => Container.Id;

        /// Position of this chest in the deduplicated snapshot order.
        public int Index { get; }
        public SortedDictionary<int, Cell> Cells { get; }

        public static Grid? TryCreate(ContainerSnapshot container, int index)
        {
            // A chest whose contents cannot be read as a grid gets no deposit
            // at all rather than one computed from half of it.
            var cells = new SortedDictionary<int, Cell>();
            var initiallyHeld = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var stack in container.Items)
            {
                if (string.IsNullOrEmpty(stack.ItemId) || stack.Amount <= 0)
                    continue;
                // A stack with no slot, a slot outside the chest or a slot used twice makes the
                // whole chest unusable.
                if (stack.Slot is not { } slot || !DepositRules.IsValidSlot(slot, container.SlotCount)
                    || cells.ContainsKey(slot))
                {
                    return null;
                }
                cells.Add(slot, new Cell(stack.ItemId, stack.StackKey, stack.Amount));
                Accumulation.Accumulate(initiallyHeld, stack.ItemId, stack.Amount);
            }
            return new Grid(container, index, cells, initiallyHeld);
        }

        /// <summary>
        /// This is only called for target grids. A target held the item when its grid was built, so
        /// the key is present.
        /// </summary>
        public long InitiallyHeld(string itemId) => _initiallyHeld[itemId];

        public IEnumerable<int> FreeSlots()
        {
            // Free slots come in ascending order and skip cells the plan has already filled.
            for (var slot = 0; slot < Container.SlotCount; slot++)
                if (!Cells.ContainsKey(slot))
                    yield return slot;
        }

        public void Put(int slot, ItemStack stack, long units)
        {
            // A new cell takes the deposited stack's key, so a later stack with the same key can
            // top it up.
            if (Cells.TryGetValue(slot, out var cell))
                cell.Amount += units;
            else
                Cells.Add(slot, new Cell(stack.ItemId, stack.StackKey, units));
        }
    }
}
