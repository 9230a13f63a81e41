namespace ChestNetwork.Host.Tests;

/// <summary>Through the host: dressing an empty armor stand from the inventory and the
/// network's chests, swapping armor with a dressed stand, and the stand's panel. Each script first
/// lets the server take its network's chests into keeping (a piece from a chest is credited there).</summary>
public class ArmorTests
{
    /// <summary>A workbench's network with a chest of bronze armor and an empty stand; a stand of
    /// another player behind his ward. The player wears leather helmet and tunic, holds leather pants
    /// and a cape in the inventory and a club in the hotbar.</summary>
    private const string World = """
        world Armory 7
        player Tester 1001 0,0,6
        item Wood "Wood" stack=50
        item Club "Club" type=OneHandedWeapon durability=100
        item HelmetLeather "Leather helmet" type=Helmet durability=400 set=leather
        item ArmorLeatherChest "Leather tunic" type=Chest durability=400 set=leather
        item ArmorLeatherLegs "Leather pants" type=Legs durability=400 set=leather
        item CapeDeerHide "Deer hide cape" type=Shoulder durability=400
        item HelmetBronze "Bronze helmet" type=Helmet durability=1000 armor=8
        item ArmorBronzeChest "Bronze plate cuirass" type=Chest durability=1000 armor=8
        item ArmorBronzeLegs "Bronze plate leggings" type=Legs durability=1000 armor=8
        piece workbench "Workbench" workbench
        piece chest "Wood chest" chest
        piece stand "Armor stand" stand slots=Helmet,Chest,Legs,Shoulder,Utility,HandRight,HandLeft
        piece ward "Ward" ward radius=4
        put bench workbench 0,0,0
        put chest chest 2,0,1 items=HelmetBronze,ArmorBronzeChest,ArmorBronzeLegs,Wood:20
        put stand stand 0,0,5
        put ward ward 10,0,10 creator=2002 on
        put warded stand 9,0,11 creator=2002
        inv HelmetLeather 1 at=0,2 equip
        inv ArmorLeatherChest 1 at=1,2 equip
        inv ArmorLeatherLegs 1 at=2,2
        inv CapeDeerHide 1 at=3,2
        inv Club 1 at=4,0
        word piece_container_open "Open"
        word piece_itemstand_take "Take"
        word piece_itemstand_empty "Empty"
        word msg_privatezone "This area is protected"
        word inventory_full "Inventory full"
        word inventory_takeall "Take all"

        """;

    private static string Run(string script, string extra = "") => HostProcess.RunOnceChestsAreKept(script, World + extra);

    private const string Dress = "aim stand.helmet\naltuse\n";

    [Fact]
    public void DressAnEmptyStand_WithTheBestSetFromChestsAndInventory()
    {
        var output = Run(Dress + "stand stand\nchest chest\ninv\n");

        Assert.Contains("[Left Shift + E] Dress the stand", output);
        // Bronze covers three free slots, leather (pants, cape) two: bronze is the set; the cape
        // has no rival for its slot, the pants stay.
        Assert.Contains("Helmet    HelmetBronze\n  Chest     ArmorBronzeChest\n  Legs      ArmorBronzeLegs\n  Shoulder  CapeDeerHide\n", output);
        Assert.Contains("Wood chest (5x2, 1 stacks", output);
        Assert.Contains("2,2  Leather pants", output);
        Assert.DoesNotContain("Deer hide cape x1", output);
    }

    [Theory]
    [InlineData("false", "altuse", "centre: No armor found")]
    [InlineData("true", "shortcut", "Helmet    HelmetBronze")]
    public void DressingTakesNothingFromTheHotbar_UnlessTakeFromHotbar(string hotbar, string key, string expected)
    {
        // Take all puts the stand's pieces into the first free cells, the hotbar row; the pants go
        // on and come back the same way: then all armor is in the hotbar.
        var output = Run(Dress + "use\ntakeall\ncell player 2,2 move\ntakeall\nhide\ninv\n"
                         + $"config ArmorStand.TakeFromHotbar {hotbar}\nconfig Interaction.Shortcut F\n{key}\nstand stand\n");

        Assert.Contains("0,0  Bronze helmet", output);
        Assert.Contains("5,0  Leather pants", output);
        Assert.Contains(expected, output);
    }

