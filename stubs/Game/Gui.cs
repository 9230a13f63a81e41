// Stand-in for the game's GUI helpers: GuiUtils (navigation links), UIGamePad (a gamepad key hint on
// a control), ScrollRectEnsureVisible (scrolls a scroll view to an item) and the game's dropdown
// (GUIFramework.GuiDropdown).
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

namespace GUIFramework
{
    public class GuiDropdown : TMP_Dropdown
    {
    }
}
