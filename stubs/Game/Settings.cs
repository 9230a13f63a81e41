// Stand-in for the game's settings screen (Settings) and its tab bar (TabHandler). On Awake the
// screen initializes the ISettingsTab of every tab page and wires OK and Back; opening a tab tells
// its page (OnTabOpen); OK asks every page to apply and closes once all have answered; Back tells
// every page and closes. The screen is made anew for each opening (see SettingsPrefab) and
// destroyed when it closes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Valheim.SettingsGui;

public class Settings : MonoBehaviour
{
    public TabHandler m_tabHandler;
    /// <summary>The key hints shown on the tab bar.</summary>
    public GameObject[] m_tabKeyHints;
    public Button m_backButton;
    public Button m_okButton;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_okButton.onClick.AddListener(OnOk);
        m_backButton.onClick.AddListener(OnBack);
        m_tabHandler.ActiveTabChanged += index => Page(m_tabHandler.m_tabs[index])?.OnTabOpen(m_backButton, m_okButton);
        foreach (var page in Pages()) page.Initialize();
    }

    /// <summary>While blocked, the tab bar does not switch tabs.</summary>
    public void BlockNavigation(bool block) => m_tabHandler.enabled = !block;

    private void OnOk()
    {
        var pages = Pages();
        var waiting = pages.Length;
        if (waiting == 0) Close();
        foreach (var page in pages)
            page.OnOkAsync(() =>
            {
                if (--waiting == 0) Close();
            });
    }

    private void OnBack()
    {
        foreach (var page in Pages()) page.OnBack();
        Close();
    }

    private void Close()
    {
        foreach (var page in Pages()) page.Terminate();
        Destroy(gameObject);
    }

    private ISettingsTab[] Pages() => m_tabHandler.m_tabs.Select(Page).Where(page => page != null).ToArray();

    private static ISettingsTab Page(TabHandler.Tab tab) => tab.m_page != null ? tab.m_page.GetComponent<ISettingsTab>() : null;
}

/// <summary>Shows one page at a time. From its first frame each tab's button opens its tab; Q and E
/// (keyboard), Tab, and the shoulder buttons (gamepad) step through the tabs where allowed.</summary>
public class TabHandler : MonoBehaviour
{
    [Serializable]
    public class Tab
    {
        public Button m_button;
        public RectTransform m_page;
        public bool m_default;
        public UnityEvent m_onClick;
    }

    public List<Tab> m_tabs = new();
    public bool m_gamepadInput = true;
    public bool m_keybaordInput = true;
    public bool m_tabKeyInput = true;

    private int m_selected = -1;

    public event Action<int> ActiveTabChanged;

    public void SetActiveTab(int index)
    {
        m_selected = index;
        for (var i = 0; i < m_tabs.Count; i++)
            if (m_tabs[i].m_page != null) m_tabs[i].m_page.gameObject.SetActive(i == index);
        m_tabs[index].m_onClick?.Invoke();
        ActiveTabChanged?.Invoke(index);
    }

    private void Start()
    {
        for (var i = 0; i < m_tabs.Count; i++)
        {
            var index = i;
            if (m_tabs[i].m_button != null) m_tabs[i].m_button.onClick.AddListener(() => SetActiveTab(index));
        }
        if (m_tabs.Count > 0) SetActiveTab(Math.Max(0, m_tabs.FindIndex(tab => tab.m_default)));
    }

    private void Update()
    {
        var pad = Gamepad.current;
        var step = 0;
        if (m_keybaordInput && ZInput.GetKeyDown(KeyCode.Q)) step--;
        if (m_keybaordInput && ZInput.GetKeyDown(KeyCode.E)) step++;
        if (m_tabKeyInput && ZInput.GetKeyDown(KeyCode.Tab)) step++;
        if (m_gamepadInput && pad != null && pad.leftShoulder.wasPressedThisFrame) step--;
        if (m_gamepadInput && pad != null && pad.rightShoulder.wasPressedThisFrame) step++;
        if (step != 0 && m_tabs.Count > 0) SetActiveTab(Math.Max(0, Math.Min(m_tabs.Count - 1, m_selected + step)));
    }
}
