using System.Collections.Generic;
using System.Linq;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;

namespace Belrador.ConfigurationParasite.Ui;

/// <remarks>
///     Model controls of the game, read from its settings screen: toggle, slider and
///     button of 'GameplaySettings', the first dropdown and scrollbar of the screen, the
///     scroll sensitivity of its pages and the offsets of a native entry and its column.
///     Where a piece is missing, the defaults remain.
/// </remarks>
internal sealed class NativeTemplates
{
    /// <summary>
    /// Null when the settings screen has no such control; the users of a template must check before
    /// cloning it.
    /// </summary>
    public ControlTemplate? Toggle { get; private set; }
    public ControlTemplate? Slider { get; private set; }
    public ControlTemplate? Dropdown { get; private set; }
    public ControlTemplate? Button { get; private set; }
    /// <summary>
    /// The first text of the native run toggle that hangs left of its box; its style serves our
    /// labels.
    /// </summary>
    public TMP_Text? HangingLabel { get; private set; }
    public Scrollbar? Scrollbar { get; private set; }
    // Default scroll sensitivity, when no native scroll view gives one.
    public float ScrollSensitivity { get; private set; } = 30.0f;
    // Default offsets of the label of an entry and of the value column of our pages,
    // replaced by those read from the native pages.
    public float LabelLeft { get; private set; } = -316.0f;
    /// <summary>
    /// The column offsets are taken from the parent of the native run toggle, relative to the left
    /// edge of its page.
    /// </summary>
    public float ColumnLeft { get; private set; } = 350.0f;
    public float ColumnWidth { get; private set; } = 540.0f;
    /// <summary>
    /// Spacing is only replaced when the native column has a vertical layout group.
    /// </summary>
    public float Spacing { get; private set; } = 8.0f;
    // Reads the templates from the installed settings screen.
    public static NativeTemplates Find(Settings settings)
    {
        // A fresh instance on every call, so the values read belong to the screen passed in.
        var templates = new NativeTemplates();

        // Inactive children are searched too, since the gameplay page is hidden until its tab is
        // chosen.
        var gameplay = settings.GetComponentInChildren<GameplaySettings>(true);
        if (gameplay != null)
        {
            templates.Toggle = Template(gameplay.m_toggleRun);
            templates.Slider = Template(gameplay.m_autoBackups);
            templates.Button = Template(gameplay.m_resetTutorial);
            // Done here because the column is read from the same gameplay page as the three
            // templates.
            templates.ReadColumn(gameplay);
        }
        else
        {
            Parasite.Log.LogWarning("GameplaySettings not found in the settings screen: toggles, sliders and keys unavailable.");
        }

        // Drop-down: the first one present in the screen.
        templates.Dropdown = Template(settings.GetComponentsInChildren<GuiDropdown>(true).FirstOrDefault());

        // Scrollbar: the first vertical one of the screen. Sensitivity: that of the scroll
        // view holding the native entries, else of the first vertical one, so that the
        // wheel moves our pages alike.
        templates.Scrollbar = settings.GetComponentsInChildren<ScrollRect>(true)
            .Select(scroll => scroll.verticalScrollbar)
            .FirstOrDefault(bar => bar != null);
        // The scroll view that holds the native run toggle is preferred, so our pages scroll like
        // the gameplay page.
        var native = gameplay != null && gameplay.m_toggleRun != null
            ? gameplay.m_toggleRun.GetComponentInParent<ScrollRect>(true) : null;
        // Fallback when there is no gameplay page or its scroll view: the first vertical scroll
        // view of the screen.
        native ??= settings.GetComponentsInChildren<ScrollRect>(true).FirstOrDefault(scroll => scroll.vertical);
        var hostScroll = native;
        // A sensitivity of zero or less is ignored and the default of 30 is kept.
        if (hostScroll != null && hostScroll.scrollSensitivity > 0.0f)
        {
            templates.ScrollSensitivity = hostScroll.scrollSensitivity;
        }

        // The label offset is read from a native entry: its first text left of its box.
        if (gameplay != null && gameplay.m_toggleRun != null)
        {
            templates.HangingLabel = HangingLabels(gameplay.m_toggleRun.gameObject).FirstOrDefault();
            if (templates.HangingLabel != null)
            {
                // Left stays at -316 when the toggle has no text outside its box.
                templates.LabelLeft = LeftInControl(gameplay.m_toggleRun.transform, templates.HangingLabel.rectTransform);
            }
        }

        // One line listing every template found or missing, with the sizes read, to help with
        // layouts on other game versions.
        Parasite.Log.LogDebug(
            $"Templates: toggle {Describe(templates.Toggle)}, slider {Describe(templates.Slider)}, dropdown {Describe(templates.Dropdown)}, "
            + $"button {Describe(templates.Button)}, scrollbar {(templates.Scrollbar != null ? templates.Scrollbar.name : "missing")}, scroll sensitivity {templates.ScrollSensitivity:0.##}{(hostScroll != null && hostScroll.scrollSensitivity > 0.0f ? " (" + hostScroll.name + ")" : " (default)")}; "
            + $"hanging label {(templates.HangingLabel != null ? "found" : "missing")} at {templates.LabelLeft:0}; "
            + $"column left {templates.ColumnLeft:0}, width {templates.ColumnWidth:0}, spacing {templates.Spacing:0}.");
        return templates;
    }

    /// <remarks>
    ///     The texts of a control whose center lies left of its box (label and hints);
    ///     texts inside the box, like the value of a dropdown, are left out.
    /// </remarks>
    internal static IEnumerable<TMP_Text> HangingLabels(GameObject control)
    {
        // The cast holds because UI controls carry a RectTransform.
        var rect = (RectTransform)control.transform;
        return control.GetComponentsInChildren<TMP_Text>(true)
            .Where(text => rect.InverseTransformPoint(text.rectTransform.TransformPoint(text.rectTransform.rect.center)).x < rect.rect.xMin);
    }

    // Left of a label, measured from the left edge of its control.
    private static float LeftInControl(Transform control, RectTransform label) =>
        control.InverseTransformPoint(label.TransformPoint(new Vector3(label.rect.xMin, 0.0f))).x - ((RectTransform)control).rect.xMin;

    // Offset, width and spacing of the column that holds the native entries.
    private void ReadColumn(GameplaySettings gameplay)
    {
        var pageRect = (RectTransform)gameplay.transform;
        // Without a RectTransform parent for the toggle, the default column of 350, 540 and 8
        // stays.
        if (gameplay.m_toggleRun == null || gameplay.m_toggleRun.transform.parent is not RectTransform column)
        {
            return;
        }

        // Example: a column whose left edge sits at -100 in a page spanning -480 to 480 gives a
        // ColumnLeft of 380.
        ColumnLeft = pageRect.InverseTransformPoint(column.TransformPoint(new Vector3(column.rect.xMin, 0.0f))).x - pageRect.rect.xMin;
        ColumnWidth = column.rect.width;
        var layout = column.GetComponent<VerticalLayoutGroup>();
        if (layout != null)
        {
            Spacing = layout.spacing;
        }
    }


    /// <summary>
    /// A missing control yields a null template rather than an exception.
    /// </summary>
    private static ControlTemplate? Template(Selectable? control) => control != null ? new ControlTemplate(control) : null;

    private static string Describe(ControlTemplate? template) => template is { } ? $"'{template.Control.name}' {template.Size.x:0}x{template.Size.y:0}" : "missing";
}
