using System.Collections.Generic;
using System.Globalization;
using ChestNetwork.Core.Panel;
using ChestNetwork.Plugin.Interaction;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ChestNetwork.Plugin.Panel;

/// <summary>
/// How the network panel is drawn over the game's own container panel:
/// headers, per-cell counts, the weight counter turned into a chest counter,
/// and the widen control.
///
/// The panel is one wide grid of cells, not the game's one column. Every cell
/// is a real inventory element wired for every click the game knows -
/// pointer, drag, keyboard - so placing, splitting, dragging across levels
/// and the controller flow all work exactly as they do on any chest. Only
/// the position of a cell and what is drawn on it are this mod's.
/// </summary>
internal static class NetworkPanelLook
{
    #region headers and counts
    /// <summary>
    /// The colour of the category headers.
    /// </summary>
    private static readonly Color HeaderColor = new Color(1f, 0.73f, 0.32f, 1f);

    private const string HeaderName = "chestnetwork_header";

    private static readonly Dictionary<PanelCategory, string> Titles =
        new()
        {
            [PanelCategory.Materials] = "$chestnetwork_category_materials",
            [PanelCategory.ToPrepare] = "$chestnetwork_category_to_prepare",
            [PanelCategory.Food] = "$chestnetwork_category_food",
            [PanelCategory.MeadsAndPotions] = "$chestnetwork_category_meads",
            [PanelCategory.Ammo] = "$chestnetwork_category_ammo",
            [PanelCategory.Weapons] = "$chestnetwork_category_weapons",
            [PanelCategory.Armor] = "$chestnetwork_category_armor",
            [PanelCategory.Tools] = "$chestnetwork_category_tools",
            [PanelCategory.Trophies] = "$chestnetwork_category_trophies",
            [PanelCategory.Fish] = "$chestnetwork_category_fish",
            [PanelCategory.Misc] = "$chestnetwork_category_misc",
        };

    /// <summary>
    /// Headers are made once and reused by index on later decorations. Ones beyond what a layout
    /// needs are hidden, not destroyed. Only Closed destroys them.
    /// </summary>
    private static readonly List<TMP_Text> Headers = new();
    private static TMP_Text? s_empty;

    private static readonly List<TMP_Text> Counts = new();

    /// <summary>The game's amounts, turned off while our counts stand in.</summary>
    private static readonly List<(TMP_Text Amount, float Alpha)> HiddenAmounts = new();

    private const string CountName = "chestnetwork_count";

    /// <summary>
    /// The layout last drawn on the remembered cells. The check is by reference, so a new layout
    /// object redraws even when its content is equal.
    /// </summary>
    private static NetworkPanelLayout? s_decorated;

    /// <summary>
    /// Which cells the remembered counts belong to. The game builds its cells
    /// once and keeps them for as long as the panel lives, opening the same
    /// container every time, so the order is the same from one open to the
    /// next - unless the layout changes (Better Chests moves the crafting
    /// panel, which changes the room), in which case the cells are rebuilt
    /// and the counts with them.
    /// </summary>
    private static InventoryElement? s_firstCell;

    /// <summary>
    /// The number of cells the remembered counts were made for. Together with the first cell, this
    /// tells a rebuilt grid from the same one.
    /// </summary>
    private static int s_cells;
    #endregion

    #region the open panel

    /// <summary>
    /// The panel just opened: put it where it belongs, show the network's
    /// contents in it, and watch the layout for as long as it stays open.
    /// </summary>
    public static void Opened(InventoryGui gui) => ContainerPanelLook.Opened(gui, hideTakeAll: true);

    /// <summary>The panel closed: let it go back to being the game's.</summary>
    public static void Closed(InventoryGui gui)
    {
        // The null check skips a header whose object Unity has already destroyed.
        foreach (var header in Headers)
        {
            if (header != null)
            {
                Object.Destroy(header.gameObject);
            }
        }

        Headers.Clear();
        Destroy(ref s_empty);

        if (s_widen != null)
        {
            Object.Destroy(s_widen.gameObject);
        }

        s_widen = null;
        s_widenLabel = null;
        s_widenTooltip = null;
        // Restoring here destroys the counts this mod added and gives the game's amounts back
        // their alpha.
        ForgetCells(restore: true);
        RestoreCounter(gui);
        ContainerPanelLook.Closed(gui);
    }

