// Stand-in for the game's saved inventory screen (the widgets under InventoryGui): built once when
// the screen is made. The element prefab of the grids (icon, amount, equipped mark, key binding
// hint) waits inactive under "templates".
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Widgets;

public static class InventoryGuiLayout
{
    /// <summary>
    /// The game loads this screen from its assets. This stub builds it in code, with fixed sizes
    /// and places and only the children named here.
    /// </summary>
    public static void Build(InventoryGui gui)
    {
        var root = gui.transform;
        var templates = Rect("templates", root, 0f, 0f, 0f, 0f);
        templates.gameObject.SetActive(false);
        var element = Rect("element", templates, 0f, 0f, 64f, 64f);
        var cell = element.gameObject.AddComponent<InventoryElement>();
        cell.m_icon = Control<Image>("icon", element, 0f, 0f, 64f, 64f);
        cell.m_amount = Text("amount", element, string.Empty, 0f, -20f, 64f, 20f);
        cell.m_equiped = Control<Image>("equiped", element, -24f, 24f, 12f, 12f);
        Text("binding", element, string.Empty, -20f, 24f, 20f, 16f).enabled = false;
        var tooltip = Rect("InventoryTooltip", templates, 0f, 0f, 300f, 100f).gameObject;

        gui.m_playerGrid = Grid("PlayerGrid", root, element.gameObject, -300f, -200f);

        gui.m_container = Rect("Container", root, -300f, 200f, 600f, 300f);
        gui.m_containerName = Text("container_name", gui.m_container, string.Empty, 0f, 130f, 400f, 30f);
        var weight = Rect("Weight", gui.m_container, 250f, 130f, 80f, 30f);
        Control<Image>("weight_icon", weight, -20f, 0f, 24f, 24f);
        gui.m_containerWeight = Text("weight_text", weight, "0", 20f, 0f, 40f, 30f);
        gui.m_containerGrid = Grid("ContainerGrid", gui.m_container, element.gameObject, 0f, -20f);
        gui.m_containerGrid.m_scrollbar = Control<Scrollbar>("Scrollbar", gui.m_container, 290f, -20f, 10f, 240f);
        gui.m_takeAllButton = Button("TakeAll", gui.m_container, "Take all", -100f, -160f);
        gui.m_stackAllButton = Button("StackAll", gui.m_container, "Place stacks", 100f, -160f);
        gui.m_container.gameObject.SetActive(false);

        // Beside the container with room between them, where a wider container can grow.
        gui.m_crafting = Rect("Crafting", root, 600f, 0f, 500f, 700f);
        gui.m_tabCraft = Button("TabCraft", gui.m_crafting, "Craft", -100f, 320f);
        gui.m_tabUpgrade = Button("TabUpgrade", gui.m_crafting, "Upgrade", 100f, 320f);
        gui.m_craftButton = Button("CraftButton", gui.m_crafting, "Craft", 0f, -300f);
        gui.m_craftButton.gameObject.AddComponent<UITooltip>().m_tooltipPrefab = tooltip;
        gui.m_repairButton = Button("RepairButton", gui.m_crafting, "Repair", -200f, 320f);
        gui.m_recipeRequirementList = new GameObject[4];
        for (var i = 0; i < 4; i++)
        {
            var row = Rect("req" + i, gui.m_crafting, -150f + i * 100f, -200f, 90f, 90f);
            Control<Image>("res_icon", row, 0f, 10f, 48f, 48f);
            Text("res_name", row, string.Empty, 0f, -30f, 90f, 20f);
            Text("res_amount", row, string.Empty, 30f, -10f, 40f, 20f);
            gui.m_recipeRequirementList[i] = row.gameObject;
        }

        gui.m_uiGroups = new[]
        {
            gui.m_playerGrid.gameObject.AddComponent<UIGroupHandler>(),
            gui.m_containerGrid.gameObject.AddComponent<UIGroupHandler>(),
            gui.m_crafting.gameObject.AddComponent<UIGroupHandler>(),
            gui.m_repairButton.gameObject.AddComponent<UIGroupHandler>(),
        };

        var split = Rect("SplitDialog", root, 0f, 0f, 300f, 150f);
        gui.m_splitDialog = split.gameObject.AddComponent<SplitDialog>();
        gui.m_splitDialog.m_okButton = Button("Ok", split, "OK", 0f, -50f);
        split.gameObject.SetActive(false);
    }

    private static InventoryGrid Grid(string name, Transform parent, GameObject elementPrefab, float x, float y)
    {
        var grid = Control<InventoryGrid>(name, parent, x, y, 600f, 240f);
        grid.m_elementPrefab = elementPrefab;
        grid.m_gridRoot = Rect("Root", grid.transform, 0f, 0f, 600f, 240f);
        return grid;
    }

    /// <summary>A button with its label and a gamepad hint.</summary>
    private static Button Button(string name, Transform parent, string label, float x, float y)
    {
        var button = Control<Button>(name, parent, x, y, 160f, 40f);
        Text("Text", button.transform, label, 0f, 0f, 160f, 40f);
        var pad = Control<UIGamePad>("gamepad", button.transform, -90f, 0f, 20f, 20f);
        pad.m_hint = Text("KeyHint", pad.transform, "X", 0f, 0f, 20f, 20f).gameObject;
        return button;
    }

    private static TextMeshProUGUI Text(string name, Transform parent, string text, float x, float y, float width, float height) =>
        Widgets.Text(name, parent, text, x, y, width, height, 18f);
}
