/*
 * Builds a settings tab for the game's settings dialog that shows every registered mod. With one
 * mod it shows a title and a single ModPage; with several it shows a strip of cloned tab buttons
 * switched by a TabHandler, with one ModPage per mod. OK applies every page and then always
 * invokes the completion callback. The tab wires gamepad navigation between the sub-tab buttons,
 * the active page's controls and the dialog's Back and OK buttons, scrolls the page to follow the
 * gamepad selection, and runs key capture for ShortcutRow while blocking the dialog's navigation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Valheim.SettingsGui;

namespace Belrador.ConfigurationParasite.Ui
{
    internal sealed class ModsTab : MonoBehaviour, ISettingsTab
    {
        /// <summary>
        /// In seconds of unscaled time, measured from _captureStart.
        /// </summary>
        private const float CaptureTimeout = 10f;

        private readonly List<ModPage> _pages = new List<ModPage>();
        private readonly List<Button> _subTabButtons = new List<Button>();
        private global::Settings _settings;
        private Button _tabButtonTemplate;
        private GameObject[] _keyHints = new GameObject[0];
        /// <summary>
        /// Indexes both _pages and _subTabButtons, which are filled in the same order; with a
        /// single mod there are no buttons, and SubTabButton returns null.
        /// </summary>
        private int _activePage;
        private Button _back;
        private Button _ok;
        private ShortcutRow _capturing;
        /// <summary>
        /// The frame on which capture began; Capture skips that frame so the press that opened
        /// capture is not taken as the new shortcut.
        /// </summary>
        private int _captureFrame;
        private float _captureStart;
        /// <summary>
        /// Once following fails it stays false for the life of this component.
        /// </summary>
        private bool _followSelection = true;
        /// <summary>
        /// The last selection seen, so the page only re-centres when the selection changes.
        /// </summary>
        private GameObject _selected;

        /// <summary>
        /// Handlers are neither stored nor raised, so subscribers to this tab never receive a
        /// shared setting change.
        /// </summary>
        event Action<string, int> ISettingsTab.SharedSettingChanged
        {
            add { }
            remove { }
        }

        /// <summary>
        /// Build reads _settings and _tabButtonTemplate, so these must be set before Initialize.
        /// </summary>
        public void Setup(global::Settings settings, Button tabButtonTemplate, GameObject[] keyHints)
        {
            _settings = settings;
            _tabButtonTemplate = tabButtonTemplate;
            _keyHints = keyHints;
        }

        public void Initialize()
        {
            try
            {
                // A failure is only logged; whatever was built before the exception stays in
                // place.
                Build();
            }
            catch (Exception e)
            {
                Parasite.Log.LogWarning($"Mods tab content not built: {e}");
            }
        }

        public void OnTabOpen(Button backButton, Button okButton)
        {
            _back = backButton;
            _ok = okButton;
            try
            {
                // Navigation is rewired on every open, because the Back and OK buttons arrive as
                // parameters here.
                WireNavigation();
                SelectFirst();
            }
            catch (Exception e)
            {
                Parasite.Log.LogWarning($"Mods tab navigation not set up: {e}");
            }
        }

        public void OnOkAsync(OkActionCompletedHandler okActionCompletedCallback)
        {
            try
            {
                // Ends any open capture with no value before applying, so a row still waiting for
                // a key is closed first.
                EndCapture(null);
                // Pages apply in order; if one throws, the pages after it are not applied.
                foreach (var page in _pages) page.Apply();
            }
            catch (Exception e)
            {
                Parasite.Log.LogWarning($"Mods tab: settings not all saved: {e}");
            }
            finally
            {
                // This sits in finally, so the dialog gets its completion even when a page fails
                // to apply.
                okActionCompletedCallback?.Invoke();
            }
        }

        public void OnBack() => EndCapture(null);
        public void Terminate() { }
        /// <summary>
        /// When the tab is hidden mid-capture, the capture ends here; see EndCapture for why the
        /// unblock then happens at once.
        /// </summary>
        private void OnDisable() => EndCapture(null);

        public void StartCapture(ShortcutRow row)
        {
            // Ending any earlier capture first keeps at most one row capturing at a time.
            EndCapture(null);
            _capturing = row;
            _captureFrame = Time.frameCount;
            _captureStart = Time.unscaledTime;
            row.ShowPrompt();
            _settings.BlockNavigation(true);
        }

        private void Build()
        {
            var templates = NativeTemplates.Find(_settings);
            var isClient = Parasite.IsClient;
            var content = (RectTransform)transform;

            var subTabsRect = NativeControls.NewRect("SubTabs", content);
            subTabsRect.anchorMin = new Vector2(0f, 1f);
            subTabsRect.anchorMax = new Vector2(1f, 1f);
            subTabsRect.pivot = new Vector2(0.5f, 1f);
            subTabsRect.sizeDelta = new Vector2(-16f, 40f);
            subTabsRect.anchoredPosition = new Vector2(0f, -12f);

            var bodyRect = NativeControls.Stretch(NativeControls.NewRect("Body", content), 0f, 60f, 0f, 0f);

            // With one mod there is no TabHandler and no sub-tab button, so _subTabButtons stays
            // empty.
            if (Parasite.Mods.Count == 1)
            {
                var single = Parasite.Mods[0];
                var title = NativeControls.NewText("Title", subTabsRect, templates.HangingLabel, single.DisplayName, 1.3f, FontStyles.Bold);
                title.alignment = TextAlignmentOptions.MidlineLeft;
                NativeControls.Stretch(title.rectTransform, 16f, 0f, 0f, 0f);

                var page = ModPage.Build(single, bodyRect, templates, isClient, this);
                // No TabHandler exists on this path to switch pages, so the single page is
                // activated directly.
                page.Root.gameObject.SetActive(true);
                _pages.Add(page);
                Parasite.Log.LogDebug($"Mods tab built: single mod, no sub-tab, client: {isClient}.");
                return;
            }

            var strip = subTabsRect.gameObject.AddComponent<HorizontalLayoutGroup>();
            strip.spacing = 8f;
            strip.padding = new RectOffset(8, 8, 0, 0);
            strip.childAlignment = TextAnchor.MiddleLeft;
            strip.childControlWidth = true;
            strip.childControlHeight = true;
            strip.childForceExpandWidth = false;
            strip.childForceExpandHeight = false;

            var handler = subTabsRect.gameObject.AddComponent<TabHandler>();
            handler.m_gamepadInput = false;
            handler.m_keybaordInput = false;
            handler.m_tabKeyInput = false;

            // Sizes come from the template with a floor: a 100×30 template gives buttons 120 wide
            // and 36 high.
            var size = ((RectTransform)_tabButtonTemplate.transform).rect.size;
            foreach (var mod in Parasite.Mods)
            {
                var page = ModPage.Build(mod, bodyRect, templates, isClient, this);
                _pages.Add(page);

                var button = Instantiate(_tabButtonTemplate, subTabsRect, false);
                button.name = "SubTab_" + mod.DisplayName;
                NativeControls.Neutralize(button.gameObject);
                NativeControls.SetTabLabel(button, _tabButtonTemplate, _keyHints, mod.DisplayName);
                var layout = button.GetComponent<LayoutElement>() ?? button.gameObject.AddComponent<LayoutElement>();
                layout.preferredWidth = Mathf.Max(size.x, 120f);
                layout.preferredHeight = Mathf.Max(size.y, 36f);
                _subTabButtons.Add(button);

                // Only the first mod's tab is the default, since _pages.Count is 1 only right
                // after the first page is added.
                handler.m_tabs.Add(new TabHandler.Tab { m_button = button, m_page = page.Root, m_default = _pages.Count == 1 });
            }

            // The index is used directly for _pages, which is valid because tabs and pages were
            // added together in mod order.
            handler.ActiveTabChanged += index =>
            {
                _activePage = index;
                WireNavigation();
                SelectFirst();
            };
            Parasite.Log.LogDebug($"Mods tab built: {_pages.Count} sub-tab(s), client: {isClient}.");
        }

        private void WireNavigation()
        {
            // Nothing is wired when Build failed before adding any page.
            if (_pages.Count == 0) return;

            var selectables = _pages[_activePage].Selectables;
            var first = selectables.FirstOrDefault();
            var last = selectables.LastOrDefault();

            // Each sub-tab button links to its neighbours in the strip, with null at both ends,
            // and downward to the active page's first control, or to Back when the page has no
            // controls.
            for (var i = 0; i < _subTabButtons.Count; i++)
                NativeControls.SetNavigation(_subTabButtons[i],
                    null,
                    first ?? _back,
                    i > 0 ? _subTabButtons[i - 1] : null,
                    i < _subTabButtons.Count - 1 ? _subTabButtons[i + 1] : null);

            // The page's controls chain in list order: the first goes up to the active sub-tab
            // button (null with a single mod), and the last goes down to Back.
            for (var i = 0; i < selectables.Count; i++)
                NativeControls.SetNavigation(selectables[i],
                    i > 0 ? selectables[i - 1] : SubTabButton(),
                    i < selectables.Count - 1 ? selectables[i + 1] : _back,
                    null, null);

            if (_back != null && _ok != null)
            {
                // Back and OK lead up to the page's last control, or to the sub-tab button when
                // the page has no controls.
                var up = last ?? SubTabButton();
                GuiUtils.SetNavigationUp(_back, up);
                GuiUtils.SetNavigationUp(_ok, up);
            }
        }

        private Selectable SubTabButton()
            => _subTabButtons.Count > _activePage ? _subTabButtons[_activePage] : null;

        /// <summary>
        /// Gamepad only: the first setting of the active page (or its sub-tab button) gets
        /// the focus. Mouse and keyboard never get a focus ring.
        /// </summary>
        private void SelectFirst()
        {
            // Without an active gamepad nothing is selected, so mouse and keyboard users get no
            // focus ring.
            if (!ZInput.IsGamepadActive() || EventSystem.current == null || _pages.Count == 0) return;
            var first = _pages[_activePage].Selectables.FirstOrDefault() ?? SubTabButton();
            if (first != null) EventSystem.current.SetSelectedGameObject(first.gameObject);
        }

        private void Update()
        {
            if (_capturing != null)
            {
                try
                {
                    Capture();
                }
                catch (Exception e)
                {
                    Parasite.Log.LogWarning($"Key capture stopped: {e.Message}");
                    EndCapture(null);
                }
                return;
            }

            if (!_followSelection) return;

            try
            {
                FollowSelection();
            }
            catch (Exception e)
            {
                // Scrolling merely stops; all settings stay operable.
                Parasite.Log.LogWarning($"Mods tab stops following the gamepad selection: {e.Message}");
                _followSelection = false;
            }
        }

        private void FollowSelection()
        {
            if (!ZInput.IsExclusiveGamepadActive() || EventSystem.current == null) return;
            var current = EventSystem.current.currentSelectedGameObject;
            if (current == _selected) return;
            _selected = current;

            // The page re-centres only when the selection lies inside the active page's root, so
            // moving onto sub-tab buttons or dialog buttons does not scroll it.
            if (_selected != null && _pages.Count > 0 && _selected.transform.IsChildOf(_pages[_activePage].Root))
                _pages[_activePage].EnsureVisible.CenterOnItem((RectTransform)_selected.transform);
        }

        /// <summary>
        /// Captures one key press together with the held Shift, Control and Alt keys. Escape
        /// cancels, Backspace clears; a gamepad button or the timeout cancels too. Left and
        /// right mouse clicks are not captured.
        /// </summary>
        private void Capture()
        {
            // Skipping the start frame keeps the opening click or key from ending the capture at
            // once.
            if (Time.frameCount == _captureFrame) return;

            // For example, a capture started at 20.0 s is cancelled at 30.1 s, since 10.1 exceeds
            // 10; either way the row gets no value.
            if (Time.unscaledTime - _captureStart > CaptureTimeout || AnyGamepadButtonDown())
            {
                EndCapture(null);
                return;
            }

            // Escape ends with no value, while Backspace ends with KeyboardShortcut.Empty; Escape
            // is checked first, so it wins when both are pressed on the same frame.
            if (ZInput.GetKeyDown(KeyCode.Escape))
            {
                EndCapture(null);
                return;
            }
            if (ZInput.GetKeyDown(KeyCode.Backspace))
            {
                EndCapture(KeyboardShortcut.Empty);
                return;
            }

            // The first key in s_keys order that went down this frame wins. Modifiers are read
            // with GetKey, so those held at that moment count: holding Left Control and pressing K
            // yields K with LeftControl.
            foreach (var key in s_keys)
            {
                if (!ZInput.GetKeyDown(key)) continue;
                var modifiers = s_modifiers.Where(modifier => ZInput.GetKey(modifier)).ToArray();
                EndCapture(new KeyboardShortcut(key, modifiers));
                return;
            }
        }

        private static bool AnyGamepadButtonDown()
        {
            var pad = Gamepad.current;
            return pad != null && (pad.buttonSouth.wasPressedThisFrame || pad.buttonEast.wasPressedThisFrame
                || pad.buttonNorth.wasPressedThisFrame || pad.buttonWest.wasPressedThisFrame
                || pad.startButton.wasPressedThisFrame || pad.selectButton.wasPressedThisFrame);
        }

        private void EndCapture(KeyboardShortcut? value)
        {
            // This is a no-op without a capture, so OnBack, OnDisable and OK can all call it
            // freely.
            if (_capturing == null) return;
            _capturing.EndCapture(value);
            _capturing = null;
            // A coroutine cannot start on an inactive or disabled component, so in that case the
            // block is released at once instead of one frame later.
            if (isActiveAndEnabled)
            {
                StartCoroutine(UnblockNextFrame());
                return;
            }
            _settings.BlockNavigation(false);
        }

        /// <summary>
        /// Releases the navigation block one frame later, so the press that ended the capture
        /// is not also read as a navigation input.
        /// </summary>
        private IEnumerator UnblockNextFrame()
        {
            yield return null;
            _settings.BlockNavigation(false);
        }

        /// <summary>
        /// This must stay above s_keys: static initializers run in text order, and the s_keys
        /// filter reads this array.
        /// </summary>
        private static readonly KeyCode[] s_modifiers =
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl,
            KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt
        };

        /// <summary>Every key the game's input maps know, except left and right mouse button, Escape, Backspace and the modifiers.</summary>
        private static readonly KeyCode[] s_keys = ZInput.s_keyCodeToKeyMap.Keys
            .Concat(ZInput.s_keyCodeToMouseButtonMap.Keys)
            .Where(key => key != KeyCode.Mouse0 && key != KeyCode.Mouse1
                && key != KeyCode.Escape && key != KeyCode.Backspace && !s_modifiers.Contains(key))
            .Distinct()
            .ToArray();
    }
}
