using ChestNetwork.Core.Credit;
using ChestNetwork.Core.Filling;

namespace ChestNetwork.Core.Tests;

/// <summary>The rules a machine fill and the server's refuel rest on: a machine's room for fuel, when a
/// unit was burned, who refuels, and the action credit a fill spends.</summary>
public class FillingRulesTests
{
    [Theory]
    [InlineData("fire", 10, 3.2, 6)]         // a fire takes whole pieces below its maximum
    [InlineData("stored", 10, 3.2, 6)]       // a furnace counts its level in whole units
    [InlineData("fire-infinite", 10, 0, double.NaN)]
    [InlineData("stored-no-item", 10, 0, double.NaN)]
    [InlineData("stored", 0, 0, double.NaN)]
    public void FuelRoomByKindOfMachine(string kind, int max, double fuel, double room)
    {
        var rule = kind switch
        {
            "fire" => FuelRule.Fire(max, canRefill: true, infiniteFuel: false, hasFuelItem: true),
            "fire-infinite" => FuelRule.Fire(max, canRefill: true, infiniteFuel: true, hasFuelItem: true),
            "stored-no-item" => FuelRule.Stored(max, hasFuelItem: false),
            _ => FuelRule.Stored(max, hasFuelItem: true),
        };
        Assert.Equal(room, rule.Room(fuel));
    }

    [Fact]
    public void AddedFuelIsClampedOnlyInAFurnace()
    {
        Assert.Equal(13, FuelRule.Fire(10, true, false, true).Added(8, 5));
        Assert.Equal(10, FuelRule.Stored(10, true).Added(8, 5));
        Assert.Equal(8, FuelRule.Stored(10, true).Added(8, 0));
    }

    [Fact]
    public void TheWatchReportsAUnitBurnedAfterItsBaseline()
    {
        var watch = new FuelWatch();
        Assert.False(watch.Observe("fire", 3.2));   // the first reading is the baseline
        Assert.False(watch.Observe("fire", 3.05));
        Assert.True(watch.Observe("fire", 2.9));
        Assert.False(watch.Observe("fire", 9.9));   // topped up: nothing burned
        watch.KeepOnly(["other"]);
        Assert.Equal(0, watch.Count);
    }

    [Theory]
    [InlineData(true, false, false, RefuelRoute.Host)]
    [InlineData(true, true, false, RefuelRoute.Nothing)]
    [InlineData(false, false, true, RefuelRoute.HandOver)]
    [InlineData(false, false, false, RefuelRoute.Nothing)]
    public void RefuelRouteByOwner(bool ownedByServer, bool dedicated, bool ownerConnected, RefuelRoute route) =>
        Assert.Equal(route, RefuelRoutes.Of(ownedByServer, dedicated, ownerConnected));

    [Fact]
    public void AFillSpendsOnlyWhatItsCreditWasGranted()
    {
        var coal = new ItemKey("$item_coal", 1);
        var credit = new ActionCredit(1, ActionCredit.FromChests(
            [new Withdrawal("A", "$item_coal", 1, 6), new Withdrawal(null, "$item_coal", 1, 3)]));
        Assert.Equal([new CreditNeed(coal, 6)], credit.Asks);
        Assert.False(credit.IsAnswered);

        credit.Granted(coal, creditId: 41, units: 4);   // the server's cap granted less than asked
        Assert.True(credit.IsAnswered);
        Assert.Equal(ActionCredit.SourceId, credit.Sources[0].Id);
        Assert.Equal(4, credit.Source.Items.Single().Amount);

        Assert.Null(credit.Spend(coal, 5));
        Assert.Equal([new Consumed(41, coal, 3)], credit.Spend(coal, 3));
        Assert.Equal(1, credit.Held);
        Assert.Equal([41L], credit.Release());
        Assert.Equal(0, credit.Held);
    }
}
