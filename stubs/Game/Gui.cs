// Stand-in for the game's GUI helpers: GuiUtils (navigation links), UIGamePad (a gamepad key hint on
// a control), ScrollRectEnsureVisible (scrolls a scroll view to an item) and the game's dropdown
// (GUIFramework.GuiDropdown). Widgets is the stand-ins' own: what their saved screens
// (InventoryGuiLayout, SettingsPrefab) are built of.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class GuiUtils
{
    public static void SetNavigationUp(Selectable target, Selectable up)
    {
        var navigation = target.navigation;
        navigation.mode = Navigation.Mode.Explicit;
        navigation.selectOnUp = up;
        target.navigation = navigation;
    }
}

public class UIGamePad : MonoBehaviour
{
    /// <summary>The key hint shown beside the control.</summary>
    public GameObject m_hint;
}

/// <summary>Needs a ScrollRect on its object.</summary>
public class ScrollRectEnsureVisible : MonoBehaviour
{
    public RectTransform maskTransform;

    /// <summary>Scrolls the content so the item's middle sits in the middle of the mask, as far as
    /// the content reaches.</summary>
    public void CenterOnItem(RectTransform item)
    {
        var content = GetComponent<ScrollRect>().content;
        var itemMiddle = content.InverseTransformPoint(item.TransformPoint(item.rect.center)).y;
        var fromTop = content.rect.yMax - itemMiddle;
        var maskHeight = maskTransform.rect.height;
        var y = Mathf.Max(0f, Mathf.Min(content.rect.height - maskHeight, fromTop - maskHeight / 2f));
        content.anchoredPosition = new Vector2(content.anchoredPosition.x, y);
    }
}

/// <summary>A named rect placed in its parent (at x, y, of that size), a control on one, a text.</summary>
internal static class Widgets
{
    public static RectTransform Rect(string name, Transform parent, float x, float y, float width, float height)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.anchoredPosition = new Vector2(x, y);
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    public static T Control<T>(string name, Transform parent, float x, float y, float width, float height) where T : Component =>
        Rect(name, parent, x, y, width, height).gameObject.AddComponent<T>();

    public static TextMeshProUGUI Text(string name, Transform parent, string text, float x, float y, float width, float height, float fontSize)
    {
        var label = Control<TextMeshProUGUI>(name, parent, x, y, width, height);
        label.text = text;
        label.fontSize = fontSize;
        return label;
    }
}

namespace GUIFramework
{
    public class GuiDropdown : TMP_Dropdown
    {
    }
}
