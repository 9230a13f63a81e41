using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using ChestNetwork.Plugin.Adapters;
using HarmonyLib;
using UnityEngine;

namespace ChestNetwork.Plugin.Interaction;

/// <summary>
/// The registered panels which may stand in for the base game's container grid while one of them is open.
/// </summary>
internal static class ContainerPanels
{
  /// <summary>
  /// Registration order decides which open panel Open returns.
  /// </summary>
  private static readonly List<IContainerPanel> Panels = [];

  /// <summary>
  /// Registers a panel to be consulted, first come first served.
  /// </summary>
  public static void Register(IContainerPanel panel)
  {
    // Registering a panel twice adds it only once.
    if (!Panels.Contains(panel))
      Panels.Add(panel);
  }

  /// <summary>
  /// The panel currently open, if any.
  /// </summary>
  public static IContainerPanel? Open =>
    Panels.FirstOrDefault(panel => panel.IsOpen);

  /// <summary>
  /// Every registered panel, open or not.
  /// </summary>
  public static IEnumerable<IContainerPanel> All => Panels;

  /// <summary>
  /// Whether a panel's content is no longer what its widgets show.
  /// </summary>
  /// <param name="inventory">The inventory just refilled by the base game, or the one just shown.</param>
  public static bool IsStale(Inventory? inventory) =>
    Panels.Any(panel => panel.IsStale(inventory));

  /// <summary>
  /// Closes every registered panel.
  /// </summary>
  public static void CloseAll()
  {
    // Close is called on every panel, open or not.
    foreach (IContainerPanel panel in Panels)
      panel.Close();
  }
}

/// <summary>
/// The base game's own container widgets, parked out of the way or resized to the stand-in's needs, then
/// handed back when it closes.
/// </summary>
internal static class ContainerPanelLook
{
  /// <summary>
  /// Far enough off-screen not to be drawn.
  /// </summary>
  private static readonly Vector2 Parked = new(-100000, 0);

  /// <summary>
  /// The stack-all state is always recorded. The take-all state is recorded only when that button
  /// was hidden, and null tells Closed to leave it alone.
  /// </summary>
  private static bool s_stackAllWasActive;

  private static bool? s_takeAllWasActive;

  private static Vector2? s_containerSize;

  private static float? s_scrollbarX;

  /// <summary>
  /// Remembers what the widgets looked like when the panel opened, to be put back when it closes, and hides
  /// the buttons the panel stands in for.
  /// </summary>
  public static void Opened(InventoryGui gui, bool hideTakeAll)
  {
    s_stackAllWasActive = gui.m_stackAllButton.gameObject.activeSelf;
    gui.m_stackAllButton.gameObject.SetActive(false);

    if (hideTakeAll)
    {
      // The panel's own spelling of the same shortcut stands in for it.
      s_takeAllWasActive = gui.m_takeAllButton.gameObject.activeSelf;
      gui.m_takeAllButton.gameObject.SetActive(false);
    }

    s_containerSize = gui.m_container.sizeDelta;
    gui.m_firstContainerUpdate = true;
  }

  /// <summary>
  /// Hands the widgets back: the grid's own size, its scrollbar's own place, and the two buttons as the
  /// base game had left them.
  /// </summary>
  public static void Closed(InventoryGui gui)
  {
    // OnDestroy, on unloading, closes the panel after the game itself may have torn the HUD down already.
    if (gui == null)
      return;

    // A button the base game turned on while the panel was open stays on.
    gui.m_stackAllButton.gameObject.SetActive(s_stackAllWasActive || gui.m_stackAllButton.gameObject.activeSelf);

    if (s_takeAllWasActive is { } hasTakeAll)
    {
      gui.m_takeAllButton.gameObject.SetActive(hasTakeAll || gui.m_takeAllButton.gameObject.activeSelf);
      s_takeAllWasActive = null;
    }

    if (s_containerSize is { } size)
    {
      gui.m_container.sizeDelta = size;
      s_containerSize = null;
    }

    // The scrollbar is moved back only if Widen moved it. The held position is cleared either way.
    if (s_scrollbarX is { } scrollbarX && ScrollbarOf(gui) is { } scrollbar)
      scrollbar.anchoredPosition = new Vector2(scrollbarX, scrollbar.anchoredPosition.y);

    s_scrollbarX = null;
    gui.m_containerGrid.m_width = -1;
    gui.m_firstContainerUpdate = true;
  }

  /// <summary>
  /// Moves a grid element to a panel's own spot, or deactivates and parks it when it is given none.
  /// </summary>
  public static void Place(InventoryElement element, Vector2? position)
  {
    bool visible = position != null;
    // SetActive is called only when visibility actually changes.
    if (element.gameObject.activeSelf != visible)
      element.gameObject.SetActive(visible);

    ((RectTransform)element.transform).anchoredPosition = position != null ? position.Value : Parked;
  }

  /// <summary>
  /// Makes room for the rows of a panel which have outgrown the grid's own, without making the grid itself
  /// any taller than that.
  /// </summary>
  public static void Grow(InventoryGui gui, float missing)
  {
    // Growth is measured from the height held at opening and never shrinks the grid. With a normal
    // height of 500 and 120 missing, the grid becomes 620, and later calls asking for 120 or less
    // change nothing. Nothing is done before Opened.
    if (missing > 0 && s_containerSize is { } normal && gui.m_container.sizeDelta.y < normal.y + missing)
      gui.m_container.sizeDelta = new Vector2(gui.m_container.sizeDelta.x, normal.y + missing);
  }

  /// <summary>
  /// The container's width when the panel opened, or 0 when none is held.
  /// </summary>
  public static float NormalWidth => s_containerSize?.x ?? 0;

  /// <summary>
  /// Gives a panel with more columns than the grid's own room for them.
  /// </summary>
  public static void Widen(InventoryGui gui, float extra)
  {
    if (s_containerSize is not { } size)
      return;

    // The width is based on the size held at opening, so repeated calls don't add up. A width of
    // 600 with 100 extra gives 700 every time.
    gui.m_container.sizeDelta = new Vector2(size.x + extra, gui.m_container.sizeDelta.y);

    // The scrollbar keeps its place at the right-hand side of what is on screen.
    if (ScrollbarOf(gui) is { } scrollbar)
    {
      // The original x is captured once. With x 300 and 100 extra, the scrollbar goes to 350, and
      // a later call with 40 extra puts it at 320.
      s_scrollbarX ??= scrollbar.anchoredPosition.x;
      scrollbar.anchoredPosition = new Vector2(s_scrollbarX.Value + extra / 2, scrollbar.anchoredPosition.y);
    }
  }

  private static RectTransform? ScrollbarOf(InventoryGui gui) =>
    gui.m_containerGrid.m_scrollbar != null
      ? gui.m_containerGrid.m_scrollbar.transform as RectTransform
      : null;
}
