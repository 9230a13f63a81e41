// Stand-in for the game's saved settings screen (the prefab the game instantiates each time the
// player opens the settings): the tab bar with one button per tab (the first and last carrying the
// Q and E key hints), one page per tab, the gameplay page with its native run toggle, auto-backups
// slider and reset-tutorials button in a scroll view, a quality dropdown on the graphics page, and
// Back and OK. Instantiate builds the tree inactive, then activates it, which runs Settings.Awake.
using System.Collections.Generic;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Valheim.SettingsGui;
using static Widgets;

public static class SettingsPrefab
{
    public static Settings Instantiate()
    {
        var root = Rect("Settings", null, 0f, 0f, 1920f, 1080f);
        root.gameObject.SetActive(false);
        var settings = root.gameObject.AddComponent<Settings>();
        settings.m_tabHandler = Control<TabHandler>("Tabs", root, 0f, 440f, 1000f, 50f);
        var pages = Rect("Pages", root, 0f, -20f, 1000f, 760f);

        var names = new[] { "Gameplay", "Graphics" };
        var hints = new List<GameObject>();
        for (var i = 0; i < names.Length; i++)
        {
            var button = Control<Button>(names[i], settings.m_tabHandler.transform, -420f + i * 160f, 0f, 150f, 50f);
            Text("Text", button.transform, names[i], 0f, 0f, 150f, 50f);
            if (i == 0 || i == names.Length - 1) hints.Add(KeyHint(button.transform, i == 0 ? "Q" : "E"));
            var page = Stretch(Rect(names[i], pages, 0f, 0f, 0f, 0f));
            page.gameObject.SetActive(false);
            settings.m_tabHandler.m_tabs.Add(new TabHandler.Tab { m_button = button, m_page = page, m_default = i == 0, m_onClick = new UnityEvent() });
        }
        settings.m_tabKeyHints = hints.ToArray();

        Gameplay(settings.m_tabHandler.m_tabs[0].m_page);
        Graphics(settings.m_tabHandler.m_tabs[1].m_page);
        settings.m_backButton = Labelled<Button>("Back", root, "Back", 300f, -480f, 200f, 50f);
        settings.m_okButton = Labelled<Button>("Ok", root, "OK", 520f, -480f, 200f, 50f);

        root.gameObject.SetActive(true);
        return settings;
    }

    private static void Gameplay(RectTransform page)
    {
        var gameplay = page.gameObject.AddComponent<GameplaySettings>();
        var view = Stretch(Rect("ScrollView", page, 0f, 0f, 0f, 0f));
        var scroll = view.gameObject.AddComponent<ScrollRect>();
        scroll.horizontal = false;
        scroll.scrollSensitivity = 40f;
        scroll.viewport = Stretch(Rect("Viewport", view, 0f, 0f, 0f, 0f));
        scroll.viewport.gameObject.AddComponent<RectMask2D>();
        var column = Rect("Column", scroll.viewport, 130f, 0f, 540f, 700f);
        column.gameObject.AddComponent<VerticalLayoutGroup>().spacing = 10f;
        scroll.content = column;
        scroll.verticalScrollbar = Control<Scrollbar>("Scrollbar", view, 495f, 0f, 10f, 760f);
        scroll.verticalScrollbar.direction = Scrollbar.Direction.BottomToTop;

        gameplay.m_toggleRun = Setting<Toggle>("Run", column, "Run", -250f, 300f, 40f, 40f);
        gameplay.m_toggleRun.gameObject.AddComponent<Image>();
        gameplay.m_toggleRun.SetIsOnWithoutNotify(true);

        var slider = gameplay.m_autoBackups = Setting<Slider>("AutoBackups", column, "Auto backups", -120f, 240f, 300f, 20f);
        slider.maxValue = 5f;
        slider.wholeNumbers = true;
        slider.SetValueWithoutNotify(4f);
        Text("Value", slider.transform, "4", 190f, 0f, 60f, 30f);

        var reset = gameplay.m_resetTutorial = Setting<Button>("ResetTutorial", column, "Reset tutorials", -170f, 180f, 200f, 40f);
        Text("Text", reset.transform, "Reset", 0f, 0f, 200f, 40f);
        KeyHint(reset.transform, "X");
        reset.onClick.AddPersistentListener(gameplay, nameof(GameplaySettings.ResetTutorial));
    }

    private static void Graphics(RectTransform page)
    {
        var column = Rect("Column", page, 130f, 0f, 540f, 700f);
        var quality = Setting<GuiDropdown>("Quality", column, "Quality", -120f, 300f, 300f, 40f);
        quality.captionText = Text("Caption", quality.transform, string.Empty, 0f, 0f, 260f, 40f);
        quality.AddOptions(new List<string> { "Low", "Medium", "High" });
        quality.SetValueWithoutNotify(1);
    }

    /// <summary>A native setting: the control, its name hanging left of it, and its tooltip (the
    /// name, as its text too, on every platform).</summary>
    private static T Setting<T>(string name, Transform parent, string label, float x, float y, float width, float height) where T : Component
    {
        var control = Labelled<T>(name, parent, label, x, y, width, height);
        control.GetComponentInChildren<TMP_Text>(true).rectTransform.anchoredPosition = new Vector2(-width / 2f - 160f, 0f);
        var tooltip = control.gameObject.AddComponent<SettingsTooltip>();
        tooltip.SetTexts(label, label);
        tooltip.m_textIdSwitch = tooltip.m_textIdPlayStation = tooltip.m_textIdXbox = label;
        return control;
    }

    private static T Labelled<T>(string name, Transform parent, string label, float x, float y, float width, float height) where T : Component
    {
        var control = Control<T>(name, parent, x, y, width, height);
        Text("Label", control.transform, label, 0f, 0f, 300f, height);
        return control;
    }

    private static GameObject KeyHint(Transform parent, string key)
    {
        var hint = Text("KeyHint", parent, key, 0f, 35f, 30f, 20f).gameObject;
        hint.AddComponent<UIGamePad>();
        return hint;
    }

    private static TextMeshProUGUI Text(string name, Transform parent, string text, float x, float y, float width, float height) =>
        Widgets.Text(name, parent, text, x, y, width, height, 24f);

    private static RectTransform Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.sizeDelta = Vector2.zero;
        return rect;
    }
}
