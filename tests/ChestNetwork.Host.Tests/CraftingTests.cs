/*
 * Drives the host process with text scripts on a small world and checks what it prints. It covers
 * crafting and placing that draw on the inventory before the chests in the workbench's range,
 * recipe rows of required over available, a craft that waits while another player holds a chest,
 * repair all, and the chest reserve. Each test starts its own host, and After cuts the output
 * between command echoes so an assertion reads only what one command printed.
 */
using System.Text.RegularExpressions;

namespace ChestNetwork.Host.Tests;

/// <summary>Crafting and building from the network's chests, the available amounts, the craft hold and
/// repair all, played through the host on a small world: a workbench, chest1 in its range, one far off.</summary>
public class CraftingTests
{
    /// <summary>
    /// chest1 at 2,0,1 lies within the workbench's range of 20, while faraway at 45,0,0 does not.
    /// The inventory's 4 Wood and 1 Stone fall short of the Club's 10 and 2, and worn= sets the
    /// durability that is read later, as with Hammer 30/100.
    /// </summary>
    private const string World = """
        world CraftWorld 8
        player Tester 1001 0,0,2
        item Wood "Wood" stack=50
        item Stone "Stone" stack=50
        item Club "Club" type=OneHandedWeapon quality=4 durability=100
        item AxeFlint "Flint axe" type=OneHandedWeapon quality=4 durability=125
        item Hammer "Hammer" type=Tool durability=100
        piece workbench "Workbench" workbench range=20
        piece chest "Wood chest" chest size=5x2
        piece wall "Wood wall" plain cost=Wood:6 station=workbench
        recipe Club needs=Wood:10,Stone:2 station=workbench
        recipe AxeFlint needs=Wood:4 station=workbench
        recipe Hammer needs=Wood:3,Stone:2
        put bench workbench 0,0,0
        put chest1 chest 2,0,1 items=Wood:20,Stone:5
        put faraway chest 45,0,0 items=Wood:50,Stone:50
        inv Wood 4
        inv Stone 1
        inv Club 1 worn=10
        inv AxeFlint 1 worn=20
        inv Hammer 1 worn=30
        word msg_crafted "Crafted"
        word msg_missingrequirement "Missing requirements"
        word msg_repaired "Repaired $1"
        """;

    private const string Waiting = "Chest network: waiting for containers held by other players...";

    /// <summary>The world a moment after loading (the server keeps its chests), at the workbench.</summary>
    private const string AtBench = "wait 3\naim bench\nuse\n";

    /// <summary>Ann, another player with the mod, has chest1 open: the server lends nothing from it.</summary>
    private const string AnnHoldsChest1 = "wait 3\npeer join Ann 6 1.0.2\npeer move Ann 2,0,2\npeer open Ann chest1\naim bench\nuse\n";

    private static HostProcess Run(string script, string world = World) => HostProcess.Run(script, world);

    /// <summary>The output of the command echoed as "> command" up to the next command.</summary>
    private static string After(HostProcess run, string command, int nth = 0) =>
        Regex.Matches(run.Output, "^> " + Regex.Escape(command) + "\n(.*?)(?=^> |^World )", RegexOptions.Multiline | RegexOptions.Singleline)[nth].Groups[1].Value;

    private static string Chest1(HostProcess run, int nth = 0) => After(run, "chest chest1", nth);

    /// <summary>
    /// Leaving off the first letter matches both Exception and exception.
    /// </summary>
    private static void NoException(HostProcess run) => Assert.DoesNotContain("xception", run.Output);

    [Fact]
    public void Craft_AndPlace_TakeTheInventoryFirstThenTheChests()
    {
        // The Club takes the inventory's 4 Wood and 1 Stone first, then 6 Wood and 1 Stone from
        // chest1, taking it from 20 to 14 and from 5 to 4. The wall's 6 Wood then come from chest1
        // alone, 14 to 8.
        using var run = Run(AtBench + "recipes\ncraft Club\nframes 2\ninv\nchest chest1\nplace wall 3,0,6\nframes 2\nchest chest1\n");

        Assert.Contains("> Club  can craft", After(run, "recipes"));
        Assert.Contains("top-left: Crafted Club", After(run, "craft Club"));
        var inv = After(run, "inv");
        Assert.Contains("Club x1 (100/100)", inv);
        Assert.DoesNotContain("Wood x", inv);
        Assert.DoesNotContain("Stone x", inv);
        Assert.Contains("Wood x14", Chest1(run));
        Assert.Contains("Stone x4", Chest1(run));
        Assert.Contains("placed wall1", After(run, "place wall 3,0,6"));
        Assert.Contains("Wood x8", Chest1(run, 1));
        NoException(run);
    }

