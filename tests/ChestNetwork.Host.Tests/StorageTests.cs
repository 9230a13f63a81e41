/*
 * Drives the host process with scripted worlds and reads back its console text to check
 * quick-stacking into a workbench's chest network and the network panel shown beside the
 * inventory. Each test builds a world from the shared item and piece list plus its own placements,
 * runs a command script through HostProcess.RunOnceChestsAreKept, and asserts on fragments of the
 * captured output. The assertions match exact layout, including indentation, newlines and slot
 * coordinates, so any change to the host's text format breaks them.
 */
namespace ChestNetwork.Host.Tests;

/// <summary>Through the host: quick-stack into the network, and the network panel. Each
/// script first lets the server take its network's chests into keeping.</summary>
public class StorageTests
{
    /// <summary>
    /// Shared catalogue placed under each world's header: the player at 0,0,2, items stacking to
    /// 50, helmets given a durability instead of a stack size, and a workbench at the origin with
    /// range 20, which decides which chests join its network. The blank line before the closing
    /// quotes ends the text with a newline, so the placements concatenated after it start on a line
    /// of their own.
    /// </summary>
    private const string Items = """
        player Tester 1001 0,0,2
        item Wood "Wood" stack=50
        item Stone "Stone" stack=50
        item Resin "Resin" stack=50
        item Coal "Coal" stack=50
        item Flint "Flint" stack=50
        item HelmetLeather "Leather helmet" type=Helmet durability=400
        item HelmetBronze "Bronze helmet" type=Helmet durability=1000
        piece workbench "Workbench" workbench range=20
        piece chest "Wood chest" chest size=5x2
        piece small "Small chest" chest size=2x1
        piece ward "Ward" ward radius=4
        word piece_container_open "Open"
        word piece_noaccess "You have no access"
        word msg_cantopen "You can't open this"
        put bench workbench 0,0,0

        """;

    /// <summary>A nearly full chest (2 Wood of room, no Stone), a chest with room, one out of the
    /// network, one behind another player's ward; a pack with a stack of each case.</summary>
    private const string StoreWorld = "world StoreWorld 9\n" + Items + """
        put full small 2,0,1 items=Wood:48,Stone:50
        put chest2 chest -2,0,1 items=Resin:5,Coal:5,HelmetLeather:1
        put faraway chest 45,0,0 items=Flint:10
        put ward ward 6,0,6 creator=2002 on
        put vault chest 7,0,6 creator=2002 items=Wood:5
        inv Resin 5 at=0,0
        inv Wood 10 at=0,1
        inv Stone 4 at=1,1
        inv Coal 3 at=2,1
        inv HelmetLeather 1 at=3,1 equip
        inv HelmetLeather 1 at=4,1
        inv Flint 6 at=5,1
        """;

    /// <summary>Two chests of the network; another workbench's network, out of reach of the first,
    /// with an empty chest.</summary>
    private const string PanelWorld = "world PanelWorld 7\n" + Items + """
        put a chest 2,0,1 items=Wood:20,HelmetBronze:1
        put b chest -2,0,1 items=Wood:10,Coal:5
        put bench2 workbench 100,0,0
        put empty chest 102,0,1
        inv Resin 6 at=0,1
        inv Coal 4 at=1,1
        """;

    [Fact]
    public void QuickStack_StoresIntoChestsHoldingTheItem_GivesBackWhatFoundNoRoom()
    {
        // Traced on StoreWorld: of 10 Wood, the full chest has room for 2, so 8 come back to 0,1;
        // Stone meets a chest already at 50 and all 4 stay. Coal is excluded though chest2 holds
        // it, and the forced helmet leaves only from the unworn slot 4,1. Flint stays because its
        // only chest lies outside the workbench's range. That is 2 Wood plus 1 helmet: 3 items in
        // 2 chests.
        var output = HostProcess.RunOnceChestsAreKept(world: StoreWorld, script: """
            config QuickStack.ExcludedItems $item_coal
            config QuickStack.ForcedItems $item_helmetleather
            aim full
            altuse
            inv
            chests
            """);

        // Aiming at a networked chest adds this alt-use hint; with QuickStack off only the plain
        // open hint shows, as the next test's last check confirms.
        Assert.Contains("[Left Shift + E] Store in network (items already there)", output);
        Assert.Contains("> altuse\n  top-left: Stone chest full\n  top-left: Wood chest full\n  centre: Stored 3 item(s) in 2 chest(s)\n", output);
        // The hotbar, the excluded coal, the worn helmet and the flint no chest holds stay; what
        // found no room is back in its slot.
        Assert.Contains("""
                0,0  Resin x5
                0,1  Wood x8
                1,1  Stone x4
                2,1  Coal x3
                3,1  Leather helmet x1 (400/400) [equipped]
                5,1  Flint x6
            """, output);
        // The full chest now sits at 50 Wood and its untouched 50 Stone.
        Assert.Contains("0,0  Wood x50\n    1,0  Stone x50", output);
        // The stored helmet takes a fresh slot 3,0 beside the one already there instead of
        // stacking onto it.
        Assert.Contains("0,0  Resin x5\n    1,0  Coal x5\n    2,0  Leather helmet x1 (400/400)\n    3,0  Leather helmet x1 (400/400)", output);
    }

