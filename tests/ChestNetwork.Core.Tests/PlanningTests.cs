/*
 * These tests cover the planners that draw items from chests. MachineFillPlanner fills one
 * machine, and Settle splits its withdrawals into inserted and refunded once the machine's real
 * intake is known. NetworkFillPlanner fills every machine in a station's range, nearest first.
 * ConsumptionPlanner plans a craft from the inventory first and then from chests. PlanValidator
 * re-checks each plan against current contents, so changes between planning and commit are caught.
 */
using System.Numerics;
using ChestNetwork.Core.Filling;
using static ChestNetwork.Core.Tests.Fixtures;

namespace ChestNetwork.Core.Tests;

public class PlanningTests
{
    [Fact]
    public void FillsOneMachineFromChestsAndSettlesWhatItTook()
    {
        var chests = new[] { Chest("A", 1, 4, Stack("Coal", 4)), Chest("B", 2, 4, Stack("Coal", 20)) };
        // The room of 10 is met from A's 4 and then 6 of B's 20, A first as the nearer chest.
        var plan = new MachineFillPlanner(ModConfig.Default, FillSettings.Default, keepOnePerContainer: false)
            .Plan(10.0, ["Coal"], [Stack("Coal", 9)], chests);

        Assert.Equal(FillStatus.Filled, plan.Status);
        Assert.Equal([new Withdrawal("A", "Coal", 1, 4), new Withdrawal("B", "Coal", 1, 6)], plan.Withdrawals);
        Assert.Equal(["A", "B"], plan.ContainersTouched);
        Assert.Equal(plan.Withdrawals, ((IWithdrawingPlan)plan).FirstUse);
        Assert.True(new PlanValidator().ValidateFill(plan, [], chests).IsValid);

        // The machine took 7, so inserted keeps A's 4 and 3 of B's 6, and the other 3 from B are
        // refunded.
        var settled = plan.Settle(7);
        Assert.Equal([new Withdrawal("A", "Coal", 1, 4), new Withdrawal("B", "Coal", 1, 3)], settled.Inserted);
        Assert.Equal([new Withdrawal("B", "Coal", 1, 3)], settled.Refunded);
    }

    [Fact]
    public void FillsEveryMachineOfTheNetworkNearestFirst()
    {
        // The forge reaches 20 units from the origin, so the machine at 100 lies outside the
        // network.
        var network = new StationNetworkResolver().Resolve(Vector3.Zero,
            [new StationSnapshot("forge", Vector3.Zero, 20, "$piece_forge")]);
        var targets = new[]
        {
            new FillTarget("far", 0, new Vector3(10, 0, 0), 10, ["Copper"]),
            new FillTarget("near", 0, new Vector3(5, 0, 0), 10, ["Copper"]),
            new FillTarget("outside", 0, new Vector3(100, 0, 0), 10, ["Copper"]),
        };
        var chests = new[] { Chest("A", 1, 4, Stack("Copper", 15)) };

        // The near machine takes 10 of the 15 copper and the far one the last 5, which leaves it
        // Partial and short. Withdrawals are merged to 15 from A, and FirstUse holds only the
        // first 10.
        var plan = new NetworkFillPlanner().Plan(network, Vector3.Zero, targets, [], chests);

        Assert.Equal(["near", "far"], plan.Slots.Select(slot => slot.Target.MachineId));
        Assert.Equal([FillStatus.Filled, FillStatus.Partial], plan.Slots.Select(slot => slot.Plan.Status));
        Assert.Equal([new Withdrawal("A", "Copper", 1, 15)], plan.Withdrawals);
        Assert.Equal([new Withdrawal("A", "Copper", 1, 10)], ((IWithdrawingPlan)plan).FirstUse);
        Assert.Equal(["far"], plan.MachinesShort);
        Assert.True(new PlanValidator().ValidateNetworkFill(plan, [], chests).IsValid);

        // The aimed machine is filled even outside the network.
        var aimed = new NetworkFillPlanner().Plan(network, Vector3.Zero, targets, [], chests, "outside");
        // The aimed machine is added after the in-network machines, not in distance order.
        Assert.Equal(["near", "far", "outside"], aimed.Slots.Select(slot => slot.Target.MachineId));
    }

    [Theory]
    [InlineData(ReserveScope.PerContainer, 3, 1)]
    [InlineData(ReserveScope.Network, 7, 1)]
    public void FillKeepsTheReservePerChestOrAcrossTheNetwork(ReserveScope scope, long fromA, long fromB)
    {
        // Per chest with a reserve of 4, A gives 7 − 4 = 3 and B 5 − 4 = 1. Across the network, 12
        // − 4 = 8 usable is taken nearest first: 7 from A and 1 from B. Both fall short of 20,
        // hence Partial.
        var settings = FillSettings.Default with { MinimumReserve = 4, ReserveScope = scope };
        var plan = new MachineFillPlanner(null, settings).Plan(20, ["Wood"], [],
            [Chest("A", 1, 4, Stack("Wood", 7)), Chest("B", 2, 4, Stack("Wood", 5))]);

        Assert.Equal([new Withdrawal("A", "Wood", 1, fromA), new Withdrawal("B", "Wood", 1, fromB)], plan.Withdrawals);
        Assert.Equal(FillStatus.Partial, plan.Status);
    }

