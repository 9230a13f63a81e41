/*
 * These tests pin down the rules behind the armor stand's jobs, using plain value snapshots and no
 * shared state. ArmorFillPlanner picks a set from carried pieces and from chests in the network.
 * ArmorSwapPlanner and PlanValidator decide whether a stand swap fits the free inventory slots.
 * StandPanelRules turns panel gestures into moves, and StandPanelLayout places each stand slot in
 * a grid cell. Each test builds its inputs inline and asserts on the plan or decision that comes
 * back.
 */
using ChestNetwork.Core.Armor;

namespace ChestNetwork.Core.Tests;

/// <summary>The rules the armor stand's jobs rest on: which pieces dress a stand, whether a swap
/// fits the inventory, what a panel gesture does.</summary>
public class ArmorRulesTests
{
    /// <summary>
    /// Each piece has amount 1 and display name "$" plus the prefab. A null chest marks a piece the
    /// player carries or wears, as both the fill pieces and the worn dictionary use it.
    /// </summary>
    private static ArmorPiece Piece(string? chest, int slot, string prefab, ArmorSlot type, bool equipped = false) =>
        new(chest, slot, prefab, "$" + prefab, 1, type, IsEquipped: equipped);

    /// <summary>
    /// Only these four body slots are planned, so hand slots are never filled or swapped here.
    /// </summary>
    private static readonly ArmorSlot[] Body = [ArmorSlot.Helmet, ArmorSlot.Chest, ArmorSlot.Legs, ArmorSlot.Cape];

    [Theory]
    [InlineData(true, "HelmetBronze ArmorBronzeChest ArmorBronzeLegs")]
    [InlineData(false, "HelmetBronze ArmorBronzeChest ArmorBronzeLegs CapeDeerHide")]
    public void FillPicksTheSetCoveringMostSlots_NeverWornPieces_NorChestsOutOfTheNetwork(bool protectHotbar, string picked)
    {
        // The player carries a leather helmet and legs, wears a leather chest, and holds a
        // deer-hide cape in slot 3. Chest A holds a full bronze trio. Chest Z holds an iron helmet
        // but is left out of the network list.
        ArmorPiece[] pieces =
        [
            Piece(null, 16, "HelmetLeather", ArmorSlot.Helmet), Piece(null, 18, "ArmorLeatherLegs", ArmorSlot.Legs),
            Piece(null, 17, "ArmorLeatherChest", ArmorSlot.Chest, equipped: true), Piece(null, 3, "CapeDeerHide", ArmorSlot.Cape),
            Piece("A", 0, "HelmetBronze", ArmorSlot.Helmet), Piece("A", 1, "ArmorBronzeChest", ArmorSlot.Chest),
            Piece("A", 2, "ArmorBronzeLegs", ArmorSlot.Legs), Piece("Z", 0, "HelmetIron", ArmorSlot.Helmet),
        ];
        // The trailing 8 is the hotbar width, the same value the deposit tests protect slots
        // below. With ProtectHotbar on, the cape in slot 3 is skipped and the plan stops at three
        // bronze pieces; with it off, the cape is added.
        var plan = new ArmorFillPlanner(null, ArmorFillSettings.Default with { ProtectHotbar = protectHotbar })
            .Plan(pieces, ["A"], Body, 8);

        // Bronze anchors the plan because it covers three slots from A, while leather has only two
        // pieces to offer once the worn chest is excluded.
        Assert.Equal("bronze", plan.AnchorSet);
        Assert.Equal(picked, string.Join(" ", plan.Choices.Select(choice => choice.Value.PrefabName)));
        // Z is never touched because only containers named in the network list are read.
        Assert.Equal(["A"], plan.ContainersTouched);
        // A lone worn piece with no network gives an empty plan, because worn pieces are never
        // chosen.
        Assert.True(new ArmorFillPlanner().Plan([pieces[2]], [], Body, 8).IsEmpty);
    }