    [Fact]
    public void QuickStack_Shortcut_NothingLeftToStore_RefusedChests_AndOff()
    {
        // Without the exclusion or the forced helmet, the first press stores the full chest's 2
        // Wood of room and all 3 Coal into chest2: 5 items in 2 chests.
        var output = HostProcess.RunOnceChestsAreKept(world: StoreWorld, script: """
            config Interaction.Shortcut F
            aim chest2
            shortcut
            shortcut
            goto faraway
            aim faraway
            altuse
            goto vault
            aim vault
            altuse
            goto full
            config QuickStack.Enabled false
            aim full
            altuse
            panel
            """);

        Assert.Contains("pressed F\n  top-left: Stone chest full\n  top-left: Wood chest full\n  centre: Stored 5 item(s) in 2 chest(s)", output);
        // The second press finds nothing left that fits, yet the full-chest notices are printed
        // again.
        Assert.Contains("pressed F\n  top-left: Stone chest full\n  top-left: Wood chest full\n  centre: Nothing to store", output);
        Assert.Contains("centre: This chest is not in a crafting station network", output);
        Assert.Contains("centre: You can't open this", output);
        // With QuickStack.Enabled false, alt-use on a networked chest prints nothing and panel
        // shows the chest itself.
        Assert.Contains("> aim full\n  hover: Small chest\n  [E] Open\n> altuse\n> panel\n  inventory screen open\n  container area: Small chest", output);
    }

    [Fact]
    public void NetworkPanel_OpensWithTheInventory_TakesAndStores_ClosesWithIt()
    {
        // Moves the Wood out of the network, takes the helmet to pack slot 5,2, stores the pack's
        // 4 Coal by selecting a coal slot and then a chest cell, and tries Resin, which no chest
        // holds.
        var output = HostProcess.RunOnceChestsAreKept(world: PanelWorld, script: """
            tab
            panel
            cell chest 1,0 move
            cell chest 0,1 select
            cell player 5,2 select
            cell player 1,1 select
            cell chest 3,3 select
            cell player 0,1 move
            wait 1
            panel
            inv
            chests
            tab
            panel
            """);

        // The chest count stands in the weight's place; each chest keeps one of each item back.
        Assert.Contains("""
              container area: Chest Network | weight 2
                chestnetwork_header0: Materials
                chestnetwork_header1: Armor and accessories
            """, output);
        // Wood 28 is 19 from a and 9 from b; Coal 4 is b's 5 less the one kept back.
        Assert.Contains("3 cells:\n    0,0  Coal 4\n    1,0  Wood 28\n    0,1  Bronze helmet \n", output);
        Assert.Contains("centre: Stored 4 item(s) in 1 chest(s)", output);
        Assert.Contains("centre: No chest of the network holds Resin", output);
        // After storing, b holds 9 Coal and offers 8; the Wood cell is gone because both chests
        // are down to their kept-back unit.
        Assert.Contains("1 cells:\n    0,0  Coal 8\n", output);
        Assert.Contains("0,0  Wood x28\n    0,1  Resin x6\n    5,2  Bronze helmet x1 (1000/1000)\n", output);
        Assert.Contains("a:\n  Wood chest (5x2, 1 stacks, weight 1):\n    0,0  Wood x1\n", output);
        Assert.Contains("0,0  Wood x1\n    1,0  Coal x9\n", output);
        // Cutting the output at the last save notice makes the closing panel report the final
        // thing before it.
        Assert.EndsWith("> panel\n  inventory screen closed", output[..output.LastIndexOf("World PanelWorld saved", StringComparison.Ordinal)].TrimEnd());
    }

    [Fact]
    public void NetworkPanel_Widens_NeverReplacesAChest_EmptyNetwork_NoNetwork_AndOff()
    {
        // Steps through the widen button before and after NetworkPanel.Wide, a chest opened
        // directly, the second workbench's empty network, a spot no workbench reaches, and home
        // again with the panel turned off.
        var output = HostProcess.RunOnceChestsAreKept(world: PanelWorld, script: """
            tab
            button chestnetwork_widen
            panel
            config NetworkPanel.Wide
            button chestnetwork_widen
            panel
            goto a
            open a
            panel
            hide
            goto 100,0,2
            tab
            panel
            tab
            goto 200,0,2
            tab
            panel
            tab
            goto 0,0,2
            config NetworkPanel.Enabled false
            tab
            panel
            """);

        Assert.Contains("  Text: > <\n", output);
        Assert.Contains("[NetworkPanel] Wide = True", output);
        // Searching only past the Wide notice keeps the earlier button text from matching.
        Assert.Contains("  Text: < >\n", output[output.IndexOf("[NetworkPanel] Wide = True", StringComparison.Ordinal)..]);
        // Opening chest a directly shows that chest, not the network panel.
        Assert.Contains("container area: Wood chest | weight 21\n", output);
        Assert.Contains("container area: Chest Network | weight 1\n    chestnetwork_empty: No item in the network", output);
        // Counts occurrences: the spot outside every network and the disabled panel each hide the
        // container area once.
        Assert.Equal(2, output.Split("container area hidden").Length - 1);
    }
}