    [Theory]
    [InlineData(0.5, FillStatus.AlreadyFull)]
    [InlineData(double.NaN, FillStatus.NoAction)]
    [InlineData(5, FillStatus.NothingAvailable)]
    public void FillReportsWhyNothingMoves(double room, FillStatus status)
    {
        // A room of 0.5 is under one unit, so AlreadyFull; NaN room gives NoAction; a room of 5
        // with only wood on hand gives NothingAvailable.
        var plan = new MachineFillPlanner().Plan(room, ["Coal"], [], [Chest("A", 1, 4, Stack("Wood", 7))]);
        Assert.Equal(status, plan.Status);
        Assert.True(plan.IsEmpty);
    }

    [Fact]
    public void PlansACraftFromInventoryFirstThenChests()
    {
        var inventory = new[] { Stack("Wood", 2, slot: 3) };
        var chests = new[]
        {
            Chest("A", 1, 4, Stack("Wood", 3), Stack("Stone", 1)),
            Chest("B", 2, 4, Stack("Wood", 4), Stack("Stone", 5)),
        };

        // As ConsumeAction calls it: (config, keepOne) and Plan(needs, inventory, sources).
        var result = new ConsumptionPlanner(ModConfig.Default, true)
            .Plan([new Requirement("Wood", 5), new Requirement("Stone", 2)], inventory, chests);

        // Wood 5 is 2 from the inventory, 2 from A leaving one copy, then 1 from B. Stone 2 comes
        // from B because A's single stone is kept. Withdrawals are grouped by source with the
        // inventory first.
        Assert.True(result.IsSuccess);
        Assert.Equal(
        [
            new Withdrawal(null, "Wood", 1, 2),
            new Withdrawal("A", "Wood", 1, 2),
            new Withdrawal("B", "Stone", 1, 2),
            new Withdrawal("B", "Wood", 1, 1),
        ], result.Plan!.Withdrawals);

        var validator = new PlanValidator(ModConfig.Default);
        Assert.True(validator.Validate(result.Plan, inventory, chests).IsValid);
        // A chest emptied between planning and commit fails the check.
        var issues = validator.Validate(result.Plan, inventory, [chests[0], chests[1] with { Items = [] }]).Issues;
        // Both of B's withdrawals are reported, in the order the plan lists them.
        Assert.Equal([("B", "Stone"), ("B", "Wood")], issues.Select(issue => (issue.ContainerId, issue.ItemId)));
        Assert.All(issues, issue => Assert.Equal(ValidationIssueKind.InsufficientQuantity, issue.Kind));
    }

    [Theory]
    [InlineData(false, 4, 3, 1)]
    [InlineData(true, 4, 2, 2)]
    [InlineData(true, 5, 3, 2)]
    public void KeepOneLeavesACopyInEachChestUntilOnlyLastCopiesRemain(bool keepOne, int need, long fromA, long fromB)
    {
        // Without keep-one, 4 is A's 3 plus 1 from B. With it, 2 can come from each chest. Needing
        // 5 means last copies must go, and A's goes first: 3 and 2.
        var result = new ConsumptionPlanner(null, keepOne).Plan([new Requirement("Wood", need)], null,
            [Chest("A", 1, 4, Stack("Wood", 3)), Chest("B", 2, 4, Stack("Wood", 3))]);

        Assert.Equal([new Withdrawal("A", "Wood", 1, fromA), new Withdrawal("B", "Wood", 1, fromB)], result.Plan!.Withdrawals);
    }

    [Fact]
    public void ShortagesNameEveryMissingItemAndBadRequestsAreRefused()
    {
        var planner = new ConsumptionPlanner();
        var chests = new[] { Chest("A", 1, 4, Stack("Wood", 7)) };

        // A shortage fails the whole plan with no partial plan. Shortages come sorted by item id,
        // each with the amount needed and the amount found: stone 1 of 0, wood 10 of 7.
        var short_ = planner.Plan([new Requirement("Wood", 10), new Requirement("Stone", 1)], [], chests);
        Assert.Equal(PlanStatus.InsufficientResources, short_.Status);
        Assert.Null(short_.Plan);
        Assert.Equal([new Shortage("Stone", null, 1, 0), new Shortage("Wood", null, 10, 7)], short_.Shortages);

        // An empty item id and a negative amount are each reported as an invalid requirement.
        var invalid = planner.Plan([new Requirement("", 1), new Requirement("Wood", -1)], [], chests);
        Assert.Equal(PlanStatus.InvalidRequirements, invalid.Status);
        Assert.Equal(2, invalid.InvalidRequirements.Count);
    }
}
