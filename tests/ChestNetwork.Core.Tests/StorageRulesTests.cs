/*
 * Checks the deposit rules on their own: which categorized stacks the filter selects for moving,
 * and how the single pending hold of inventory stacks settles against the server's per-slot
 * answer.
 */
using ChestNetwork.Core.Deposit;
using static ChestNetwork.Core.Tests.Fixtures;

namespace ChestNetwork.Core.Tests;

/// <summary>The rules quick-stack and the panel's store rest on: what the filter lets go, and what
/// the held stacks come back as when the server answers.</summary>
public class StorageRulesTests
{
    [Theory]
    [InlineData("Material", "", "", true)]
    [InlineData("Consumable", "", "", false)]
    [InlineData("Consumable", "Wood", "", true)]
    [InlineData("Material", "Wood", "Wood", false)]
    public void TheFilterTakesIncludedCategoriesAndForcedItems_ExclusionWins(string? category, string forced, string excluded, bool moved)
    {
        // Wood of category Material moves under the defaults. A Consumable moves only when Wood is
        // forced, and excluding Wood stops it even as a Material.
        var settings = DepositSettings.Default with
        {
            ForcedItems = forced.Length > 0 ? [forced] : [],
            ExcludedItems = excluded.Length > 0 ? [excluded] : [],
        };
        var selected = new DepositFilter(settings).Select([new CategorizedStack(Stack("Wood", 5, slot: 9), category)], 8);
        Assert.Equal(moved, selected.Count == 1);
    }

    [Fact]
    public void TheAnswerGivesBackWhatWasNotStored_PerSlot_OnlyForThePendingRequest()
    {
        var hold = new DepositHold();
        var id = hold.Hold([Stack("Wood", 10, slot: 9), Stack("Stone", 4, slot: 10), Stack("Resin", 3, slot: 11)]);
        Assert.Throws<InvalidOperationException>(() => hold.Hold([Stack("Coal", 1, slot: 12)]));

        Assert.Null(hold.Settle(id + 1, []));
        // The hold has 10 Wood, 4 Stone and 3 Resin. The answer stored 2 from slot 9 and 5 from
        // slot 11, so 8 Wood come back and Stone, absent from the answer, comes back whole. Resin
        // is fully covered, and slot 13, never held, is ignored.
        var back = hold.Settle(id, [new SlotUnits(9, 2), new SlotUnits(11, 5), new SlotUnits(13, 7)]);
        Assert.Equal([new SlotUnits(9, 8), new SlotUnits(10, 4)], back);
        Assert.False(hold.IsPending);
        Assert.Null(hold.Settle(id, []));
    }
}
