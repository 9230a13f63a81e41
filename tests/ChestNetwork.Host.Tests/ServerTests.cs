using System.Text.RegularExpressions;

namespace ChestNetwork.Host.Tests;

/// <summary>The server's jobs, on the host as a listen server: the handshake, the credit desk, the
/// debt journal and the kept chests. Peers are the host's stand-in players.</summary>
public class ServerTests
{
    /// <summary>A network of two chests by a workbench (chest1 holds most of the wood), and an
    /// outpost chest far out of the local player's active area.</summary>
    private const string World = """
        world ServerWorld 77
        player Host 1001 0,0,2
        item Wood "Wood" stack=50
        item Stone "Stone" stack=50
        piece workbench "Workbench" workbench range=20 cost=Wood:10
        piece chest "Wood chest" chest size=5x2 cost=Wood:10 station=workbench
        put bench workbench 0,0,0
        put chest1 chest 2,0,1 items=Wood:40
        put chest2 chest -2,0,1 items=Wood:4,Stone:10
        put outpost chest 300,0,0 items=Stone:20
        inv Wood 10 at=0,1
        """;

    /// <summary>The server pins its chests on its first ownership pass, two seconds in.</summary>
    private static HostProcess Run(string script, string? folder = null) => HostProcess.Run("wait 2\n" + script, World, folder);

    private static string Granted(int id, int units) => $"Granted {{ Item = ItemKey {{ ItemId = $item_wood, Quality = 1 }}, CreditId = {id}, Units = {units} }}";

    [Fact]
    public void Handshake_LetsInTheModsProtocol_RefusesAnyOtherWithTheVersionError_AndSendsChangedSettings()
    {
        using var run = Run("""
            peer join Alice 6 1.0.2
            peer join Bob vanilla
            peer join Carol 4 0.7.3
            config Containers.ChestReserve 3
            peer list
            """);

        Assert.Matches(@"peer Alice got ChestNetwork_Version: protocol 6, version 1\.0\.2, config cn1\|.*\|keep=1\|.*\|chestreserve=1\|", run.Output);
        Assert.Contains("Alice joined", run.Output);
        Assert.Contains("Client Bob:2456 has no compatible ChestNetwork: connection refused.", run.Output);
        Assert.Contains("peer Bob got Error: ErrorVersion", run.Output);
        Assert.Contains("Client Carol:2456 runs ChestNetwork 0.7.3 (protocol 4), server needs protocol 6: connection refused.", run.Output);
        Assert.Contains("peer Carol got Error: ErrorVersion", run.Output);
        Assert.DoesNotContain("peer Bob got PeerInfo", run.Output);
        Assert.Matches(@"peer Alice got ChestNetwork_Config: cn1\|.*\|chestreserve=3\|", run.Output);
        Assert.DoesNotContain("peer Carol got ChestNetwork_Config", run.Output);
        Assert.Single(Regex.Matches(run.Output, @"\(uid \d+\) at .*, in the game"));
    }

    [Fact]
    public void CreditDesk_LendsUpToTheCap_TakesWhatIsUsed_AndHoldsAnOpeningUntilTheCreditIsReclaimed()
    {
        using var run = Run("""
            peer join Alice 6 1.0.2
            credit Alice ask Wood 30
            credit Alice ask Wood 5
            credit Alice use 1 Wood 5
            chest chest1
            open chest1
            credit Alice answer 1 13 13
            chest chest1
            close
            credit Alice release 1
            credit Alice ask Wood 8
            frames 1
            open chest1
            peer join Bob 6 1.0.2
            peer open Bob chest1
            wait 5
            credit Alice use 2 Wood 8
            close
            frames 5
            chest chest1
            chest chest2
            """);

        // 39 + 3 wood above the chests' reserve of one: half of it may be lent, then nothing more.
        Assert.Contains(Granted(1, 21), run.Output);
        Assert.Contains(Granted(0, 0), run.Output);
        Assert.Contains("0,0  Wood x35", run.Output);
        // Opening chest1 reclaims what chest2 can't cover; the answer lets the opening go on.
        Assert.Contains("Reclaim { CreditId = 1, Units = 13 }", run.Output);
        Assert.Matches(@"Opening of chest \S+ for peer \d+: \d+ ms for the reclaims \(answered\)\.", run.Output);
        Assert.Contains("owner: server (local player), in use", run.Output);
        // Released, the credit is lent again; an opening that waits refuses anyone else, and opens at the
        // safety delay (in a frame where the desk also reviews its chests, as it lands here).
        Assert.Contains(Granted(2, 8), run.Output);
        Assert.Matches(@"peer Bob got RoutedRPC RPC_OpenResponse for \S+ \(refused\)", run.Output);
        Assert.Matches(@"Opening of chest \S+ for peer \d+: 5\d{3} ms for the reclaims \(safety delay reached\)\.", run.Output);
        // What chest1 could no longer supply is owed, and taken from it once it is closed: 35 - 5.
        Assert.Contains("Player Alice owes 5 $item_wood to the network (credit 2, cause debt_openingtimeout).", run.Output);
        Assert.Equal(["x30", "x1"], Regex.Matches(run.Output, @"Wood (x\d+)").Select(m => m.Groups[1].Value).TakeLast(2));
    }