    /// <summary>
    /// Turn the game's panel into the network's, with a layout already worked
    /// out by <see cref="PanelLayoutPlanner" />.
    /// </summary>
    public static void Decorate(InventoryGui gui, NetworkPanelLayout layout, int chests)
    {
        gui.m_containerName.text = "Chest Network";

        Counter(gui, chests);

        // The widen control is built once per opening and destroyed in Closed. If it could not be
        // built, this is tried again on every decoration.
        if (s_widen == null)
        {
            s_widen = WidenButton(gui);
        }

        var grid = gui.m_containerGrid;
        var first = grid.m_elements.Count > 0 ? grid.m_elements[0] : null;

        // The game keeps the same cells from one open to the next only while
        // the layout stays.
        if (first != s_firstCell || grid.m_elements.Count != s_cells)
        {
            ForgetCells(restore: false);
            s_firstCell = first;
            s_cells = grid.m_elements.Count;
        }
        else if (ReferenceEquals(layout, s_decorated))
        {
            // The same layout on the same cells is already drawn.
            return;
        }

        s_decorated = layout;
        var step = grid.m_elementSpace;
        // A null entry means no cell of this layout lands there, and that cell goes back to the
        // game's position.
        var placed = new Vector2?[grid.m_elements.Count];

        for (var i = 0; i < layout.Cells.Count; i++)
        {
            var cell = layout.Cells[i];
            // The index is row-major. With Width 8, X 3 and Y 2, the cell is element 19. A cell
            // past the grid's last element is skipped.
            var at = cell.Y * layout.Width + cell.X;
            if (at >= placed.Length)
            {
                continue;
            }

            // Items and Cells run in parallel: the item at i is drawn in the cell at i.
            var item = layout.Items[i];
            var element = grid.m_elements[at];
            // Left and Top count cells, and step turns them into the grid's spacing. With Left 2
            // and step 70, x is 140. Y is negated so rows go down from the top edge.
            placed[at] = new Vector2(cell.Left * step, -cell.Top * step);

            var amount = Count(element, at);
            // A single piece that cannot stack shows no number. Its count is still made, so the
            // game's own amount stays hidden either way.
            amount.enabled = item.Units > 1 || item.MaxStack > 1;
            if (amount.enabled)
            {
                amount.text = item.Units.ToString("N0", CultureInfo.CurrentCulture);
            }
        }

        // The cells this layout does not use go where the game put them,
        // however far that is, and carry none of our decoration.
        for (var i = 0; i < placed.Length; i++)
        {
            ContainerPanelLook.Place(grid.m_elements[i], placed[i]);
        }

        for (var i = 0; i < layout.Headers.Count; i++)
        {
            var header = Header(gui, i);
            header.gameObject.SetActive(true);
            // Every category a layout puts in a header needs an entry in Titles, or this lookup
            // throws.
            header.text = Localization.instance.Localize(Titles[layout.Headers[i].Category]);
            ((RectTransform)header.transform).anchoredPosition =
                new Vector2(4, -layout.Headers[i].Top * step);
        }

        // Headers left over from a longer layout are hidden, not destroyed.
        for (var i = layout.Headers.Count; i < Headers.Count; i++)
        {
            Headers[i].gameObject.SetActive(false);
        }

        // The empty message shows only when the layout holds no items at all.
        Empty(gui).gameObject.SetActive(layout.Items.Count == 0);
    }

    /// <summary>
    /// The amount on top of an item's own, kept from one open to the next.
    /// </summary>
    private static TMP_Text Count(InventoryElement element, int index)
    {
        // Padding with nulls lets a count be stored at its cell's index. Slots fill only as cells
        // are drawn.
        while (Counts.Count <= index)
        {
            Counts.Add(null!);
        }

        var count = Counts[index];
        if (count == null)
        {
            var amount = element.m_amount;
            // The copy is a sibling of the game's amount, under the same parent, so it sits where
            // the amount sits.
            var copy = Object.Instantiate(amount.gameObject, amount.transform.parent);
            copy.name = CountName;
            copy.SetActive(true);
            count = copy.GetComponent<TMP_Text>();
            // The count takes no raycasts, so clicks reach the cell beneath it.
            count.raycastTarget = false;
            // The game's amount is hidden by alpha, not disabled, and its own alpha is recorded so
            // ForgetCells can put it back.
            HiddenAmounts.Add((amount, amount.alpha));
            amount.alpha = 0;
            Counts[index] = count;
        }

        return count;
    }

