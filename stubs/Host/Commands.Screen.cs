// The inventory screen: opening and closing chests, the cells of its grids, the container area
// (a chest, or a panel the plug-in shows in its place), crafting at a station, repairing; and
// placing a piece with the hammer.
using System;
using System.Linq;
using TMPro;
using UnityEngine;

namespace ChestNetwork.Host;

internal static partial class Commands
{
    /// <summary>
    /// Works the inventory screen through InventoryGui's fields and the same click and button
    /// callbacks that input would reach, then lets a frame pass so the game and plug-in react. The
    /// listings read the texts the screen actually shows rather than the inventories behind them.
    /// </summary>
    [Command("open", "CHEST", "closes the inventory screen if open, aims at the chest and presses Use (walk near it first: it closes farther than 4 m)")]
    private static void Open(string[] args)
    {
        var target = Host.Find(args[0]);
        if (InventoryGui.IsVisible()) Host.Gui.Hide();
        Host.Player.m_hovering = target;
        Host.Press("e");
        Host.Frames(1);
        Host.Say(Host.Gui.IsContainerOpen() ? $"open: {Host.Gui.m_containerName.text}" : "no chest opened");
    }

    [Command("close", "", "closes the open chest (the inventory screen stays)")]
    private static void Close(string[] args)
    {
        Host.Gui.CloseContainer();
        Host.Frames(1);
    }

    [Command("hide", "", "closes the inventory screen (as Esc does)")]
    private static void Hide(string[] args)
    {
        Host.Gui.Hide();
        Host.Frames(1);
    }

    [Command("panel", "", "the inventory screen: the container area's name, weight and cells (the open chest or the plug-in's panel), the held item")]
    private static void Panel(string[] args)
    {
        var gui = Host.Gui;
        if (!InventoryGui.IsVisible())
        {
            Host.Say("inventory screen closed");
            return;
        }
        var station = Host.Player.GetCurrentCraftingStation();
        Host.Say("inventory screen open" + (station != null ? $" at {Localization.instance.Localize(station.m_name)}" : string.Empty));
        if (gui.m_dragItem != null) Host.Say($"holding {Host.Describe(gui.m_dragItem)} (amount {gui.m_dragAmount})");
        if (gui.m_splitDialog.gameObject.activeSelf) Host.Say($"split dialog: {gui.m_splitDialog.m_value}/{gui.m_splitDialog.m_maxValue}");
        if (!gui.m_container.gameObject.activeSelf)
        {
            Host.Say("container area hidden");
            return;
        }
        Host.Say($"container area: {gui.m_containerName.text} | weight {gui.m_containerWeight.text}");
        foreach (var text in gui.m_container.GetComponentsInChildren<TMP_Text>(false)
                     .Where(t => t.enabled && t.text.Length > 0 && t != gui.m_containerName && t != gui.m_containerWeight && !t.GetComponentInParent<InventoryElement>()))
            Host.Say($"  {text.gameObject.name}: {text.text}");
        var cells = gui.m_containerGrid.m_elements.Where(e => e && e.gameObject.activeInHierarchy).ToList();
        Host.Say($"{cells.Count} cells:");
        var inventory = gui.m_containerGrid.GetInventory();
        foreach (var cell in cells.Where(c => c.m_used))
        {
            var item = inventory?.GetItemAt(cell.m_pos.x, cell.m_pos.y);
            // The amount the player sees: the game's, or a plug-in's text over it (the game's hidden).
            var amount = string.Join(" ", cell.GetComponentsInChildren<TMP_Text>(false).Where(t => t.enabled && t.alpha > 0f && t.text.Length > 0).Select(t => t.text));
            Host.Say($"  {cell.m_pos.x},{cell.m_pos.y}  {(item != null ? Localization.instance.Localize(item.m_shared.m_name) : "?")} {amount}");
        }
    }

    [Command("button", "NAME", "clicks a button shown in the container area by its object's name: TakeAll, StackAll, the network panel's chestnetwork_widen")]
    private static void Button(string[] args)
    {
        var button = Host.Gui.m_container.GetComponentsInChildren<UnityEngine.UI.Button>(false).FirstOrDefault(b => b.gameObject.activeInHierarchy && b.gameObject.name == args[0])
            ?? throw new ArgumentException($"no button '{args[0]}' shown");
        button.onClick.Invoke();
        Host.Frames(1);
    }

    [Command("cell", "player|chest X,Y [select|move|split N|drop|right]", "acts on a cell of the player's grid or the container area: click (select, default), shift-click (move), split, drop, right-click")]
    private static void Cell(string[] args)
    {
        var gui = Host.Gui;
        var grid = args[0] == "player" ? gui.m_playerGrid : args[0] == "chest" ? gui.m_containerGrid : throw new ArgumentException("grid is player or chest");
        var xy = args[1].Split(',').Select(Int).ToArray();
        var pos = new Vector2i(xy[0], xy[1]);
        var gesture = args.Length > 2 ? args[2] : "select";
        switch (gesture)
        {
            case "right": grid.OnRightClick(pos); break;
            case "split":
                grid.OnLeftClick(pos, InventoryGrid.Modifier.Split);
                if (gui.m_splitDialog.gameObject.activeSelf)
                {
                    // The requested split amount is capped at the dialog's maximum before it is
                    // confirmed.
                    gui.m_splitDialog.m_value = Math.Min(Int(args[3]), gui.m_splitDialog.m_maxValue);
                    gui.OnSplitOk();
                }
                break;
            default:
                grid.OnLeftClick(pos, Enum.Parse<InventoryGrid.Modifier>(gesture, true));
                break;
        }
        Host.Frames(1);
        if (gui.m_dragItem != null) Host.Say($"holding {Host.Describe(gui.m_dragItem)} (amount {gui.m_dragAmount})");
    }

