/*
 * Exercises the server's serving rules as plain objects. The credit desk lends player 7 units from
 * named chests and records each line in its ledger. The opening gate holds a chest while a reclaim
 * is owed. Debt files are pruned by save number, and kept chests, pins and wear reports are
 * judged. Within a test the order of calls matters, because these objects remember earlier asks,
 * pins and times.
 */
using ChestNetwork.Core.Credit;
using ChestNetwork.Core.Keeping;
using static ChestNetwork.Core.Tests.Fixtures;

namespace ChestNetwork.Core.Tests;

/// <summary>The server's rules under the credit desk, the debt journal and the kept chests.</summary>
public class ServingTests
{
    /// <summary>
    /// Each row asks 100 Wood from A. Row one: half of 30 is 15, less the 10 held, grants 5. Row
    /// two: the minimum of 8 is granted over that cap of 5. Row three: 15 held leaves nothing and
    /// there is no minimum, so the ask is refused.
    /// </summary>
    [Theory]
    [InlineData(30, 10, 0, 5)]   // less what the player already holds
    [InlineData(30, 10, 8, 8)]   // the minimum lifts the cap
    [InlineData(30, 15, 0, 0)]   // nothing left to lend: refused
    public void ACreditIsCappedAtHalfTheStockLessWhatThePlayerHolds(int stock, int held, int minimum, long granted)
    {
        var desk = new CreditDesk();
        desk.ChestIs("A", [Stack("Wood", stock)]);
        if (held > 0) desk.Ask(7, Wood, held, ["A"]);

        var line = desk.Ask(7, Wood, 100, ["A"], minimum);
        // A refused ask returns null, read here as 0; otherwise Remaining is what the line lends.
        Assert.Equal(granted, line?.Remaining ?? 0);
    }

    [Fact]
    public void ACreditShortOfItsMinimumIsNotGranted()
    {
        var desk = new CreditDesk();
        desk.ChestIs("A", [Stack("Wood", 4)]);
        // Only 4 Wood exist, under the minimum of 5, so nothing is granted and the ledger records
        // no credit.
        Assert.Null(desk.Ask(7, Wood, 10, ["A"], minimum: 5));
        Assert.Empty(desk.Ledger.Credits);
    }

    [Theory]
    [InlineData(3, false)]   // the other chest covers the credit: the opening goes ahead
    [InlineData(1, true)]    // it does not: the credit is reclaimed and the opening waits
    public void OpeningAChestReclaimsOnlyWhatTheOtherChestsCannotCover(int inOther, bool waits)
    {
        var desk = new CreditDesk();
        desk.ChestIs("A", [Stack("Wood", 10)]);
        desk.ChestIs("B", [Stack("Wood", inOther)]);
        var line = desk.Ask(7, Wood, 3, ["A", "B"]);

        desk.Ledger.Leaving("A");
        var reclaims = desk.Reclaims();
        Assert.Equal(waits, desk.Ledger.AwaitsReclaim("A"));
        if (!waits) return;
        // Once A leaves, B's 1 Wood covers 1 of the 3 lent, so 3 - 1 = 2 are reclaimed against the
        // line's id.
        Assert.Equal(new Reclaim(line.Id, 7, Wood, 3 - inOther), Assert.Single(reclaims));

        // The player gives back what was reclaimed: the opening no longer waits.
        desk.Answer(7, new Returned(line.Id, 3 - inOther, 3 - inOther));
        Assert.False(desk.Ledger.AwaitsReclaim("A"));
    }

    [Fact]
    public void AHeldOpeningIsDueWhenAnsweredOrAtTheSafetyDelay()
    {
        // With a safety delay of 1.5 s, an unawaited request for A opens at once. An awaited one
        // is held, and its repeat is pending. A different request for the held A is forbidden, and
        // B is held at 0.5.
        var gate = new OpeningGate { SafetyDelay = 1.5 };
        Assert.Equal(OpeningDecision.Open, gate.Request("A", 1, 11, awaited: false, now: 0));
        Assert.Equal(OpeningDecision.Hold, gate.Request("A", 1, 11, awaited: true, now: 0));
        Assert.Equal(OpeningDecision.Pending, gate.Request("A", 1, 11, awaited: true, now: 0.5));
        Assert.Equal(OpeningDecision.Forbid, gate.Request("A", 2, 12, awaited: true, now: 0.5));
        Assert.Equal(OpeningDecision.Hold, gate.Request("B", 2, 12, awaited: true, now: 0.5));

        // Due asks the predicate per held chest. While it is true for both and no delay has run
        // out, nothing is due; once it is false for A, A is due as answered.
        Assert.Empty(gate.Due(_ => true, now: 1));
        var answered = Assert.Single(gate.Due(chest => chest == "B", now: 1));
        Assert.Equal(("A", true), (answered.Opening.Chest, answered.Answered));
        var timedOut = Assert.Single(gate.Due(_ => true, now: 2));
        // B, held at 0.5, has waited 1.5 s by 2, which is the safety delay, so it is due
        // unanswered and the gate is left empty.
        Assert.Equal(("B", false, 1.5), (timedOut.Opening.Chest, timedOut.Answered, timedOut.Waited));
        Assert.Equal(0, gate.Waiting);
    }

