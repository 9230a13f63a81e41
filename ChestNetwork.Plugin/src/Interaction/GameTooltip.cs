using UnityEngine;

namespace ChestNetwork.Plugin.Interaction;

/// <summary>
/// Tooltips in the look of the base game's own ones.
/// </summary>
internal static class GameTooltip
{
  /// <summary>
  /// Adds a tooltip to <paramref name="target"/> in the look of the crafting button's own, or nothing when
  /// that has none.
  /// </summary>
  public static UITooltip? Add(InventoryGui gui, GameObject target, string text)
  {
    // Without the crafting button or its tooltip, nothing is added and the caller gets null.
    UITooltip? prefab = gui.m_craftButton != null
      ? gui.m_craftButton.GetComponent<UITooltip>()
      : null;
    if (prefab == null)
      return null;

    UITooltip tooltip = target.AddComponent<UITooltip>();
    // Only the prefab and the text are taken over from the crafting button's tooltip.
    tooltip.m_tooltipPrefab = prefab.m_tooltipPrefab;
    tooltip.m_text = text;
    return tooltip;
  }
}
