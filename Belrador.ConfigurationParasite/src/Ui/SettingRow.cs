/*
 * Turns one configuration setting into a clone of a native settings control and writes it back on
 * request. Create dispatches on the setting's kind. Choices go to ChoicesRow, which builds a name
 * row and one toggle per choice. The Bool, Int, Enum and Shortcut kinds clone a template through
 * Clone, strip surplus texts, pick a value text and wrap the control in a row class. Each row
 * keeps a pending value and touches the config entry only in Apply, which returns whether it
 * wrote. ShortcutRow gets its value through the tab's capture and EndCapture. KeyNames gives
 * display names for shortcuts, and ControlTemplate holds a control to clone along with its
 * captured size.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Valheim.SettingsGui;
using Object = UnityEngine.Object;

namespace Belrador.ConfigurationParasite.Ui;

/// <summary>A control laid out like a Valheim settings row, backed by one config entry.</summary>
internal abstract class SettingRow
{
    protected SettingRow(Setting setting, GameObject root, Selectable selectable)
    {
        Setting = setting;
        Root = root;
        Selectable = selectable;
    }

    public Setting Setting { get; }

    public GameObject Root { get; }

    public Selectable Selectable { get; }

    /// <summary>Every control the row interacts through; a composite widget offers several.</summary>
    public virtual System.Collections.Generic.IEnumerable<Selectable> Selectables => new[] { Selectable };

    /// <summary>
    /// Returns null, after logging a warning, for kinds with no template, so the caller skips the
    /// setting. Choices is handled apart because it makes several controls.
    /// </summary>
    public static SettingRow Create(Setting setting, Transform content, NativeTemplates templates, ModsTab tab)
    {
        if (setting.Kind == SettingKind.Choices)
        {
            return ChoicesRow.Create(setting, content, templates);
        }

        // A kind outside these four, or a template the page could not provide, leaves template
        // null.
        ControlTemplate template = setting.Kind switch
        {
            SettingKind.Bool => templates.Toggle,
            SettingKind.Int => templates.Slider,
            SettingKind.Enum => templates.Dropdown,
            SettingKind.Shortcut => templates.Button,
            _ => null,
        };
        if (template == null)
        {
            Parasite.Log.LogWarning($"No template for {setting.Kind}: {setting.Entry.Definition} not shown.");
            return null;
        }

        GameObject control = Clone(template, content, templates, setting, setting.LabelToken, out TMP_Text label);
        Selectable selectable = control.GetComponent<Selectable>();

        TMP_Text valueText = null;
        // The label that Clone kept is excluded, and the list is taken in full before any text is
        // destroyed.
        foreach (TMP_Text text in control.GetComponentsInChildren<TMP_Text>(true).Where(text => text != label).ToList())
        {
            // Dropdown texts are never destroyed, because EnumRow reads dropdown.captionText.
            bool dropdownCaption = selectable is TMP_Dropdown;
            // An Int row keeps the text named "Value" as its number display, and a Shortcut row
            // takes the first remaining text. Any other text that is a direct child of the control
            // is destroyed, and deeper texts stay.
            if (setting.Kind == SettingKind.Int ? text.name == "Value" : setting.Kind == SettingKind.Shortcut && valueText == null)
            {
                valueText = text;
            }
            else if (!dropdownCaption && text.transform.parent == control.transform)
            {
                Object.DestroyImmediate(text.gameObject);
            }
        }

        // Choices and unknown kinds have already returned, so the default branch is only ever
        // Shortcut.
        return setting.Kind switch
        {
            SettingKind.Bool => new BoolRow(setting, control, (Toggle)selectable),
            SettingKind.Int => new IntRow(setting, control, (Slider)selectable, valueText),
            SettingKind.Enum => new EnumRow(setting, control, (TMP_Dropdown)selectable, templates.ColumnWidth),
            _ => new ShortcutRow(setting, control, (Button)selectable, valueText, tab),
        };
    }

    /// <summary>
    /// One hanging label left of one control, with the template's extra labels stripped and its
    /// tooltip showing the setting's own name and description.
    /// </summary>
    internal static GameObject Clone(ControlTemplate template, Transform content, NativeTemplates templates, Setting setting, string labelToken, out TMP_Text label)
    {
        // The clone is placed in the content's local space, renamed after the entry key and
        // activated whatever the template's state.
        GameObject control = Object.Instantiate(template.Control, content, false);
        control.name = setting.Entry.Definition.Key;
        control.SetActive(true);
        NativeControls.Neutralize(control);

        RectTransform rect = (RectTransform)control.transform;
        // Anchored and pivoted at the left so the vertical layout places it flush with the
        // padding, at the size the template had when captured.
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 0.5f);
        rect.sizeDelta = template.Size;

        // The first hanging label is kept and any others are destroyed. If the control has none,
        // one is cloned from the page's template, and the label can still be null when that
        // template is missing.
        label = NativeTemplates.HangingLabels(control).FirstOrDefault();
        foreach (TMP_Text extra in NativeTemplates.HangingLabels(control).Skip(1).ToList())
        {
            Object.DestroyImmediate(extra.gameObject);
        }

        if (label == null && templates.HangingLabel != null)
        {
            label = Object.Instantiate(templates.HangingLabel, control.transform, false);
            label.name = "Label";
        }

        if (label != null)
        {
            label.text = Localization.instance.Localize(labelToken);
        }

        foreach (SettingsTooltip tooltip in control.GetComponentsInChildren<SettingsTooltip>(true))
        {
            // Tooltips always use the setting's own label, even on choice toggles whose visible
            // label is the choice. The platform-specific text ids are emptied.
            tooltip.SetTexts(setting.LabelToken, setting.DescriptionToken);
            tooltip.m_textIdSwitch = string.Empty;
            tooltip.m_textIdPlayStation = string.Empty;
            tooltip.m_textIdXbox = string.Empty;
        }

        return control;
    }

    /// <summary>
    /// Writes the pending value into the entry and returns true only when something was written.
    /// </summary>
    public abstract bool Apply();
}

/// <summary>A list setting: a row holding the name, followed by one toggle per choice.</summary>
internal sealed class ChoicesRow : SettingRow
{
    /// <summary>
    /// Each choice name is paired with its toggle, in the order of setting.Choices.
    /// </summary>
    private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, Toggle>> _toggles;

    /// <summary>
    /// The first toggle stands as the row's Selectable. Create returns before this point when there
    /// are no choices, so the list is never empty.
    /// </summary>
    private ChoicesRow(Setting setting, GameObject root, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, Toggle>> toggles)
        : base(setting, root, toggles[0].Value)
    {
        _toggles = toggles;
    }

    public override System.Collections.Generic.IEnumerable<Selectable> Selectables =>
        _toggles.Select(toggle => (Selectable)toggle.Value);

    public static ChoicesRow Create(Setting setting, Transform content, NativeTemplates templates)
    {
        if (templates.Toggle == null || setting.Choices.Count == 0)
        {
            Parasite.Log.LogWarning($"No toggle template or no choice: {setting.Entry.Definition} not shown.");
            return null;
        }

        // This rect holds only the setting's name. The toggles are cloned into content as its
        // following siblings, not as its children.
        RectTransform root = NativeControls.NewRect(setting.Entry.Definition.Key, content);
        root.sizeDelta = templates.Toggle.Size;
        if (templates.HangingLabel != null)
        {
            Object.Instantiate(templates.HangingLabel, root, false).text = Localization.instance.Localize(setting.LabelToken);
        }

        // The entry holds one string, and a toggle starts on when ListValue.Contains finds its
        // choice in it.
        string boxed = (string)setting.Entry.BoxedValue;
        System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, Toggle>> toggles = new();
        foreach (string choice in setting.Choices)
        {
            Toggle toggle = SettingRow.Clone(templates.Toggle, content, templates, setting, setting.ChoiceToken(choice), out _)
                .GetComponent<Toggle>();
            toggle.SetIsOnWithoutNotify(ListValue.Contains(boxed, choice));
            toggles.Add(new System.Collections.Generic.KeyValuePair<string, Toggle>(choice, toggle));
        }

        return new ChoicesRow(setting, root.gameObject, toggles);
    }

    public override bool Apply()
    {
        // ListValue.Edit gets the current string, every choice and the checked ones. A null result
        // means there is nothing to write.
        string value = ListValue.Edit(
            (string)Setting.Entry.BoxedValue,
            Setting.Choices,
            _toggles.Where(toggle => toggle.Value.isOn).Select(toggle => toggle.Key));
        if (value == null)
        {
            return false;
        }

        Setting.Entry.BoxedValue = value;
        return true;
    }
}

/// <summary>A boolean as a Valheim toggle, read back on Apply rather than live.</summary>
internal sealed class BoolRow : SettingRow
{
    private readonly Toggle _toggle;
    private readonly PendingEdit<bool> _edit;

    public BoolRow(Setting setting, GameObject root, Toggle toggle)
        : base(setting, root, toggle)
    {
        _toggle = toggle;
        // The toggle is set without notify, so no listener fires while the row is built. Its state
        // is read only in Apply.
        _edit = new PendingEdit<bool>((bool)setting.Entry.BoxedValue);
        toggle.SetIsOnWithoutNotify(_edit.Initial);
    }

    public override bool Apply()
    {
        _edit.Current = _toggle.isOn;
        if (!_edit.IsChanged)
        {
            return false;
        }

        Setting.Entry.BoxedValue = _edit.Current;
        return true;
    }
}

/// <summary>
/// A range as a Valheim slider, read back on Apply and snapped to a list of steps (see
/// <see cref="SliderScale"/>).
/// </summary>
internal sealed class IntRow : SettingRow
{
    private readonly Slider _slider;
    private readonly TMP_Text _valueText;
    private readonly int[] _steps;
    private readonly PendingEdit<int> _edit;

    public IntRow(Setting setting, GameObject root, Slider slider, TMP_Text valueText)
        : base(setting, root, slider)
    {
        _slider = slider;
        _valueText = valueText;

        // The cast assumes every Int setting carries an AcceptableValueRange<int>. The slider
        // moves over indices into _steps, not over the values themselves.
        AcceptableValueRange<int> range = (AcceptableValueRange<int>)setting.Entry.Description.AcceptableValues;
        int value = (int)setting.Entry.BoxedValue;
        _steps = SliderScale.Steps(range.MinValue, range.MaxValue, value);

        _edit = new PendingEdit<int>(SliderScale.IndexOf(_steps, value));
        _slider.minValue = 0f;
        // For example, steps of 0, 5 and 10 give a slider from 0 to 2, and index 1 writes 5 on
        // Apply.
        _slider.maxValue = _steps.Length - 1;
        _slider.wholeNumbers = true;
        _slider.SetValueWithoutNotify(_edit.Initial);
        // The number display follows the slider live, while the entry changes only on Apply.
        _slider.onValueChanged.AddListener(_ => ShowValue());
        ShowValue();
    }

    public override bool Apply()
    {
        _edit.Current = (int)_slider.value;
        if (!_edit.IsChanged)
        {
            return false;
        }

        Setting.Entry.BoxedValue = _steps[_edit.Current];
        return true;
    }

    private void ShowValue()
    {
        if (_valueText != null)
        {
            _valueText.text = _steps[(int)_slider.value].ToString();
        }
    }
}

/// <summary>An enumeration as a Valheim dropdown holding the page's own localized options.</summary>
internal sealed class EnumRow : SettingRow
{
    private readonly TMP_Dropdown _dropdown;
    private readonly object[] _values;
    private readonly PendingEdit<int> _edit;

    public EnumRow(Setting setting, GameObject root, TMP_Dropdown dropdown, float columnWidth)
        : base(setting, root, dropdown)
    {
        _dropdown = dropdown;
        Type type = setting.Entry.SettingType;
        // Dropdown option i is always _values[i], in Enum.GetValues order, so the selected index
        // maps straight back to the value.
        _values = Enum.GetValues(type).Cast<object>().ToArray();

        Localization localization = Localization.instance;
        dropdown.ClearOptions();
        dropdown.AddOptions(_values.Select(value => localization.Localize(setting.Mod.EnumToken(type, value))).ToList());
        _edit = new PendingEdit<int>(EnumChoice.IndexOf(_values, setting.Entry.BoxedValue));
        dropdown.SetValueWithoutNotify(_edit.Initial);

        // The dropdown is widened to its widest option, so long captions are not cut off.
        dropdown.RefreshShownValue();
        FitWidth(dropdown, columnWidth);
    }

    private static void FitWidth(TMP_Dropdown dropdown, float columnWidth)
    {
        TMP_Text caption = dropdown.captionText;
        RectTransform root = (RectTransform)dropdown.transform;
        if (caption == null)
        {
            return;
        }

        // What sits beside the caption (its margins) keeps its room next to the longest caption.
        float captionMargins = root.rect.width - caption.rectTransform.rect.width;
        float widest = dropdown.options.Max(option => caption.GetPreferredValues(option.text).x);
        root.sizeDelta = new Vector2(Mathf.Min(columnWidth, Mathf.Max(root.sizeDelta.x, widest + Mathf.Max(captionMargins, 24f) + 8f)), root.sizeDelta.y);
    }

    public override bool Apply()
    {
        _edit.Current = _dropdown.value;
        if (!_edit.IsChanged)
        {
            return false;
        }

        Setting.Entry.BoxedValue = _values[_edit.Current];
        return true;
    }
}

/// <summary>
/// A key combination behind a button that listens for the next press, applied on Apply.
/// </summary>
internal sealed class ShortcutRow : SettingRow
{
    private readonly TMP_Text _valueText;
    private readonly PendingEdit<KeyboardShortcut> _edit;

    /// <summary>
    /// The caption is the text Create chose as the value display, and it may be null.
    /// </summary>
    public ShortcutRow(Setting setting, GameObject root, Button button, TMP_Text caption, ModsTab tab)
        : base(setting, root, button)
    {
        _edit = new PendingEdit<KeyboardShortcut>((KeyboardShortcut)setting.Entry.BoxedValue);
        _valueText = caption;

        // A click hands this row to the tab, which finishes the capture through EndCapture.
        button.onClick.AddListener(() => tab.StartCapture(this));
        Show();
    }

    /// <summary>
    /// Nothing is read from the button here. Only EndCapture changes the pending value.
    /// </summary>
    public override bool Apply()
    {
        if (!_edit.IsChanged)
        {
            return false;
        }

        Setting.Entry.BoxedValue = _edit.Current;
        return true;
    }

    public void ShowPrompt()
    {
        if (_valueText != null)
        {
            _valueText.text = Localization.instance.Localize("$belrador_cp_press_key");
        }
    }

    /// <summary>
    /// A null value (no key captured) keeps the pending shortcut, and the label is redrawn either
    /// way, replacing the prompt.
    /// </summary>
    public void EndCapture(KeyboardShortcut? value)
    {
        if (value.HasValue)
        {
            _edit.Current = value.Value;
        }

        Show();
    }

    private void Show()
    {
        if (_valueText != null)
        {
            _valueText.text = KeyNames.Of(_edit.Current);
        }
    }
}

/// <summary>Turns keys and shortcuts into the names the game shows for them.</summary>
internal static class KeyNames
{
    public static string Of(KeyboardShortcut shortcut)
    {
        // The empty shortcut shows the localized word for none instead of a key list.
        if (shortcut.Equals(KeyboardShortcut.Empty))
        {
            return Localization.instance.Localize("$belrador_cp_key_none");
        }

        // Modifiers come first and the main key last, so Ctrl with S reads as the two names joined
        // by " + ".
        return string.Join(" + ", shortcut.Modifiers.Concat(new[] { shortcut.MainKey }).Select(Of));
    }

    private static string Of(KeyCode key)
    {
        try
        {
            // The key code is turned into an input-system path and looked up. When no control is
            // found, or when anything throws, the enum name of the key is shown.
            UnityEngine.InputSystem.InputControl control = UnityEngine.InputSystem.InputSystem.FindControl(ZInput.KeyCodeToPath(key, false));
            if (control == null)
            {
                return key.ToString();
            }

            // The game's own names where it has them, or the system's where it does not.
            return ZInput.s_keyLocalizationMap.TryGetValue(control.name, out string localizeKey)
                ? Localization.instance.Localize(localizeKey)
                : control.displayName;
        }
        catch (Exception)
        {
            return key.ToString();
        }
    }
}

/// <summary>
/// One of the game's own settings controls, ready to be cloned, with the size it had when taken.
/// </summary>
internal sealed class ControlTemplate
{
    public ControlTemplate(Selectable control)
    {
        Control = control.gameObject;
        // The size is copied at construction as a Vector2, so later layout changes to the template
        // do not alter it.
        Size = ((RectTransform)control.transform).rect.size;
    }

    public GameObject Control { get; }

    public Vector2 Size { get; }
}