    [Fact]
    public void SwapWithADressedStand_WornArmorGoesOn_TheStandsIsEquipped()
    {
        var output = Run(Dress + "aim stand.chest\naltuse\nstand stand\ninv\n");

        Assert.Contains("[Left Shift + E] Swap armor", output);
        Assert.Contains("Helmet    HelmetLeather\n  Chest     ArmorLeatherChest\n  Legs      -\n  Shoulder  -\n", output);
        Assert.Contains("wears: Bronze helmet, Bronze plate cuirass, Bronze plate leggings", output);
    }

    [Theory]
    [InlineData(26, "HandRight -", "Club x1")]
    [InlineData(27, "centre: Inventory full", "HandRight Club")]
    public void SwapNeedsRoomForTheStandsExtraPieceAndWeapons(int woodStacks, string expected, string alsoExpected)
    {
        // The club goes onto the stand's hand through the panel; the swap then brings four pieces
        // (bronze and the cape) for two and the club back: three free cells needed.
        var cells = Enumerable.Range(0, 32).Select(i => (x: i % 8, y: i / 8))
            .Where(c => c != (0, 2) && c != (1, 2) && c != (2, 2) && c != (3, 2) && c != (4, 0)).Take(woodStacks);
        var output = Run(Dress + "use\ncell player 4,0 move\nhide\nstand stand\naim stand.chest\naltuse\nstand stand\ninv\n",
            string.Concat(cells.Select(c => $"inv Wood 50 at={c.x},{c.y}\n")));

        Assert.Contains("HandRight Club", output);
        Assert.Contains(expected, output[output.LastIndexOf("> altuse", StringComparison.Ordinal)..]);
        Assert.Contains(alsoExpected, output[output.LastIndexOf("> stand stand", StringComparison.Ordinal)..]);
    }

    [Fact]
    public void ThePanel_PlacesAndTakesPieces_ClosesWithTheInventory_AndAWardRefusesIt()
    {
        var output = Run("patches\naim stand.helmet\nuse\npanel\ncell player 3,2\ncell chest 3,0\ncell player 2,2 move\n"
                         + "stand stand\ncell chest 3,0\ncell player 7,3\ninv\nstand stand\nhide\npanel\n"
                         + "goto warded\naim warded.helmet\nuse\npanel\n");

        // One handler per gesture and one refusal of the stand's ownership request.
        Assert.Contains("InventoryGui.OnSelectedItem: 1 prefix\n", output);
        Assert.Contains("ArmorStand.RPC_RequestOwn: 1 prefix\n", output);
        Assert.Contains("[E] Open", output);
        Assert.Contains("container area: Armor stand | weight 0\n    Text: Take all\n    KeyHint: X\n  7 cells:\n", output);
        Assert.Contains("Legs      ArmorLeatherLegs\n  Shoulder  CapeDeerHide\n", output);
        Assert.Contains("7,3  Deer hide cape", output);
        Assert.Contains("Legs      ArmorLeatherLegs\n  Shoulder  -\n", output);
        Assert.Contains("> hide\n> panel\n  inventory screen closed", output);
        Assert.Contains("> use\n  centre: This area is protected\n> panel\n  inventory screen closed", output);
    }

    [Fact]
    public void ThePanel_RefusesAPieceTheSlotDoesNotTake_AndUseTakesOffWhenOpenOnUseIsOff()
    {
        var output = Run("aim stand.helmet\nuse\ncell player 3,2\ncell chest 1,0\nstand stand\ninv\nhide\n"
                         + Dress + "config ArmorStand.OpenOnUse false\nuse\npanel\nstand stand\ndrops\n");

        Assert.Contains("Helmet    -\n  Chest     -\n  Legs      -\n  Shoulder  -\n", output);
        Assert.Contains("3,2  Deer hide cape", output);
        // Off, Use is the game's: the aimed slot's piece is taken off and dropped.
        Assert.Contains("> panel\n  inventory screen closed", output);
        Assert.Contains("Helmet    -\n  Chest     ArmorBronzeChest\n", output);
        Assert.Contains("Bronze helmet x1", output[output.LastIndexOf("> drops", StringComparison.Ordinal)..]);
    }
}
