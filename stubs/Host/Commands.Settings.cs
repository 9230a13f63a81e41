// The game's settings screen (made anew each time it opens, as the game does), its tabs and the
// rows of its Mods tab; popups and their answers.
using System;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ChestNetwork.Host;

internal static partial class Commands
{
    private static Settings s_settings;

    private static Settings OpenSettings() => s_settings ? s_settings : throw new ArgumentException("the settings screen is closed (`settings`)");

    [Command("settings", "[TAB]", "opens the game's settings screen on a tab (the last one, Mods, by default) and shows its rows", Menu = true)]
    private static void SettingsScreen(string[] args)
    {
        if (!s_settings)
        {
            s_settings = SettingsPrefab.Instantiate();
            Host.Frames(1);
        }
        var tabs = s_settings.m_tabHandler.m_tabs;
        Host.Say("tabs: " + string.Join(", ", tabs.Select(t => t.m_button.GetComponentInChildren<TMP_Text>(true)?.text)));
        var tab = args.Length == 0 ? tabs.Last()
            : tabs.Find(t => string.Equals(t.m_button.GetComponentInChildren<TMP_Text>(true)?.text, args[0], StringComparison.OrdinalIgnoreCase))
              ?? throw new ArgumentException($"no tab '{args[0]}'");
        tab.m_button.onClick.Invoke();
        Host.Frames(1);
        Rows(Array.Empty<string>());
    }

    /// <summary>The open page's rows in reading order: a heading (no control) or a control.</summary>
    private static System.Collections.Generic.List<(GameObject row, Selectable control)> PageRows()
    {
        var page = OpenSettings().m_tabHandler.m_tabs.Select(t => t.m_page).FirstOrDefault(p => p && p.gameObject.activeInHierarchy)
            ?? throw new ArgumentException("no page is open");
        var content = page.GetComponentsInChildren<ScrollRect>(false).Select(s => s.content).FirstOrDefault(c => c && c.gameObject.activeInHierarchy) ?? page;
        return Enumerable.Range(0, content.childCount).Select(i => content.GetChild(i).gameObject).Where(row => row.activeSelf)
            .Select(row => (row, row.GetComponent<Selectable>())).ToList();
    }

    [Command("rows", "", "the rows of the open settings page: section headings, then N KEY \"label\": value", Menu = true)]
    private static void Rows(string[] args)
    {
        var n = 0;
        foreach (var (row, control) in PageRows())
        {
            var texts = row.GetComponentsInChildren<TMP_Text>(true);
            if (control == null)
            {
                Host.Say(string.Join(" | ", texts.Select(t => t.text).Where(t => t.Length > 0)));
                continue;
            }
            var label = texts.FirstOrDefault(t => t.name == "Label")?.text ?? texts.FirstOrDefault()?.text ?? string.Empty;
            Host.Say($"{++n,3} {row.name} \"{label}\": {Value(control, texts)}");
        }
    }

    private static string Value(Selectable control, TMP_Text[] texts)
    {
        switch (control)
        {
            case Toggle toggle: return toggle.isOn ? "on" : "off";
            case Slider slider: return texts.FirstOrDefault(t => t.name == "Value")?.text ?? slider.value.ToString(CultureInfo.InvariantCulture);
            case TMP_Dropdown dropdown: return dropdown.value >= 0 && dropdown.value < dropdown.options.Count ? dropdown.options[dropdown.value].text : "?";
            default: return texts.FirstOrDefault(t => t.name != "Label")?.text ?? string.Empty;
        }
    }

    [Command("row", "N|KEY VALUE", "changes a row (its number in `rows`, or its key when no other row has it): a toggle on|off, a slider's position, a dropdown's option (text or number), a key (Input System keys, leftCtrl+f)", Menu = true)]
    private static void Row(string[] args)
    {
        var controls = PageRows().Where(r => r.control != null).Select(r => r.control).ToList();
        var matching = int.TryParse(args[0], out var number) ? controls.Skip(number - 1).Take(1).ToList()
            : controls.Where(c => string.Equals(c.name, args[0], StringComparison.OrdinalIgnoreCase)).ToList();
        if (matching.Count != 1) throw new ArgumentException(matching.Count == 0 ? $"no row '{args[0]}' on the open page" : $"{matching.Count} rows are called {args[0]}: give its number");
        var control = matching[0];
        var value = string.Join(' ', args.Skip(1));
        switch (control)
        {
            case Toggle toggle: toggle.isOn = value is "on" or "true" or "1"; break;
            case Slider slider: slider.value = Parse.Float(value); break;
            case TMP_Dropdown dropdown:
                var index = dropdown.options.FindIndex(o => string.Equals(o.text, value, StringComparison.OrdinalIgnoreCase));
                dropdown.value = index >= 0 ? index : Int(value);
                break;
            case Button button:
                button.onClick.Invoke();
                Host.Frames(1);
                Host.Press(value.Split('+'));
                break;
        }
        Host.Frames(1);
        Host.Say($"{control.name}: {Value(control, control.GetComponentsInChildren<TMP_Text>(true))}");
    }

    [Command("ok", "", "presses OK on the settings screen", Menu = true)]
    private static void Ok(string[] args)
    {
        OpenSettings().m_okButton.onClick.Invoke();
        Host.Frames(1);
        Host.Say(s_settings ? "the settings screen is still open" : "settings screen closed");
    }

    [Command("back", "", "presses Back on the settings screen", Menu = true)]
    private static void Back(string[] args)
    {
        OpenSettings().m_backButton.onClick.Invoke();
        Host.Frames(1);
        Host.Say(s_settings ? "the settings screen is still open" : "settings screen closed");
    }

    [Command("popup", "[yes|no]", "the popup shown, or answers it", Menu = true)]
    private static void Popup(string[] args)
    {
        if (UnifiedPopup.Current is not YesNoPopup popup) throw new ArgumentException("no popup is shown");
        if (args.Length == 0)
        {
            Host.Say($"popup: {popup.header} | {popup.text} [yes/no]");
            return;
        }
        (args[0] == "yes" ? popup.yesCallback : popup.noCallback)();
        Host.Frames(1);
    }
}