    [Fact]
    public void CreditDesk_TheLocalPlayersCreditGoesThroughTheLocalQueue_AndAnswersAReclaim()
    {
        using var run = Run("""
            peer join Alice 6 1.0.2
            goto bench
            place chest 3,0,3 c4
            place chest 4,0,3 c5
            peer open Alice chest1
            frames 5
            chest chest1
            """);

        Assert.Contains("placed c5", run.Output);
        Assert.Matches(@"Opening of chest \S+ for peer \d+: \d+ ms for the reclaims \(answered\)\.", run.Output);
        Assert.Contains("(open)", run.Output);
        Assert.Contains("0,0  Wood x30", run.Output);
        Assert.Contains("owner: Alice", run.Output);
    }

    private const string Debt = """
        peer join Alice 6 1.0.2
        credit Alice ask Wood 20
        open chest1
        wait 5
        credit Alice use 1 Wood 20
        save
        save
        """;

    [Fact]
    public void DebtJournal_WritesTheOpenDebtsAtEachSave_DropsOldFiles_AndRestoresThemWithTheWorld()
    {
        using var first = Run(Debt);
        Assert.Contains("Player Alice owes 17 $item_wood to the network (credit 1, cause debt_openingtimeout).", first.Output);
        Assert.Contains("Credit debts written to the debts file of save 2: 1 debts, 17 units.", first.Output);
        Assert.Contains("Credit debt owed at shutdown, written to the debts file: 17 $item_wood", first.Output);
        var folder = Path.Combine(first.Folder, "saves", "ChestNetwork", "debts", "ServerWorld-77");
        Assert.Equal(["debts.2", "debts.3"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        var file = File.ReadAllLines(Path.Combine(folder, "debts.3"));
        Assert.Equal(["ChestNetwork debts 1", "world 77 ServerWorld", "save 3"], file[..3]);
        Assert.Matches(@"^debt \d+ 1 17 OpeningTimeout %24item_wood$", file[3]);
        Assert.Equal("end 1", file[^1]);

        using var second = Run("wait 2\nchest chest1\n", first.Folder);
        Assert.Contains("Credit debt restored from the debts file: 17 $item_wood (quality 1)", second.Output);
        Assert.Contains("Restored credit debts settled: 17 units taken from their chests.", second.Output);
        Assert.Contains("0,0  Wood x23", second.Output);
    }

    [Fact]
    public void DebtJournal_AFileOfAnotherWorldOrSaveIsNotApplied()
    {
        using var first = Run(Debt);
        var file = Path.Combine(first.Folder, "saves", "ChestNetwork", "debts", "ServerWorld-77", "debts.3");
        File.WriteAllText(file, File.ReadAllText(file).Replace("world 77 ", "world 78 "));

        using var second = Run("chest chest1\n", first.Folder);
        Assert.Contains("Debts file of save 3 of world ServerWorld not applied: OtherWorld", second.Output);
        Assert.DoesNotContain("restored", second.Output);
        Assert.Contains("0,0  Wood x40", second.Output);
    }

    [Fact]
    public void KeptChests_StayLoadedAndTheServers_AreLentWhileOpen_AndTakeWearFromOneNearPlayer()
    {
        using var run = Run("""
            kept
            peer join Alice 6 1.0.2
            peer move Alice 300,0,0
            wait 3
            kept
            peer open Alice outpost
            kept
            peer close Alice outpost
            wear Alice outpost 5
            peer join Bob 6 1.0.2
            peer move Bob 300,0,2
            wear Bob outpost 7
            wear Alice chest1 9
            kept
            peer open Alice outpost
            peer leave Alice
            wait 3
            wear Bob outpost 7
            kept
            """);

        var kept = Regex.Matches(run.Output, @"outpost +owner ([^,]+), (loaded|not loaded), health ([\d.]+)").Select(m => m.Groups[1].Value + "|" + m.Groups[2].Value + "|" + m.Groups[3].Value);
        Assert.Equal([
            "server (local player)|not loaded|100", // far from the local player, nobody near
            "server (local player)|loaded|100",   // kept for Alice
            "Alice|loaded|100",                   // lent while she has it open
            "server (local player)|loaded|95",    // back when she closed it; her wear applied, Bob's not
            "server (local player)|loaded|88",    // back when she left it open; Bob now reports
        ], kept);
        Assert.Contains("chest1     owner server (local player), loaded, health 100", run.Output);
    }

    [Fact]
    public void KeptChests_KeepingOff_LeavesTheChestsToTheGame_AndLendsNothing()
    {
        using var run = Run("""
            config General.Enabled false
            peer join Alice 6 1.0.2
            credit Alice ask Wood 10
            open chest1
            peer move Alice 300,0,0
            wait 3
            kept
            """);

        Assert.Contains("keep=0", run.Output);
        Assert.Contains(Granted(0, 0), run.Output);
        Assert.Contains("open: Wood chest", run.Output);
        Assert.Contains("outpost    owner Alice, not loaded", run.Output);
    }
}
