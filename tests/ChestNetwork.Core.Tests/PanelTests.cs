/*
 * These tests cover the network panel. NetworkPanelContent groups what chests hold above a reserve
 * into category sections, and NetworkPanelLayout sizes them. PanelTake plans a take capped at the
 * stock, and PlanValidator re-checks it against the chests as they are now. ChestReserve decides
 * which units count as usable.
 */
using ChestNetwork.Core.Credit;
using ChestNetwork.Core.Panel;
using static ChestNetwork.Core.Tests.Fixtures;

namespace ChestNetwork.Core.Tests;

public class PanelTests
{
    private static readonly ContainerSnapshot Shelf = Chest("A", 1, 8,
        Stack("Wood", 12, slot: 0), Stack("Bread", 3, slot: 1, maxStack: 10),
        Stack("Sword", 1, slot: 2, maxStack: 1), Stack("Rock", 4, slot: 3));

    /// <summary>
    /// Item facts give a category and a flag. Rock has none, so it lands in the Misc section.
    /// </summary>
    private static ItemFacts? Facts(string item) => item switch
    {
        "Wood" => new ItemFacts("Material", false),
        "Bread" => new ItemFacts("Consumable", true),
        "Sword" => new ItemFacts("OneHandedWeapon", false),
        _ => null,
    };

    [Fact]
    public void ShowsWhatChestsHoldAboveTheReserveInSections()
    {
        var sword = new PieceFingerprint("Sword", 1, 100, 7, "Ann", 0, 0);
        // With a reserve of 2, wood shows 12 → 10, bread 3 → 1 and rock 4 → 2. The single sword is
        // listed as a piece from slot A:2 with the fingerprint the lookup returns.
        var sections = NetworkPanelContent.Build([Shelf, Shelf], 2, Facts, ProgressionTable.Default,
            (chest, slot) => sword);

        Assert.Equal([PanelCategory.Materials, PanelCategory.Food, PanelCategory.Weapons, PanelCategory.Misc],
            sections.Select(section => section.Category));
        Assert.Equal([("Wood", 10L), ("Bread", 1L), ("Sword", 1L), ("Rock", 2L)],
            sections.SelectMany(section => section.Items).Select(item => (item.Item.ItemId, item.Units)));
        Assert.Equal(new PanelPiece(new ChestSlot("A", 2), sword), sections[2].Items[0].Piece);

        // At width 5, the four sections give four headers and a height of 4.
        var layout = NetworkPanelLayout.Of(sections, 5);
        Assert.Equal(4, layout.Headers.Count);
        Assert.Equal(4, layout.Height);
    }

    [Fact]
    public void TakeIsCappedAtTheStockAndCheckedAgainstTheChestsNow()
    {
        var chests = new[] { Chest("A", 1, 4, Stack("Wood", 7)), Chest("B", 2, 4, Stack("Wood", 5)) };
        var validator = new PlanValidator();

        // Asking for 20 is capped at the 7 + 5 = 12 held; an item no chest holds gives null.
        var take = PanelTake.Plan(new ItemKey("Wood", 1), 20, chests)!;
        Assert.Equal(12, take.Units);
        Assert.True(validator.ValidateTake(take, chests).IsValid);
        // A now holding 3 instead of 7 makes the planned take invalid.
        Assert.False(validator.ValidateTake(take, [chests[0] with { Items = [Stack("Wood", 3)] }, chests[1]]).IsValid);
        Assert.Null(PanelTake.Plan(new ItemKey("Stone", 1), 5, chests));

        var piece = PanelTakePlan.OfPiece(new ItemKey("Sword", 1), new ChestSlot("A", 2));
        Assert.True(validator.ValidateTake(piece, [Shelf]).IsValid);
        var moved = Assert.Single(validator.ValidateTake(piece, [Shelf with { Items = [] }]).Issues);
        // An emptied chest reports the piece's slot 2 as InsufficientQuantity.
        Assert.Equal((ValidationIssueKind.InsufficientQuantity, 2), (moved.Kind, moved.Slot));
    }

    [Fact]
    public void TheReserveComesOutOfTheLastStacks()
    {
        var items = new[] { Stack("Wood", 8), Stack("Wood", 6), Stack("Sword", 1, maxStack: 1) };
        // Wood totals 14 with a reserve of 10, taken from the last stack first. The 6-stack is
        // used up and drops out, the 8-stack keeps 4 usable, and the sword is unaffected.
        Assert.Equal([4, 1], ChestReserve.Usable(items, 10).Select(stack => stack.Amount));
    }
}