    /// <summary>Let go of the remembered cells, and the game's amounts back.</summary>
    private static void ForgetCells(bool restore)
    {
        // Without restore, the lists are only cleared. Copies made on earlier cells are not
        // destroyed here.
        if (restore)
        {
            foreach (var count in Counts)
            {
                if (count != null)
                {
                    Object.Destroy(count.gameObject);
                }
            }

            foreach (var (amount, alpha) in HiddenAmounts)
            {
                if (amount != null)
                {
                    amount.alpha = alpha;
                }
            }
        }

        Counts.Clear();
        HiddenAmounts.Clear();
        // Clearing these makes the next Decorate redraw from scratch.
        s_decorated = null;
        s_firstCell = null;
        s_cells = 0;
    }
    #endregion

    #region the counter

    private const string ChestPiece = "piece_chest_wood";
    private const string WeightIcon = "weight_icon";

    private static Image? s_weightIcon;
    private static Sprite? s_weightSprite;
    private static bool s_weightRaycast;
    private static Color s_weightColor;
    private static Material? s_weightMaterial;

    private static UITooltip? s_counterTooltip;
    private static bool s_counterRaycast;
    private static bool s_counterDone;

    /// <summary>
    /// The weight counter as a chest counter: the chests in the network, and
    /// what they weigh together - the descriptor and the stack total this mod
    /// already shows, each item at its own natural stack. The icon beside it
    /// becomes a chest and says what the number is.
    /// </summary>
    private static void Counter(InventoryGui gui, int chests)
    {
        var counter = gui.m_containerWeight;
        // The text is rewritten on every call, before the once-per-opening check.
        counter.text = ChestCount.Format(chests);

        // The icon and the hover are settled once per opening, not on every
        // refresh - the counter text is rewritten often - so the icon goes
        // back to it when the panel closes.
        if (s_counterDone)
        {
            return;
        }

        s_counterDone = true;
        s_weightIcon = BesideImage(counter);

        var chest = ChestIcon();
        if (s_weightIcon != null && chest != null)
        {
            // The sprite, raycast, colour and material are saved so RestoreCounter can put the
            // icon back exactly.
            s_weightSprite = s_weightIcon.sprite;
            s_weightRaycast = s_weightIcon.raycastTarget;
            s_weightColor = s_weightIcon.color;
            s_weightMaterial = s_weightIcon.material;
            s_weightIcon.sprite = chest;
            // With no material and a white tint, the chest sprite shows in its own colours.
            s_weightIcon.material = null;
            s_weightIcon.color = Color.white;
            // The icon takes raycasts so that it carries the hover.
            s_weightIcon.raycastTarget = true;
        }
        else
        {
            // If the icon or the chest sprite is missing, the icon is left untouched. Nulling it
            // keeps RestoreCounter from writing to it.
            s_weightIcon = null;
        }

        // The same hover, two ways to it: the chest beside the counter, and
        // the counter itself.
        s_counterTooltip = Tooltip(gui, counter.gameObject, "$chestnetwork_panel_chests");
        if (s_counterTooltip != null)
        {
            // The counter's raycast setting is saved only when a tooltip was added, because only
            // then does RestoreCounter put it back.
            s_counterRaycast = counter.raycastTarget;
            counter.raycastTarget = true;
        }
    }

    /// <summary>The same hover an item gets on an ordinary chest.</summary>
    private static UITooltip? Tooltip(InventoryGui gui, GameObject target, string token) =>
        GameTooltip.Add(gui, target, Localization.instance.Localize(token));