    /// <summary>
    /// Save 5 keeps debts.5 and debts.4. The files debts.6, 3 and 2 are listed in ascending order,
    /// and debts.x, which is not a number, is left alone. With save 0, debts.4294967295 is
    /// obsolete, so the previous save does not wrap around.
    /// </summary>
    [Theory]
    [InlineData(5u, "debts.6 debts.5 debts.4 debts.3 debts.2 debts.x", "debts.2 debts.3 debts.6")]
    [InlineData(0u, "debts.0 debts.4294967295", "debts.4294967295")]
    public void OnlyTheDebtsFilesOfThisSaveAndThePreviousOneAreKept(uint save, string files, string obsolete) =>
        Assert.Equal(obsolete, string.Join(" ", DebtFile.Obsolete(files.Split(' '), save)));

    [Theory]
    [InlineData(OwnerState.NotOwned, KeepAction.Keep, ReviewAction.Keep)]
    [InlineData(OwnerState.ClientInArea, KeepAction.Keep, ReviewAction.Keep)]
    [InlineData(OwnerState.RemotePeer, KeepAction.ReturnToServer, ReviewAction.Return)]
    public void AKeptChestHeldByNoOneOrByAPeerAwayGoesBackToTheServer(OwnerState owner, KeepAction keep, ReviewAction review)
    {
        Assert.Equal(keep, ChestKeeping.Decide(true, owner));
        Assert.Equal(KeepAction.Vanilla, ChestKeeping.Decide(false, owner));

        var pinned = new PinnedChests();
        pinned.Pin(new ObjectId(1, 2));
        Assert.Equal(review, Assert.Single(pinned.Review(true, _ => new PinnedState(true, owner))).Action);
    }

    [Fact]
    public void KeepingOffOrAChestGoneUnpinsIt()
    {
        var pinned = new PinnedChests();
        pinned.Pin(new ObjectId(1, 2));
        pinned.Pin(new ObjectId(1, 3));
        // Chest 2 is missing and is forgotten, and chest 3 is present and unpinned; either way
        // both leave the pin set.
        var actions = pinned.Review(false, id => id.Id == 2 ? PinnedState.Missing : new PinnedState(true, OwnerState.NotOwned));
        Assert.Equal([ReviewAction.Forget, ReviewAction.Unpin], actions.Select(a => a.Action));
        Assert.Equal(0, pinned.Count);
    }

    [Fact]
    public void WearIsTakenFromTheNearReporterOnlyAndAtMostTwiceASecond()
    {
        var chest = new ObjectId(1, 2);
        var near = new HashSet<long> { 10, 11 };
        var reporters = new WearReporters();

        // Player 12 is not near. Player 10 is near and becomes the reporter at 0. Player 11 is
        // refused at 1 as not the reporter. Player 10 is too soon at 0.3 but applies at 0.5, half
        // a second after its last report.
        Assert.Equal(WearVerdict.NotNear, reporters.Accept(chest, 12, 0, near.Contains));
        Assert.Equal(WearVerdict.Apply, reporters.Accept(chest, 10, 0, near.Contains));
        Assert.Equal(WearVerdict.NotReporter, reporters.Accept(chest, 11, 1, near.Contains));
        Assert.Equal(WearVerdict.TooSoon, reporters.Accept(chest, 10, 0.3, near.Contains));
        Assert.Equal(WearVerdict.Apply, reporters.Accept(chest, 10, 0.5, near.Contains));

        // Once the reporter has walked off, another near player takes the seat.
        near.Remove(10);
        Assert.Equal(WearVerdict.Apply, reporters.Accept(chest, 11, 2, near.Contains));
        Assert.Equal(11, reporters.ReporterOf(chest));
    }

    [Theory]
    [InlineData(150f, 60f, 100f, 60f)]
    [InlineData(-3f, 140f, 0f, null)]
    public void AWearReportIsSettledWithinTheChestsLimits(float damage, float support, float settledDamage, float? settledSupport)
    {
        // With limits of 100, damage 150 is clamped to 100 and support 60 stays. The second row's
        // (0, null) holds whether Settle returns null or clamps -3 to 0 with no support, because a
        // null result reads as 0 damage.
        var settled = KeptWear.Settle(new WearReport(new ObjectId(1, 2), damage, support, null, null), 100, 100);
        Assert.Equal((settledDamage, settledSupport), (settled?.Damage ?? 0f, settled?.Support));
    }
}
