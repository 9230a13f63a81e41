/*
 * These tests cover CreditDesk, which lends part of the network's stock to a player as a credit
 * line. It turns the units a player acknowledges into withdrawals, or into debts when the chest
 * has gone. Debts are later settled from the chest's stock or written off. DebtFile stores debts
 * for one world and save, and DebtRestore rebinds them to chests found again at their saved
 * position. ChestIs must report a chest's contents before credit can be asked against it.
 */
using System.Numerics;
using ChestNetwork.Core.Credit;
using static ChestNetwork.Core.Tests.Fixtures;

namespace ChestNetwork.Core.Tests;

public class CreditTests
{
    /// <summary>
    /// The name holds a slash and spaces, and the folder-name assertion checks how these are
    /// escaped.
    /// </summary>
    private static readonly WorldIdentity World = new("North / Home", 42);

    [Fact]
    public void LedgerGrantsUsesReleasesOwesAndSettles()
    {
        var desk = new CreditDesk();
        desk.ChestIs("A", [Stack("Wood", 10)]);

        // Half the network's stock may be lent; 4 of 5 is asked.
        var line = desk.Ask(7, Wood, 4, ["A"]);
        Assert.Equal(4, line.Remaining);
        // Using 1 unit of the credit withdraws it from A at once, with no debt, and A's stock
        // falls from 10 to 9.
        var used = desk.Acknowledge(7, line.Id, 1);
        Assert.Equal([new Withdrawn("A", Wood, 1)], used.Withdrawals);
        Assert.Equal(0, used.Debt);
        Assert.Equal(9, desk.Ledger.StockOf(Wood, "A"));
        // Player 8 cannot release player 7's line; the owner's release removes the credit
        // entirely.
        Assert.False(desk.Release(8, line.Id));
        Assert.True(desk.Release(7, line.Id));
        Assert.Empty(desk.Ledger.Credits);

        // The chest is opened by someone else before the credit is used: a debt.
        var second = desk.Ask(7, Wood, 3, ["A"]);
        // A is marked away before the credit is used, so acknowledging 3 units records a debt with
        // cause Opening instead of a withdrawal.
        desk.ChestLeft("A", away: true, DebtCause.Opening);
        var owed = desk.Acknowledge(7, second.Id, 3);
        Assert.Equal((3L, DebtCause.Opening), (owed.Debt, owed.Cause));
        Assert.Equal(3, Assert.Single(desk.Ledger.Debts).Units);

        // Back with its items, the chest pays the debt.
        desk.ChestIs("A", [Stack("Wood", 9)]);
        // SettleDebts withdraws the owed 3 from the returned chest and clears the debt.
        Assert.Equal([new Withdrawn("A", Wood, 3)], desk.SettleDebts());
        Assert.Empty(desk.Ledger.Debts);
    }

    [Fact]
    public void UsingMoreThanTheCreditTakesOnlyTheCreditAndOwesNothing()
    {
        var desk = new CreditDesk();
        desk.ChestIs("A", [Stack("Wood", 10)]);
        var line = desk.Ask(7, Wood, 4, ["A"]);

        // Using 8 against a credit of 4 withdraws only 4, so the stock goes from 10 to 6 and no
        // debt is recorded.
        var used = desk.Acknowledge(7, line.Id, 8);
        Assert.Equal([new Withdrawn("A", Wood, 4)], used.Withdrawals);
        Assert.Empty(desk.Ledger.Debts);
        Assert.Empty(desk.SettleDebts());
        Assert.Equal(6, desk.Ledger.StockOf(Wood, "A"));
    }

    [Theory]
    [InlineData(true, 1)]
    [InlineData(false, 0)]
    public void OnlyDebtsOfChestsThatAreAwayOutliveAWriteOff(bool away, int left)
    {
        var desk = new CreditDesk();
        desk.ChestIs("A", [Stack("Wood", 10)]);
        var line = desk.Ask(7, Wood, 2, ["A"]);
        desk.ChestLeft("A", away, DebtCause.Vanished);
        desk.Acknowledge(7, line.Id, 2);

        // After a write-off, a debt survives only while its chest is away: one debt if away, none
        // if not.
        desk.WriteOffDebts();
        Assert.Equal(left, desk.Ledger.Debts.Count);
    }

    [Fact]
    public void DebtsFileIsWrittenAndReadBackOntoTheChestsFoundAgain()
    {
        var place = new SavedChest(123, new Vector3(1.5f, 2, -3.25f));
        // The locator maps "gone" to null, so only A's saved place is kept in the snapshot.
        var saved = DebtFile.Snapshot([new CreditDebt(7, Wood, 3, ["A", "gone"], DebtCause.OpeningTimeout)],
            chest => chest == "A" ? place : null);
        var text = new DebtFile(World, 5, saved).Encode();

        // Read accepts the text only for the same world identity and save number 5.
        var read = DebtFile.Read(text, World, 5);
        Assert.Equal(DebtFileStatus.Applied, read.Status);
        Assert.Equal([new SavedDebt(7, Wood, 3, DebtCause.OpeningTimeout, [place])], read.Debts);
        Assert.Equal("debts.5", DebtFile.FileName(5));
        // Spaces and the slash in "North / Home" each become an underscore, and the uid follows a
        // dash.
        Assert.Equal("North___Home-42", DebtFile.FolderName(World));

        // The candidate's saved id and position match the saved place, so the debt now points at
        // the new chest id A2.
        var restored = DebtRestore.Match(read.Debts, [new ChestCandidate("A2", 123, place.Position)]);
        Assert.Equal(["A2"], Assert.Single(restored.Debts).Chests);
    }

    [Theory]
    [InlineData("missing", DebtFileStatus.Missing)]
    [InlineData("world", DebtFileStatus.OtherWorld)]
    [InlineData("save", DebtFileStatus.OtherSave)]
    [InlineData("torn", DebtFileStatus.Unreadable)]
    [InlineData("count", DebtFileStatus.Unreadable)]
    [InlineData("cause", DebtFileStatus.Unreadable)]
    [InlineData("version", DebtFileStatus.OtherVersion)]
    public void ADebtsFileOfAnotherWorldOrSaveOrTornCarriesNoDebts(string damage, DebtFileStatus status)
    {
        var text = new DebtFile(World, 5, [new SavedDebt(7, Wood, 3, DebtCause.Withdrawn, [])]).Encode();
        // Each case damages the text in one way: missing, wrong world uid, wrong save, cut before
        // the end marker, wrong count in the trailer, unknown cause name, or a changed header
        // version. Every one must yield no debts.
        var read = damage switch
        {
            "missing" => DebtFile.Read(null, World, 5),
            "world" => DebtFile.Read(text, World with { Uid = 43 }, 5),
            "save" => DebtFile.Read(text, World, 6),
            "torn" => DebtFile.Read(text[..text.IndexOf("end", StringComparison.Ordinal)], World, 5),
            "count" => DebtFile.Read(text.Replace("end 1", "end 2"), World, 5),
            "cause" => DebtFile.Read(text.Replace("Withdrawn", "Stolen"), World, 5),
            _ => DebtFile.Read(text.Replace("debts 1", "debts 2"), World, 5),
        };

        Assert.Equal(status, read.Status);
        Assert.Empty(read.Debts);
    }
}
