/*
 * Builds one hidden, vertically scrolling page for a mod and writes its edited settings back to
 * the mod's configuration. Build creates the layers in order: a root, a masked viewport, and a
 * content rect that grows with its rows. A scroll rect and an optional scrollbar sit on the root.
 * Each section with visible settings then gets a heading, an optional hosted note and one row per
 * setting from SettingRow.Create. The rows kept in _rows feed both Selectables and Apply. Apply
 * asks every row to write its change, then saves the file and raises the applied event once.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;
using Object = UnityEngine.Object;

namespace Belrador.ConfigurationParasite.Ui;

/// <summary>
/// One scrollable page per mod, built from the native templates; hidden until selected.
/// </summary>
internal sealed class ModPage
{
    /// <summary>
    /// The mod whose Config Apply writes to, saves and flags with IsApplying.
    /// </summary>
    private readonly ParasiteMod _mod;
    /// <summary>
    /// Rows are in section order, then setting order. Rows that SettingRow.Create returned as null
    /// are absent, so they take no part in Apply or Selectables.
    /// </summary>
    private readonly List<SettingRow> _rows = new();

    private ModPage(ParasiteMod mod, RectTransform root, ScrollRectEnsureVisible ensureVisible)
    {
        _mod = mod;
        Root = root;
        EnsureVisible = ensureVisible;
    }

    public RectTransform Root { get; }
    public ScrollRectEnsureVisible EnsureVisible { get; }

    /// <summary>The page's controls, in reading order.</summary>
    public List<Selectable> Selectables =>
        _rows.SelectMany(row => row.Selectables).ToList();

    /// <summary>
    /// Builds the whole page; isClient decides which settings are visible and whether the hosted
    /// note appears. The tab is passed on so shortcut rows can start key capture.
    /// </summary>
    public static ModPage Build(ParasiteMod mod, RectTransform parent, NativeTemplates templates, bool isClient, ModsTab tab)
    {
        RectTransform root = NativeControls.Stretch(NativeControls.NewRect("Mod_" + mod.DisplayName, parent), 0f, 0f, 0f, 0f);
        // The page is inactive from the start and stays so until something activates Root.
        root.gameObject.SetActive(false);

        RectTransform viewport = NativeControls.Stretch(NativeControls.NewRect("Viewport", root), 0f, 0f, 12f, 0f);
        viewport.gameObject.AddComponent<RectMask2D>();
        // The fully transparent Image draws nothing, but as a graphic it can take pointer events
        // over the empty parts of the viewport.
        viewport.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);

        RectTransform content = NativeControls.NewRect("Content", viewport);
        // Anchored to the top edge across the full width, with the pivot at the top, so the
        // content grows downward as the size fitter sets its height. A zero sizeDelta makes its
        // width match the viewport.
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.sizeDelta = Vector2.zero;

        VerticalLayoutGroup layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = templates.Spacing;
        // RectOffset takes ints, so the column's left offset is rounded. The right and top padding
        // are 8 and the bottom padding is 24.
        layout.padding = new RectOffset(Mathf.RoundToInt(templates.ColumnLeft), 8, 8, 24);
        layout.childAlignment = TextAnchor.UpperLeft;
        // The layout neither sizes nor stretches its children, so each row keeps the sizeDelta its
        // builder gave it.
        layout.childControlWidth = false;
        layout.childControlHeight = false;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;
        // The content height follows the layout's preferred height (rows plus spacing plus
        // padding), which is what gives the scroll rect its range.
        content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        ScrollRect scroll = root.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = viewport;
        scroll.content = content;
        scroll.horizontal = false;
        scroll.vertical = true;
        // Clamped stops at both ends with no elastic overshoot.
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = templates.ScrollSensitivity;
        AddScrollbar(scroll, root, templates);

        ScrollRectEnsureVisible ensureVisible = root.gameObject.AddComponent<ScrollRectEnsureVisible>();
        ensureVisible.maskTransform = viewport;

        ModPage page = new(mod, root, ensureVisible);

        Localization localization = Localization.instance;
        // Headings follow the order of mod.Sections. A section whose settings are all hidden for
        // this side gets no heading at all.
        foreach (string section in mod.Sections)
        {
            Setting[] settings = mod.Settings.Where(setting => setting.Section == section && setting.IsVisible(isClient)).ToArray();
            if (settings.Length == 0)
            {
                continue;
            }

            AddText(content, templates, localization.Localize(mod.SectionToken(section)), 1.15f, FontStyles.Bold, 32f);
            // The note appears only when the page is built for the non-client side and at least
            // one visible setting in the section has the HostedAll scope.
            if (!isClient && settings.Any(setting => setting.Scope == SettingScope.HostedAll))
            {
                AddText(content, templates, localization.Localize("$belrador_cp_hosted_note"), 0.8f, FontStyles.Italic, 26f);
            }
            foreach (Setting setting in settings)
            {
                SettingRow row = SettingRow.Create(setting, content, templates, tab);
                if (row is not null)
                {
                    page._rows.Add(row);
                }
            }
        }

        return page;
    }

    /// <summary>
    /// Writes every modified setting back to its configuration in one pass, so the file is saved and
    /// the applied event raised once rather than once per setting.
    /// </summary>
    public void Apply()
    {
        // Per-set saving is switched off while rows write, and the earlier flag is restored
        // afterwards.
        bool saveOnConfigSet = _mod.Config.SaveOnConfigSet;
        _mod.Config.SaveOnConfigSet = false;
        _mod.IsApplying = true;
        bool changed = false;
        try
        {
            foreach (SettingRow row in _rows)
            {
                // The non-short-circuit |= still calls Apply on every row after the first one
                // reports a change.
                changed |= row.Apply();
            }
        }
        finally
        {
            // Both flags are restored even when a row throws. A change written before the throw
            // still leads to a save.
            _mod.IsApplying = false;
            _mod.Config.SaveOnConfigSet = saveOnConfigSet;
            if (changed)
            {
                try
                {
                    // The inner finally raises the applied event even if Save throws.
                    _mod.Config.Save();
                }
                finally
                {
                    _mod.RaiseApplied();
                }
            }
        }
    }

    private static void AddScrollbar(ScrollRect scroll, RectTransform root, NativeTemplates templates)
    {
        // Without a scrollbar template, the page still scrolls through the scroll rect itself.
        if (templates.Scrollbar == null)
        {
            return;
        }

        Scrollbar bar = Object.Instantiate(templates.Scrollbar, root, false);
        bar.name = "Scrollbar";
        NativeControls.Neutralize(bar.gameObject);

        RectTransform transform = (RectTransform)bar.transform;
        transform.anchorMin = new Vector2(1f, 0f);
        transform.anchorMax = new Vector2(1f, 1f);
        transform.pivot = new Vector2(1f, 0.5f);
        // The bar is pinned to the right edge with its vertical anchors stretched, so its height
        // follows the root. Its width is the template's width, but never below 10.
        transform.sizeDelta = new Vector2(Mathf.Max(((RectTransform)templates.Scrollbar.transform).rect.width, 10f), 0f);
        transform.anchoredPosition = Vector2.zero;

        bar.direction = Scrollbar.Direction.BottomToTop;
        Navigation navigation = bar.navigation;
        // Navigation None keeps the scrollbar out of keyboard and controller navigation between
        // controls.
        navigation.mode = Navigation.Mode.None;
        bar.navigation = navigation;

        scroll.verticalScrollbar = bar;
        // AutoHide hides the bar whenever the content fits the viewport.
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
    }

    private static void AddText(Transform content, NativeTemplates templates, string text, float sizeFactor, FontStyles style, float height)
    {
        RectTransform rect = NativeControls.NewRect("Text", content);
        // Headings are 32 high and notes 26 high, each as wide as the settings column.
        rect.sizeDelta = new Vector2(templates.ColumnWidth, height);
        TextMeshProUGUI label = NativeControls.NewText("Label", rect, templates.HangingLabel, text, sizeFactor, style);
        label.alignment = TextAlignmentOptions.MidlineLeft;
        NativeControls.Stretch(label.rectTransform, templates.LabelLeft, 0f, 0f, 0f);
    }
}