    [Command("dropout", "", "drops the held item outside the screen (on the ground)")]
    private static void DropOutside(string[] args)
    {
        Host.Gui.OnDropOutside();
        Host.Frames(1);
    }

    [Command("takeall", "", "presses Take all")]
    private static void TakeAll(string[] args)
    {
        Host.Gui.m_takeAllButton.onClick.Invoke();
        Host.Frames(1);
    }

    [Command("stackall", "", "presses Stack all")]
    private static void StackAll(string[] args)
    {
        Host.Gui.m_stackAllButton.onClick.Invoke();
        Host.Frames(1);
    }

    [Command("recipes", "[upgrade]", "the crafting side: the recipes on offer at the current station and the selected one's requirement rows")]
    private static void Recipes(string[] args)
    {
        var gui = Host.Gui;
        if (args.Length > 0) (args[0] == "upgrade" ? gui.m_tabUpgrade : gui.m_tabCraft).onClick.Invoke();
        gui.UpdateCraftingPanel();
        Host.Frames(1);
        Host.Say($"{gui.m_availableRecipes.Count} recipes{(gui.InUpradeTab() ? " to upgrade" : string.Empty)}:");
        foreach (var pair in gui.m_availableRecipes)
            Host.Say($"  {(pair == gui.m_selectedRecipe ? ">" : " ")} {pair.Recipe.m_item.name}{(pair.ItemData != null ? $" q{pair.ItemData.m_quality}→{pair.ItemData.m_quality + 1}" : string.Empty)}"
                     + $"  {(pair.CanCraft ? "can craft" : "missing materials")}");
        foreach (var row in gui.m_recipeRequirementList.Where(r => r.activeSelf))
            Host.Say($"  needs {row.transform.Find("res_name").GetComponent<TMP_Text>().text}: {row.transform.Find("res_amount").GetComponent<TMP_Text>().text}");
    }

    [Command("craft", "ITEM [N] [upgrade] [start]", "at the station in use: selects the item's recipe (N at once), presses Craft and waits the craft's time (`start`: doesn't wait; `wait` lets it pass)")]
    private static void Craft(string[] args)
    {
        var gui = Host.Gui;
        var upgrade = args.Contains("upgrade");
        (upgrade ? gui.m_tabUpgrade : gui.m_tabCraft).onClick.Invoke();
        gui.UpdateCraftingPanel();
        var pair = gui.m_availableRecipes.Find(p => string.Equals(p.Recipe.m_item.name, args[0], StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"no recipe for {args[0]} on offer here (see `recipes`)");
        gui.m_selectedRecipe = pair;
        var amount = args.Length > 1 && int.TryParse(args[1], out var n) ? n : 1;
        gui.m_multiCrafting = amount > 1;
        gui.m_multiCraftAmount = amount;
        Host.Frames(1);
        gui.m_craftButton.onClick.Invoke();
        if (args.Contains("start")) return;
        // Waits at most 200 frames while the craft timer runs or the screen stays open; the "10 s"
        // message below rests on that frame count.
        for (var i = 0; i < 200 && gui.m_craftTimer >= 0f && InventoryGui.IsVisible(); i++) Host.Frames(1);
        // Multi-crafting is reset so that a later craft starts again from a single item.
        gui.m_multiCrafting = false;
        gui.m_multiCraftAmount = 1;
        if (gui.m_craftTimer >= 0f) Host.Say("still crafting after 10 s");
    }

    [Command("repair", "[all]", "presses the repair button at the station in use; `all` holds left Shift (AltPlace)")]
    private static void Repair(string[] args)
    {
        var shift = Host.Control("leftShift");
        if (args.Length > 0 && args[0] == "all")
        {
            shift.Press();
            Host.Frames(1);
        }
        Host.Gui.m_repairButton.onClick.Invoke();
        Host.Frames(1);
        shift.Release();
    }

    [Command("place", "PIECE X,Y,Z [NAME]", "closes the inventory screen if open, chooses the piece with the hammer and places it there (left mouse button), named NAME (or PIECE1, PIECE2...)")]
    private static void Place(string[] args)
    {
        var player = Host.Player;
        if (InventoryGui.IsVisible()) Host.Gui.Hide();
        var prefab = Host.World.Prefab(args[0]);
        var at = Parse.Vector(args[1]);
        var name = args.Length > 2 ? args[2] : args[0] + (Host.World.Pieces.Count(p => p.Prefab == prefab.name) + 1);
        player.m_selectedPiece = prefab.GetComponent<Piece>();
        player.m_placePosition = at;
        Host.Frames(5); // the ghost stands a moment, as the player aims it (a quarter second)
        Host.Say(player.m_placeAllowed ? "the build menu allows it" : "the build menu shows it missing requirements");
        // A piece counts as placed only if an instance of that prefab stands within 1 cm of the
        // spot after the click and none stood there before.
        bool There() => ZNetScene.instance.m_instances.Values.Any(v => v && Utils.GetPrefabName(v.gameObject) == prefab.name && Vector3.Distance(v.transform.position, at) < 0.01f);
        var before = There();
        Host.Press("mouse/leftButton");
        player.m_selectedPiece = null;
        if (!before && There())
        {
            Host.Placed.Add(new World.Placed(name, prefab.name, at));
            Host.World.Pieces.Add(Host.Placed[^1]);
            Host.Say($"placed {name}");
        }
        else Host.Say("nothing placed");
    }
}
