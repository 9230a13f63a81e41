using System;
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core.Internal;

namespace ChestNetwork.Core.Panel;

public static class PanelTake
{
    // The withdrawal for one click, found by the same planner that feeds a modded station so the
    // inventory draws from chests in the consumption order the network already uses. Quality follows
    // what was shown; null when none is on hand.
    public static PanelTakePlan? Plan(ItemKey item, int wanted, IEnumerable<ContainerSnapshot> sources,
        ModConfig? config = null)
    {
        // Exact matching applies whatever the config says, so a take never draws a different
        // quality from the one shown.
        var rules = ModConfig.Validate(config) with { QualityMatching = QualityMatching.Exact };
        // Sources are listed once so the count and the plan see the same chests.
        var snapshots = sources?.ToList() ?? new List<ContainerSnapshot>();
        var stored = new ResourceCounter(rules).Count(chests: snapshots).GetTotal(item.ItemId, item.Quality);
        // The take is capped at what is stored; wanting 20 with 7 stored takes 7. Zero, negative
        // or nothing stored returns null.
        var needed = (int)Math.Min(wanted, stored);
        if (needed <= 0) return null;
        var result = new ConsumptionPlanner(rules, openChestOnly: false).Plan(
            [new Requirement(item.ItemId, needed, item.Quality)], sources: snapshots);
        return PanelTakePlan.OfUnits(item, result.Plan.Withdrawals);
    }

    // Confirms a shown piece is still where it was seen, so the take states the one it removes rather
    // than some other sitting there.
    public static ChestSlot? PieceAt(IEnumerable<ContainerSnapshot> chests, ItemKey item, ChestSlot slot) =>
        Deduplication.ById(chests, chest => chest.Id).Any(chest => chest.Id == slot.Chest &&
            chest.Items.Any(stack => stack.Amount > 0 && stack.Slot == slot.Slot && stack.Quality == item.Quality &&
                string.Equals(stack.ItemId, item.ItemId, StringComparison.Ordinal)))
            ? slot : null;
}

// One click's removal, stated before the game performs it. The units a withdrawal moves are the ones
// the quantity counted; a piece of gear moves as itself, counted as one unit.
public sealed class PanelTakePlan : IWithdrawingPlan, INetworkPlan
{
    private PanelTakePlan(ItemKey item, IReadOnlyList<Withdrawal> withdrawals, ChestSlot? piece)
    {
        Item = item;
        Withdrawals = withdrawals;
        Piece = piece;
        // A piece touches only its own chest.
        ContainersTouched = piece is null
            ? ContainerIds.Touched(withdrawals.Select(w => w.ContainerId))
            : new[] { piece.Chest };
    }

    public ItemKey Item { get; }
    public ChestSlot? Piece { get; }
    public IReadOnlyList<Withdrawal> Withdrawals { get; }
    public IReadOnlyList<Withdrawal> FirstUse => Withdrawals;

    public IReadOnlyList<string> ContainersTouched { get; }

    /// <summary>
    /// Empty only when there is neither a withdrawal nor a piece.
    /// </summary>
    public bool IsEmpty => Withdrawals.Count == 0 && Piece is null;

    /// <summary>
    /// A piece counts as one unit whatever its withdrawals list holds.
    /// </summary>
    public long Units => Piece is null ? Withdrawals.Sum(w => w.Amount) : 1;

    /// <summary>
    /// A piece plan carries no withdrawals, and a null slot throws.
    /// </summary>
    public static PanelTakePlan OfPiece(ItemKey item, ChestSlot piece) =>
        new(item, Array.Empty<Withdrawal>(), piece ?? throw new ArgumentNullException(nameof(piece)));

    // The unit withdrawals a quantity removes, made by the one constructor that owns a plan's shape.
    internal static PanelTakePlan OfUnits(ItemKey item, IReadOnlyList<Withdrawal> withdrawals) => new(item, withdrawals, null);
}

/// <summary>
/// A chest id and a slot index within that chest.
/// </summary>
public sealed record ChestSlot(string Chest, int Slot);