    [Theory]
    [InlineData(1, 1, false)]
    [InlineData(1, 2, true)]
    public void SwapNeedsFreeSlotsForTheNetPiecesAndTheStandsWeapons(int weapons, int free, bool fits)
    {
        var stand = new Dictionary<ArmorSlot, ArmorPiece>
        {
            [ArmorSlot.Helmet] = Piece("stand", 0, "HelmetBronze", ArmorSlot.Helmet),
            [ArmorSlot.Chest] = Piece("stand", 1, "ArmorBronzeChest", ArmorSlot.Chest),
            [ArmorSlot.Legs] = Piece("stand", 2, "ArmorBronzeLegs", ArmorSlot.Legs),
        };
        var worn = new Dictionary<ArmorSlot, ArmorPiece>
        {
            [ArmorSlot.Helmet] = Piece(null, 0, "HelmetLeather", ArmorSlot.Helmet),
            [ArmorSlot.Chest] = Piece(null, 1, "ArmorLeatherChest", ArmorSlot.Chest),
        };
        // The stand gives three pieces and takes back two, a net of one piece, and the stand's one
        // weapon makes two slots needed. So 1 free slot fails and 2 fit.
        var plan = new ArmorSwapPlanner().Plan(stand, worn, weapons, free, Body);
        var validator = new PlanValidator();

        Assert.Equal(fits, plan.IsFeasible);
        // The validator re-checks the plan against the same state and must agree with the planner.
        Assert.Equal(fits, validator.ValidateArmorSwap(plan, stand, worn, weapons, free, "stand").IsValid);
        // The stand changed since the plan: its slot is no longer what the plan takes.
        var emptied = stand.Where(pair => pair.Key != ArmorSlot.Chest).ToDictionary(pair => pair.Key, pair => pair.Value);
        // Nine free slots rule out a room failure, so the only issue left is the vanished chest
        // slot, reported with the ArmorSlot value as its slot.
        Assert.Contains(validator.ValidateArmorSwap(plan, emptied, worn, weapons, 9, "stand").Issues,
            issue => issue.Kind == ValidationIssueKind.SlotUnavailable && issue.Slot == (int)ArmorSlot.Chest);
        // [false, true] gives Swap and [false, false] gives Fill.
        Assert.Equal(ArmorStandMode.Swap, ArmorStandModes.Of([false, true]));
        Assert.Equal(ArmorStandMode.Fill, ArmorStandModes.Of([false, false]));
    }

    [Fact]
    public void PanelGesturesAttachSwapOrDetach_AndRefuseWithoutRoom()
    {
        // A drop is refused when the first flag is true, or when the target's second field is
        // false. On an open target it attaches, on an occupied one it swaps, and an occupied
        // target with the room flag false gives InventoryFull.
        Assert.Equal(PanelMove.None, StandPanelRules.DropOnStand(false, new(0, false, false), true, 5).Move);
        Assert.Equal(PanelMove.None, StandPanelRules.DropOnStand(true, new(0, true, false), true, 5).Move);
        Assert.Equal(new PanelDecision(PanelMove.Attach, 3), StandPanelRules.DropOnStand(false, new(3, true, false), true, 0));
        Assert.Equal(new PanelDecision(PanelMove.Swap, 3), StandPanelRules.DropOnStand(false, new(3, true, true), true, 0));
        Assert.Equal(PanelMove.InventoryFull, StandPanelRules.DropOnStand(false, new(3, true, true), false, 0).Move);

        // MoveToStand takes the open slot 2 over the occupied slot 5 listed before it. With only
        // the occupied slot 5, a last argument of 1 still allows the swap when the room flag is
        // false.
        Assert.Equal(new PanelDecision(PanelMove.Attach, 2),
            StandPanelRules.MoveToStand([new(1, false, false), new(5, true, true), new(2, true, false)], true, 0));
        Assert.Equal(new PanelDecision(PanelMove.Swap, 5), StandPanelRules.MoveToStand([new(5, true, true)], false, 1));

        // DropOnInventory gives DetachHere for an empty target and Swap when there is room. It
        // gives InventoryFull with neither room nor a count, and DetachAnywhere when the last
        // argument is 1.
        Assert.Equal(PanelMove.DetachHere, StandPanelRules.DropOnInventory(false, false, 0).Move);
        Assert.Equal(PanelMove.Swap, StandPanelRules.DropOnInventory(true, true, 0).Move);
        Assert.Equal(PanelMove.InventoryFull, StandPanelRules.DropOnInventory(true, false, 0).Move);
        Assert.Equal(PanelMove.DetachAnywhere, StandPanelRules.DropOnInventory(true, false, 1).Move);

        // With a limit of 2, TakeAll keeps list order, takes 6 and 1, and reports excess because 4
        // is left.
        var (taken, excess) = StandPanelRules.TakeAll([6, 1, 4], 2);
        Assert.Equal([6, 1], taken);
        Assert.True(excess);
    }

    [Fact]
    public void PanelLayoutPutsEachPlaceInItsCell_AndOthersBelow()
    {
        // Seven slots have places. The eighth has no place and its flag set, so it falls below the
        // grid at (0,3) and makes the height 4.
        var layout = StandPanelLayout.For(
            [StandPlace.Helmet, StandPlace.Chest, StandPlace.Legs, StandPlace.Shoulder, StandPlace.Utility, StandPlace.HandRight, StandPlace.HandLeft, null],
            [false, false, false, false, false, false, false, true]);

        Assert.Equal([1, 1, 1, 3, 3, 0, 2, 0], layout.Cells.Select(cell => cell!.Value.X));
        Assert.Equal([0, 1, 2, 0, 1, 1, 1, 3], layout.Cells.Select(cell => cell!.Value.Y));
        // SlotAt returns the slot index in a cell, or -1 for an empty cell such as (0,0).
        Assert.Equal(3, layout.SlotAt(3, 0));
        Assert.Equal(-1, layout.SlotAt(0, 0));
        Assert.Equal([0, 1, 2, 3, 4, 5, 6, 7], layout.Priority);
        Assert.Equal(4, layout.Height);
    }
}
