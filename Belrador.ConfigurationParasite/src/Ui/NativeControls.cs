using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Belrador.ConfigurationParasite.Ui;

/// <remarks>
///     Assorted handling of game controls and our own pieces: cutting clones loose from
///     the game's code, writing their texts, building rects and texts and setting their
///     navigation.
/// </remarks>
internal static class NativeControls
{
    // Cuts a clone loose from the game: removes its gamepad hints and turns off every
    // listener of its events.
    public static void Neutralize(GameObject clone)
    {
        // Inactive children are included, so hidden parts of the clone are cut loose as well.
        foreach (var piece in clone.GetComponentsInChildren<Component>(true))
        {
            // Gamepad hints of the clone are removed.
            if (piece is UIGamePad)
            {
                // Immediate destruction, so nothing removed is seen again later in this same loop
                // or by the caller.
                Object.DestroyImmediate(piece);
                continue;
            }

            // The fields of every base class too: private and protected events are only
            // seen type by type.
            for (var type = piece.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                // DeclaredOnly with the walk up the base types reads each field once, including
                // private fields of base classes.
                foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
                    | BindingFlags.DeclaredOnly))
                {
                    // Fields of event types that hold null are skipped.
                    if (!typeof(UnityEventBase).IsAssignableFrom(field.FieldType)
                        || field.GetValue(piece) is not UnityEventBase unityEvent)
                    {
                        continue;
                    }

                    // Persistent listeners are turned off, runtime ones removed.
                    for (int i = 0; i < unityEvent.GetPersistentEventCount(); i++)
                    {
                        // Persistent listeners come from the serialized data and cannot be removed
                        // at runtime, only turned off.
                        unityEvent.SetPersistentListenerState(i, UnityEventCallState.Off);
                    }

                    // Only affects listeners added by code; persistent ones stay switched off from
                    // the loop above.
                    unityEvent.RemoveAllListeners();
                }
            }
        }
    }

    // Writes the same text into every text of a control.
    public static void SetTexts(GameObject root, string text)
    {
        // Inactive texts are written too, so a text shown later does not keep the copied label.
        foreach (TMP_Text label in root.GetComponentsInChildren<TMP_Text>(true))
        {
            label.text = text;
        }
    }


    /// <remarks>
    ///     A new empty rect under a parent.
    /// </remarks>
    public static RectTransform NewRect(string name, Transform parent)
    {
        // The RectTransform is given at creation, so the cast below holds.
        var rect = new GameObject(name, typeof(RectTransform)).transform;
        // False keeps local values, so the rect is not shifted to preserve its world position.
        rect.SetParent(parent, false);
        return (RectTransform)rect;
    }

    /// <remarks>
    ///     Occupying all the area of its parent, with margins.
    /// </remarks>
    public static RectTransform Stretch(RectTransform rect, float left = 0.0f, float top = 0.0f, float right = 0.0f, float bottom = 0.0f)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = new Vector2(left, bottom);
        // Offsets are inward, so a positive right or top margin becomes a negative offsetMax.
        rect.offsetMax = new Vector2(-right, -top);
        return rect;
    }

    /// <remarks>
    ///     Copies anchors, pivot, position, size, scale and rotation of a rect.
    /// </remarks>
    public static void CopyRect(RectTransform from, RectTransform to)
    {
        to.anchorMin = from.anchorMin;
        to.anchorMax = from.anchorMax;
        to.pivot = from.pivot;
        to.anchoredPosition = from.anchoredPosition;
        // sizeDelta and anchoredPosition mean the same thing only with identical anchors, which is
        // why anchors are copied first.
        to.sizeDelta = from.sizeDelta;
        to.localScale = from.localScale;
        to.localRotation = from.localRotation;
    }

    /// <remarks>
    ///     A new text in the font, material, color and scaled size of a style text, if
    ///     any; it catches no raycasts.
    /// </remarks>
    public static TextMeshProUGUI NewText(string name, Transform parent, TMP_Text? style, string text, float sizeFactor,
        FontStyles fontStyle)
    {
        var piece = NewRect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        if (style != null)
        {
            piece.font = style.font;
            piece.fontSharedMaterial = style.fontSharedMaterial;
            piece.color = style.color;
            piece.fontSize = style.fontSize * sizeFactor;
        }

        piece.fontStyle = fontStyle;
        // Without a style text, the font and size stay those of a new TextMeshProUGUI.
        piece.textWrappingMode = TextWrappingModes.Normal;
        piece.text = text;
        // Off so the text never takes clicks from the controls under it.
        piece.raycastTarget = false;
        return piece;
    }

    // Links in the four directions of the cross.
    public static void SetNavigation(Selectable selectable, Selectable? up, Selectable? down, Selectable? left, Selectable? right)
    {
        var navigation = selectable.navigation;
        // Explicit mode is required, or Unity ignores the four links and navigates automatically.
        navigation.mode = Navigation.Mode.Explicit;
        navigation.selectOnUp = up;
        navigation.selectOnDown = down;
        navigation.selectOnLeft = left;
        navigation.selectOnRight = right;
        // Navigation is a struct, so the changed copy must be assigned back.
        selectable.navigation = navigation;
    }

    /// <remarks>
    ///     Removes from the clone the copies of the key hints that sit under the original
    ///     tab, then writes the label into its texts.
    /// </remarks>
    public static void SetTabLabel(Button clone, Button original, IEnumerable<GameObject> keyHints, string text)
    {
        foreach (GameObject hint in keyHints)
        {
            // Only hints strictly below the original tab have a copy in the clone at the same
            // path.
            if (hint == null || !hint.transform.IsChildOf(original.transform) || hint.transform == original.transform)
            {
                continue;
            }

            // The clone has the same hierarchy as the original, so the relative path finds the
            // copy.
            var copied = clone.transform.Find(RelativePath(original.transform, hint.transform));
            if (copied != null)
            {
                Object.DestroyImmediate(copied.gameObject);
            }
        }

        SetTexts(clone.gameObject, text);
    }

    /// <summary>
    /// Example: a hint at Tab/Hints/Key under root Tab gives "Hints/Key". If the target is not
    /// under the root, the walk ends at the top of the scene.
    /// </summary>
    private static string RelativePath(Transform root, Transform target)
    {
        var names = new List<string>();
        for (var transform = target; transform != root && transform != null; transform = transform.parent)
        {
            names.Insert(0, transform.name);
        }

        return string.Join("/", names);
    }
}