    [Fact]
    public void Requirements_ShowRequiredOverInventoryAndNetwork_InTheFormat_WhenOn()
    {
        using var run = Run(AtBench + "recipes\nconfig Display.AvailableAmountFormat {0} of {1}\nrecipes\nconfig Display.ShowAvailableAmount false\nrecipes\n");

        var rows = Regex.Matches(run.Output, @"needs (Wood|Stone): (.*)").Select(m => m.Groups[2].Value).ToArray();
        // 24 is the inventory's 4 Wood plus chest1's 20, and 6 is 1 plus 5 Stone; faraway is out
        // of range and not counted. The three runs show the default format, the configured one,
        // and then the required amount alone.
        Assert.Equal(["10/24", "2/6", "10 of 24", "2 of 6", "10", "2"], rows);
    }

    [Fact]
    public void CraftHold_WaitsForTheCredit_ThenCompletes()
    {
        using var run = Run(AnnHoldsChest1 + "craft Club start\nwait 3\ninv\npeer leave Ann\nwait 4\ninv\nchest chest1\n");

        // While the peer holds chest1, nothing is crafted or refused and the inventory keeps its 4
        // Wood. After the peer leaves, the Club is crafted and chest1 goes from 20 to 14.
        var held = After(run, "wait 3", 1) + After(run, "inv");
        Assert.DoesNotContain("Crafted", held);
        Assert.DoesNotContain("Missing requirements", held);
        Assert.Contains("Wood x4", After(run, "inv"));
        Assert.Contains("top-left: Crafted Club", After(run, "wait 4"));
        Assert.Contains("Club x1 (100/100)", After(run, "inv", 1));
        Assert.Contains("Wood x14", Chest1(run));
        NoException(run);
    }

    [Theory]
    [InlineData(true, "centre: 2 item(s) repaired", "Club x1 (100/100)", "Flint axe x1 (125/125)")]
    [InlineData(false, "centre: Repaired Club", "Club x1 (100/100)", "Flint axe x1 (20/125)")]
    public void RepairAll_RepairsEveryWornItemWithOneMessage_OrOneWhenOff(bool on, string message, string club, string axe)
    {
        using var run = Run($"config Interaction.RepairAll {on}\naim bench\nuse\nrepair all\ninv\n");

        // With the setting on, the Club and the Flint axe are both mended under one message; off,
        // only the Club is. The Hammer, whose recipe names no station, stays at 30/100 either way.
        Assert.Equal(message, After(run, "repair all").Trim());
        Assert.Contains(club, After(run, "inv"));
        Assert.Contains(axe, After(run, "inv"));
        Assert.Contains("Hammer x1 (30/100)", After(run, "inv"));
    }

    [Fact]
    public void Crafting_KeepsTheChestReserve()
    {
        // With chest1 cut to 6 Wood and a reserve of 1, only 4 + 5 = 9 Wood are usable, short of
        // 10, so nothing is taken.
        using var run = Run("config Containers.ChestReserve 1\n" + AtBench + "recipes\ncraft Club\nframes 2\nchest chest1\n",
            World.Replace("items=Wood:20", "items=Wood:6"));

        Assert.Contains("> Club  missing materials", After(run, "recipes"));
        Assert.Contains("centre: Missing requirements", After(run, "craft Club"));
        Assert.Contains("Wood x6", Chest1(run));
    }

    [Fact]
    public void TooFewAnywhere_PlacingIsRefusedAsTheGameDoes_WithTheExplanation_TakingNothing()
    {
        using var run = Run("wait 3\nplace wall 3,0,6\nframes 2\ninv\nchest chest1\n", World.Replace("items=Wood:20", "items=Wood:2"));

        var place = After(run, "place wall 3,0,6");
        Assert.Contains("the build menu shows it missing requirements", place);
        Assert.Contains("nothing placed", place);
        Assert.Contains("centre: " + Waiting, place);
        Assert.Contains("centre: Missing requirements", place);
        // The refused placement takes nothing: the inventory keeps its 4 Wood and chest1 its 2.
        Assert.Contains("Wood x4", After(run, "inv"));
        Assert.Contains("Wood x2", Chest1(run));
    }

    [Fact]
    public void CraftHold_ShowsTheWaitingText_AndEndsAfterEightSeconds_AsTheGameRefuses()
    {
        using var run = Run(AnnHoldsChest1 + "craft Club start\nwait 9\nwait 1.5\ninv\nchest chest1\n");

        // After the 9 s wait only the waiting text has shown. The refusal comes within the next
        // 1.5 s, and neither the inventory nor chest1 loses anything.
        var held = After(run, "wait 9");
        Assert.Contains("centre: " + Waiting, held);
        Assert.DoesNotContain("Missing requirements", held);
        Assert.Contains("centre: Missing requirements", After(run, "wait 1.5"));
        Assert.Contains("Wood x4", After(run, "inv"));
        Assert.DoesNotContain("Club x1 (100/100)", After(run, "inv"));
        Assert.Contains("Wood x20", Chest1(run));
    }
}