    private static void RestoreCounter(InventoryGui? gui)
    {
        if (s_weightIcon != null)
        {
            s_weightIcon.sprite = s_weightSprite;
            s_weightIcon.raycastTarget = s_weightRaycast;
            s_weightIcon.color = s_weightColor;
            s_weightIcon.material = s_weightMaterial;
        }

        s_weightIcon = null;
        s_weightSprite = null;
        s_weightMaterial = null;
        s_counterDone = false;

        if (s_counterTooltip != null)
        {
            // With no gui, the counter's raycast cannot be reached, and only the tooltip goes.
            if (gui != null)
            {
                gui.m_containerWeight.raycastTarget = s_counterRaycast;
            }

            // Only the tooltip component is destroyed; the counter's own object stays.
            Object.Destroy(s_counterTooltip);
        }

        s_counterTooltip = null;
    }

    /// <summary>The weight icon beside the counter, wherever the game parented it.</summary>
    private static Image? BesideImage(TMP_Text counter)
    {
        var parent = counter.transform.parent;
        // The icon is a sibling named weight_icon under the counter's parent. The result is null
        // when there is no parent or no such child.
        var icon = parent != null ? parent.Find(WeightIcon) : null;
        return icon != null ? icon.GetComponent<Image>() : null;
    }

    /// <summary>The chest's own icon, from its prefab, if it is there.</summary>
    private static Sprite? ChestIcon()
    {
        // With no scene instance or no such prefab, there is no chest sprite, and the counter
        // keeps its own icon.
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(ChestPiece) : null;
        var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
        return piece != null ? piece.m_icon : null;
    }
    #endregion

    #region the widen control

    private const string WidenName = "chestnetwork_widen";
    private const string WidenLabel = "< >";
    private const string NarrowLabel = "> <";

    /// <summary>
    /// The crafting panel is this wide, beside the container panel. Folding it
    /// in costs this much - the panel width, what it stands off from the
    /// background and what it covers over it - beyond the room it does not
    /// need.
    /// </summary>
    private const float CraftingMargin = 90f;

    private static Button? s_widen;
    private static TMP_Text? s_widenLabel;
    private static UITooltip? s_widenTooltip;

    /// <summary>Whether the panel is showing the crafting panel too, left as it was.</summary>
    private static bool s_wide;

    /// <summary>
    /// A control for folding the game's own crafting panel into the network
    /// panel - the one part of the game's layout that is put back together
    /// with this mod's, unless asked. It sits at the panel's own edge: the
    /// first step into the greater panel, not a decoration on the title.
    /// </summary>
    private static Button WidenButton(InventoryGui gui)
    {
        if (gui.m_stackAllButton == null)
        {
            // Returning null leaves s_widen unset, so the next decoration tries again.
            return null!;
        }

        var copy = Object.Instantiate(gui.m_stackAllButton.gameObject, gui.m_container);
        copy.name = WidenName;

        // The copy keeps the gamepad bindings of the button it copies, but not
        // the hint - which belongs to the hover tooltip it also copies. Both
        // are taken off: this panel's one way to the control is the mouse, and
        // its tooltip is the mod's, which the game's refresh leaves alone.
        foreach (var gamePad in copy.GetComponentsInChildren<UIGamePad>(true))
        {
            if (gamePad.m_hint != null)
            {
                Object.Destroy(gamePad.m_hint);
            }

            Object.Destroy(gamePad);
        }

        var rect = (RectTransform)copy.transform;
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1);

        // At the game's one-column panel's right edge, which is where the
        // crafting panel begins. The pivot centres the button on that corner,
        // so the image can be the game's own size - its sprite is sliced, and
        // resizing it up would make one button out of several, each scaled on
        // its own.
        rect.pivot = new Vector2(0.5f, 0.5f);
        // 38 by 26 is the size the sliced sprite is drawn at.
        rect.sizeDelta = new Vector2(38f, 26f);
        var half = gui.m_containerName.preferredWidth / 2f;
        // The x offset is half the title's preferred width plus 30. A 160-wide title puts the
        // button 110 right of centre, level with the title.
        rect.anchoredPosition = new Vector2(half + 30f, ((RectTransform)gui.m_containerName.transform).anchoredPosition.y);

        s_widenLabel = copy.GetComponentInChildren<TMP_Text>(true);
        s_widenTooltip = Tooltip(gui, copy, "$chestnetwork_panel_widen");

        var button = copy.GetComponent<Button>();
        // The listeners copied from the stack-all button are dropped, so a click only toggles the
        // width.
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(NetworkPanel.ToggleWide);
        copy.SetActive(true);

