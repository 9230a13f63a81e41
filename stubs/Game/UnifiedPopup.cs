// Stand-in for the game's popups: UnifiedPopup holds a stack of popups, the top one shown;
// YesNoPopup keeps its localized header and text and the callbacks of its two buttons, which
// whoever plays the player calls to answer (the callback closes the popup with Pop, as the game's
// callers do).
using System.Collections.Generic;
using UnityEngine;

public delegate void PopupButtonCallback();

public abstract class PopupBase
{
}

public class YesNoPopup : PopupBase
{
    public readonly string header;
    public readonly string text;
    public readonly PopupButtonCallback yesCallback;
    public readonly PopupButtonCallback noCallback;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback)
    {
        this.header = Localization.instance.Localize(header);
        this.text = Localization.instance.Localize(text);
        this.yesCallback = yesCallback;
        this.noCallback = noCallback;
    }
}

public class UnifiedPopup : MonoBehaviour
{
    private static UnifiedPopup s_instance;

    private readonly Stack<PopupBase> m_popups = new();

    /// <summary>The popup shown, or null.</summary>
    public static PopupBase Current => IsVisible() ? s_instance.m_popups.Peek() : null;

    /// <summary>True once the popup layer of the scene exists.</summary>
    public static bool IsAvailable() => s_instance != null;

    public static bool IsVisible() => IsAvailable() && s_instance.m_popups.Count > 0;

    public static void Push(PopupBase popup) => s_instance.m_popups.Push(popup);

    public static void Pop()
    {
        if (IsVisible()) s_instance.m_popups.Pop();
    }

    private void Awake() => s_instance = this;

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }
}
