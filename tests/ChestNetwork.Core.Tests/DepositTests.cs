/*
 * These tests run quick-stack deposit end to end. DepositFilter picks the inventory stacks that
 * may move. DepositPlanner sends them only to chests already holding the item, first topping up
 * existing stacks and then opening new ones. PlanValidator re-checks the plan, and DepositReceipt
 * sums what actually moved. InventoryProtection decides which stacks stay put.
 */
using ChestNetwork.Core.Deposit;
using static ChestNetwork.Core.Tests.Fixtures;

namespace ChestNetwork.Core.Tests;

public class DepositTests
{
    [Fact]
    public void QuickStackTopsUpThenOpensStacksInChestsThatHoldTheItem()
    {
        var inventory = new[]
        {
            new CategorizedStack(Stack("Wood", 5, slot: 0), "Material"),
            new CategorizedStack(Stack("Wood", 30, slot: 9), "Material"),
            new CategorizedStack(Stack("Stone", 5, slot: 10), "Material"),
            new CategorizedStack(Stack("Sword", 1, slot: 11, maxStack: 1), "OneHandedWeapon"),
        };
        var chests = new[] { Chest("A", 1, 2, Stack("Wood", 40, slot: 0)) };

        // Slot 0 is within the hotbar width of 8 and stays, and the sword in slot 11 is also left
        // out under the default settings.
        var movable = new DepositFilter(DepositSettings.Default).Select(inventory, 8);
        Assert.Equal([9, 10], movable.Select(stack => stack.Slot!.Value));

        // The 30 wood from slot 9 tops A's 40-of-50 stack up by 10, then opens a new stack in A's
        // slot 1 with 20; the last flag marks that new stack. No chest holds stone, so it goes to
        // NoTarget.
        var plan = new DepositPlanner().Plan(movable, chests);
        Assert.Equal(
        [
            new StackDeposit(9, "A", 0, "Wood", 1, "Wood", 10, false),
            new StackDeposit(9, "A", 1, "Wood", 1, "Wood", 20, true),
        ], plan.Deposits);
        Assert.Equal([new DepositRemainder("Stone", 5)], plan.NoTarget);
        Assert.Empty(plan.NoRoom);
        Assert.True(new PlanValidator().ValidateDeposit(plan, movable, chests).IsValid);

        // The receipt adds the amounts actually moved, 10 + 20 = 30, across one chest.
        var receipt = DepositReceipt.Of(plan.Deposits, [10, 20]);
        Assert.Equal((30L, 1), (receipt.Total, receipt.Chests));
    }

    [Theory]
    [InlineData(1, 40, 10, 20)]
    [InlineData(1, 50, 0, 30)]
    public void WhatAFullChestCannotTakeIsLeftAsNoRoom(int slots, int held, long deposited, long noRoom)
    {
        // In a one-slot chest holding 40 of 50, 10 fit and 20 have no room; a full 50 takes
        // nothing, so all 30 have no room.
        var plan = new DepositPlanner().Plan([Stack("Wood", 30, slot: 9)],
            [Chest("A", 1, slots, Stack("Wood", held, slot: 0))]);

        Assert.Equal(deposited, plan.TotalDeposited);
        Assert.Equal(noRoom, plan.NoRoom.Sum(remainder => remainder.Amount));
    }

    [Theory]
    [InlineData(7, false, true, true)]
    [InlineData(8, false, true, false)]
    [InlineData(9, true, true, true)]
    [InlineData(null, false, true, true)]
    [InlineData(0, false, false, false)]
    public void HotbarEquippedAndUnslottedStacksStayPut(int? slot, bool equipped, bool protectHotbar, bool kept)
    {
        // Slot 7 is inside an 8-wide hotbar and slot 8 is not. An equipped stack or one with no
        // slot is always kept. Slot 0 is free to move once hotbar protection is off.
        var stack = Stack("Wood", 5, slot) with { IsEquipped = equipped };
        Assert.Equal(kept, InventoryProtection.IsProtected(stack, 8, protectHotbar));
    }
}