        // s_wide outlives Closed, so a new control starts pointing the way the panel was left.
        SetWide(s_wide);
        return button;
    }

    /// <summary>Which way the folding control points and what it offers.</summary>
    public static void SetWide(bool wide)
    {
        // This is stored even while no control exists, so one built later takes it up.
        s_wide = wide;

        if (s_widenLabel != null)
        {
            s_widenLabel.text = wide ? NarrowLabel : WidenLabel;
        }

        if (s_widenTooltip != null)
        {
            s_widenTooltip.m_text = Localization.instance.Localize(
                wide ? "$chestnetwork_panel_narrow" : "$chestnetwork_panel_widen");
        }
    }

    /// <summary>
    /// The room to the right of the panel the mod draws, left over when the
    /// crafting panel sits by it - negative when it would have to be drawn
    /// over. The panel the game means, not this mod's window.
    /// </summary>
    public static float SpareSpace(InventoryGui gui)
    {
        var corners = new Vector3[4];

        gui.m_container.GetWorldCorners(corners);
        var containerRight = corners[0].x;

        gui.m_crafting.GetWorldCorners(corners);
        var craftingLeft = corners[0].x;

        // The distance is in world units. Dividing by the panel's scale puts it in panel units:
        // 900 at scale 1.5 is 600. The game's panel width and the 90 margin then come off that.
        var scale = gui.m_container.lossyScale.x;
        // This also catches a NaN scale. No usable scale reports no spare room.
        if (!(scale > 0f))
        {
            return 0f;
        }

        return (craftingLeft - containerRight) / scale - ContainerPanelLook.NormalWidth - CraftingMargin;
    }
    #endregion

    #region helpers

    /// <summary>A text of the panel's own styling, cloned from its container name.</summary>
    private static TMP_Text Header(InventoryGui gui, int index)
    {
        while (Headers.Count <= index)
        {
            // Each header gets its index in its name and sits under the grid root beside the
            // cells.
            var header = Text(gui.m_containerName, gui.m_containerGrid.m_gridRoot, HeaderName + Headers.Count);
            header.color = HeaderColor;
            header.fontSize = 15;
            header.alignment = TextAlignmentOptions.BottomLeft;

            // Anchored to the panel's top edge, the height of the title.
            var rect = (RectTransform)header.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.pivot = new Vector2(0, 1);
            Headers.Add(header);
        }

        return Headers[index];
    }

    /// <summary>The empty-network message, shown where the grid is.</summary>
    private static TMP_Text Empty(InventoryGui gui)
    {
        if (s_empty == null)
        {
            s_empty = Text(gui.m_containerName, gui.m_containerGrid.m_gridRoot, "chestnetwork_empty");
            s_empty.fontSize = 14;
            s_empty.alignment = TextAlignmentOptions.Center;

            // Beneath the header band, in the panel's own width - centered on
            // the whole panel, under the name.
            var rect = (RectTransform)s_empty.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1);
            rect.pivot = new Vector2(0.5f, 1);
            // 8 below the top edge, centred on the grid.
            rect.anchoredPosition = new Vector2(0, -8f);
            s_empty.text = Localization.instance.Localize("$chestnetwork_panel_empty");
        }

        return s_empty;
    }

    /// <summary>A copy of the panel's own text, styled no wider than the column.</summary>
    private static TMP_Text Text(TMP_Text template, Transform parent, string name)
    {
        var copy = Object.Instantiate(template.gameObject, parent);
        copy.name = name;
        copy.SetActive(true);

        var text = copy.GetComponent<TMP_Text>();
        text.raycastTarget = false;
        // With no wrap and overflow, a long text runs past the 320-wide box instead of breaking
        // onto a second line.
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;
        ((RectTransform)copy.transform).sizeDelta = new Vector2(320f, 20f);
        return text;
    }

    /// <summary>
    /// Destroys the whole object, not just the component, and nulls the field so the next use
    /// builds it again.
    /// </summary>
    private static void Destroy<T>(ref T? component)
        where T : Component
    {
        if (component != null)
        {
            Object.Destroy(component.gameObject);
        }

        component = null;
    }
    #endregion
}
