using System;
using System.Collections.Generic;
using System.Linq;
using GUIFramework;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Belrador.ConfigurationParasite.Ui;

/// <remarks>
///     Adds a Mods tab to the settings screen before its 'Awake': a page next to the
///     last native page and a clone of the last tab button, registered in the tab
///     handler. If a piece is missing, what was made is destroyed and the settings
///     screen is left as it is.
/// </remarks>
[HarmonyPatch(typeof(Settings), "Awake")]
internal static class SettingsInjection
{
    // Identifier of our container in the settings screen.
    public const string PageName = "BelradorConfigurationParasite_Mods";

    private static void Prefix(Settings __instance)
    {
        // With no registered mods, the settings screen is not touched.
        if (Parasite.Mods.Count == 0)
        {
            return;
        }

        // Everything we create, so as not to leave remains if the injection is
        // suspended halfway through.
        var created = new List<GameObject>();
        try
        {
            // Runs before Awake, so the tab handler sets itself up with our tab already in its
            // list.
            Inject(__instance, created);
        }
        catch (Exception exception)
        {
            foreach (GameObject piece in created)
            {
                // Created objects go before the exception is logged, so no half-built page or
                // button is left behind.
                Object.DestroyImmediate(piece);
            }

            Parasite.Log.LogWarning($"Mods tab not added, settings screen left as is: {exception}");
        }
    }

    private static void Inject(Settings settings, List<GameObject> created)
    {
        // The serialized handler is preferred; the child search is the fallback.
        TabHandler handler = settings.m_tabHandler != null ? settings.m_tabHandler : settings.GetComponentInChildren<TabHandler>();
        if (handler == null || handler.m_tabs.Count == 0)
        {
            throw new InvalidOperationException("no TabHandler with tabs in the settings screen");
        }

        // Another copy of the library already added the tab: one Mods tab is enough.
        if (handler.m_tabs.Any(tab => tab.m_page != null && tab.m_page.name == PageName))
        {
            Parasite.Log.LogInfo("Mods tab already present (another copy of the library): not added twice.");
            return;
        }

        // Model: the last tab with a button and a page.
        TabHandler.Tab model = handler.m_tabs.Last(tab => tab.m_button != null && tab.m_page != null);

        // Page of the tab: an empty rect in the parent and with the rect of the model
        // page, placed after it and hidden.
        var page = NativeControls.NewRect(PageName, model.m_page.parent);
        created.Add(page.gameObject);
        NativeControls.CopyRect(model.m_page, page);
        // Right after the model page, so the page order follows the tab order.
        page.SetSiblingIndex(model.m_page.GetSiblingIndex() + 1);
        // Hidden until the handler selects this tab.
        page.gameObject.SetActive(false);

        // Key hints of the tab bar; the page gets its tab behaviour.
        var keyHints = settings.m_tabKeyHints ?? new GameObject[0];
        page.gameObject.AddComponent<ModsTab>().Setup(settings, model.m_button, keyHints);

        // Tab button: clone of the last tab, cut loose from the game.
        Button button = Object.Instantiate(model.m_button, model.m_button.transform.parent, false);
        created.Add(button.gameObject);
        button.name = "BelradorConfigurationParasite_ModsButton";
        // Neutralized before it is labelled and added, so clicks reach only the handler and not
        // the old tab's listeners.
        NativeControls.Neutralize(button.gameObject);
        NativeControls.SetTabLabel(button, model.m_button, keyHints, Localization.instance.Localize("$belrador_cp_tab_mods"));
        Place(button, handler, model.m_button);

        // The key hints of the last tab move over to the new one.
        foreach (GameObject hint in keyHints.Where(h => h != null && h.transform.IsChildOf(model.m_button.transform)))
        {
            hint.transform.SetParent(button.transform, false);
        }

        // An empty event rather than null, since the handler may invoke it when the tab is
        // clicked.
        handler.m_tabs.Add(new TabHandler.Tab { m_button = button, m_page = page, m_default = false, m_onClick = new UnityEngine.Events.UnityEvent() });
        Parasite.Log.LogDebug($"Mods tab added ({handler.m_tabs.Count} tabs).");
    }

    /// <remarks>
    ///     Placed after the last tab: by the layout group of the tab bar if any, else by
    ///     hand at the step of the native ones.
    /// </remarks>
    private static void Place(Button button, TabHandler handler, Button last)
    {
        var rect = (RectTransform)button.transform;
        var lastRect = (RectTransform)last.transform;
        // Directly after the last tab, in a bar that has a layout group this sibling order alone
        // decides placement.
        rect.SetSiblingIndex(lastRect.GetSiblingIndex() + 1);

        var layoutGroup = lastRect.parent.GetComponent<LayoutGroup>();
        if (layoutGroup != null)
        {
            Parasite.Log.LogDebug($"Tab bar placed by its {layoutGroup.GetType().Name}.");
            return;
        }

        // The new button is not in the list yet; the filter keeps the step measured between the
        // native tabs.
        Button[] others = handler.m_tabs.Where(tab => tab.m_button != null && tab.m_button != button)
            .Select(tab => tab.m_button).ToArray();
        // The step is the gap between the last two tabs, for example x 120 and 240 give (120, 0);
        // with a single tab it is the tab's width.
        Vector2 step = others.Length >= 2
            ? lastRect.anchoredPosition - ((RectTransform)others[others.Length - 2].transform).anchoredPosition
            : new Vector2(lastRect.rect.width, 0.0f);
        rect.anchoredPosition = lastRect.anchoredPosition + step;
        Parasite.Log.LogDebug($"Tab bar without layout group: button placed by hand, step {step}.");
    }
}
