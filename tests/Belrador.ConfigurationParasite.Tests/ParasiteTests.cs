using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using ByLanguage = System.Collections.Generic.Dictionary<string, System.Collections.Generic.IReadOnlyDictionary<string, string>>;

namespace Belrador.ConfigurationParasite.Tests;

public sealed class ParasiteTests
{
    private static string English(string token) => LibraryTexts.ByLanguage["English"][token];

    [Fact]
    public void Texts_AreFoundInTheChosenLanguage_WithEnglishAsFallback()
    {
        var localization = Localization.instance;
        localization.SetupLanguage("French");
        try
        {
            // Added once the language is set up: registered at once.
            Game.Files.Mod.AddTexts(new ByLanguage
            {
                ["English"] = new Dictionary<string, string>
                {
                    ["$sample_cfg_main_flag"] = "Flag", ["$sample_cfg_main_flag_desc"] = "A flag to set.", ["$sample_cfg_section_main"] = "Main settings",
                },
                ["French"] = new Dictionary<string, string> { ["$sample_cfg_main_flag"] = "Drapeau", ["$sample_cfg_section_main"] = "Réglages" },
            });
            Assert.Equal("Drapeau", localization.Localize("$sample_cfg_main_flag"));
            // No French description was given, so the English one is used.
            Assert.Equal("A flag to set.", localization.Localize("$sample_cfg_main_flag_desc"));
            // A token with no text in any language gives the game's bracketed form, without the $.
            Assert.Equal("[sample_cfg_main_count]", localization.Localize("$sample_cfg_main_count"));
            // The display name Game.Hint reads follows the current language too.
            Assert.Equal("Drapeau", Game.Hint(Game.Files.Flag, "DispName"));
            Assert.Equal("Réglages", Game.Hint(Game.Files.Flag, "Category"));
            // A section without text keeps its name rather than the game's [token].
            Assert.Equal("Host", Game.Hint(Game.Files.HostFlag, "Category"));

            // Every language setup registers them again.
            localization.SetupLanguage("German");
            // Nothing was added for German, so English is the fallback.
            Assert.Equal("Flag", localization.Localize("$sample_cfg_main_flag"));
            Assert.Equal("Main settings", Game.Hint(Game.Files.Flag, "Category"));
            // The library's own texts do exist in German.
            Assert.Equal(LibraryTexts.ByLanguage["German"][LibraryTexts.HostedNote], localization.Localize(LibraryTexts.HostedNote));
        }
        finally
        {
            // English is restored for later tests, which compare against English texts.
            localization.SetupLanguage("English");
        }
    }

    [Fact]
    public void Settings_OfEachKind_AreWrittenToTheCfg()
    {
        var lines = Game.Cfg(Game.Files);
        Assert.Equal(new[] { "[Host]", "[Main]" }, lines.Where(line => line.StartsWith('[')));
        // Each kind keeps its own form: a lowercase bool, an enum and a KeyCode by name, a list
        // joined by commas, a float with a dot; '##' lines hold descriptions and '#' lines each
        // numeric range.
        foreach (var expected in new[]
                 {
                     "Flag = true", "Count = 5", "Pace = Normal", "Tags = a,x", "Key = F5", "Hidden = 2.5", "HostFlag = false",
                     "## A count.", "# Acceptable value range: From 0 to 1000", "# Acceptable value range: From 0 to 10",
                 })
            Assert.Contains(expected, lines);
        // Share is still written to the cfg, as the consent test shows, but its Browsable hint is
        // false.
        Assert.Equal(false, Game.Hint(Game.Files.Share, "Browsable"));
    }

    [Fact]
    public void ModsTab_IsAddedAfterTheLastTab()
    {
        var screen = SettingsPrefab.Instantiate();
        var tabs = screen.m_tabHandler.m_tabs;
        // The third tab is the added Mods tab; the second was the prefab's last.
        var mods = (RectTransform)tabs[2].m_button.transform;
        var last = (RectTransform)tabs[1].m_button.transform;

        Assert.Equal(3, tabs.Count);
        // Inactive texts included: the tab's caption and its key hint.
        Assert.Equal(new[] { "Mods", "E" }, mods.GetComponentsInChildren<TMP_Text>(true).Select(text => text.text));
        Assert.Same(mods, screen.m_tabKeyHints[1].transform.parent);
        Assert.Equal(last.GetSiblingIndex() + 1, mods.GetSiblingIndex());
        // Placed 160 to the right of the last tab, as well as right after it in sibling order.
        Assert.Equal(last.anchoredPosition.x + 160f, mods.anchoredPosition.x);
        Object.DestroyImmediate(screen.gameObject);
    }

    [Fact]
    public void Ok_WritesOnlyTheChangedValues_AndNothingBefore()
    {
        var plugin = Game.Edits;
        var before = Game.Cfg(plugin);
        // Starting values are read, not assumed, as other tests change this plugin; hadB says
        // whether Tags already holds b.
        var (flag, count, pace, hadB) = (plugin.Flag.Value, plugin.Count.Value, plugin.Pace.Value, ListValue.Contains(plugin.Tags.Value, "b"));
        var applied = 0;
        Action onApplied = () => applied++;
        // Applied must be raised once for the whole OK, not once per changed value.
        plugin.Mod.Applied += onApplied;

        var screen = Game.OpenMods();
        Game.Row<Toggle>(screen, plugin, "Flag").isOn = !flag;
        // Steps over 0..1000: 0,1,2,5,10,20...; index 3 is 5, index 4 is 10.
        Game.Row<Slider>(screen, plugin, "Count").value = count == 5 ? 4 : 3;
        // The next of the three Pace values, wrapping: 2 becomes 0.
        Game.Row<TMP_Dropdown>(screen, plugin, "Pace").value = ((int)pace + 1) % 3;
        // Tags shows one toggle per choice, all named Tags; the second stands for b.
        var b = Game.Page(screen, plugin).GetComponentsInChildren<Toggle>(true).Where(toggle => toggle.name == "Tags").ElementAt(1);
        b.isOn = !b.isOn;
        // Setting the slider to its own value raises no change event, so it adds nothing to the
        // edits.
        Game.Row<Slider>(screen, plugin, "Count").value = Game.Row<Slider>(screen, plugin, "Count").value;
        // Edits stay on the page until OK: neither the file nor the entry has changed yet.
        Assert.Equal(before, Game.Cfg(plugin));
        Assert.Equal(flag, plugin.Flag.Value);

        screen.m_okButton.onClick.Invoke();
        plugin.Mod.Applied -= onApplied;

        Assert.Equal(1, applied);
        // Except keeps only changed lines and Order sorts them; e.g. from Count 5 and Flag true
        // come Count = 10 and Flag = false, and Tags lists choices in order, then the foreign x.
        Assert.Equal(
            new[]
            {
                "Count = " + (count == 5 ? 10 : 5), "Flag = " + (!flag).ToString().ToLowerInvariant(),
                "Pace = " + (Pace)(((int)pace + 1) % 3), "Tags = " + (hadB ? "a,x" : "a,b,x"),
            },
            Game.Cfg(plugin).Except(before).Order());
    }

    [Fact]
    public void Ok_WithoutChanges_SavesNothingAndRaisesNothing()
    {
        var applied = 0;
        Action onApplied = () => applied++;
        Game.Edits.Mod.Applied += onApplied;
        var written = File.GetLastWriteTimeUtc(Game.Edits.Config.ConfigFilePath);

        Game.OpenMods().m_okButton.onClick.Invoke();
        Game.Edits.Mod.Applied -= onApplied;

        Assert.Equal(0, applied);
        // The file's write time shows whether OK saved at all.
        Assert.Equal(written, File.GetLastWriteTimeUtc(Game.Edits.Config.ConfigFilePath));
    }

    [Fact]
    public void Back_LeavesTheFileAsItWas()
    {
        var plugin = Game.Edits;
        var before = Game.Cfg(plugin);
        var flag = plugin.Flag.Value;

        var screen = Game.OpenMods();
        Game.Row<Toggle>(screen, plugin, "Flag").isOn = !flag;
        screen.m_backButton.onClick.Invoke();
        // One frame lets the screen's pending destruction happen.
        Game.Frames(1);

        // A destroyed Unity object converts to false.
        Assert.False(screen);
        Assert.Equal(flag, plugin.Flag.Value);
        Assert.Equal(before, Game.Cfg(plugin));
    }

    /// <summary>
    /// Cases: keys held together, the cfg value and the caption; backspace clears to None, escape
    /// cancels, and null means the Key line stays as it was and the caption isn't checked. The cfg
    /// puts the main key first, the caption the modifier.
    /// </summary>
    [Theory]
    [InlineData("leftCtrl,k", "K + LeftControl", "Left Ctrl + K")]
    [InlineData("backspace", "None", "None")]
    [InlineData("escape", null, null)]
    public void Shortcut_TakesTheNextKey(string keys, string? written, string? shown)
    {
        var plugin = Game.Edits;
        var before = Game.Line(plugin, "Key");
        var screen = Game.OpenMods();
        var button = Game.Row<Button>(screen, plugin, "Key");
        var caption = button.GetComponentsInChildren<TMP_Text>(true).Single(text => text.name == "Text");

        button.onClick.Invoke();
        Assert.Equal(English(LibraryTexts.PressKey), caption.text);
        var pressed = keys.Split(',').Select(key => Keyboard.current[key]!).ToList();
        // All keys go down together and stay down for one frame, so the chord is read before
        // release.
        pressed.ForEach(key => key.Press());
        Game.Frames(1);
        pressed.ForEach(key => key.Release());
        if (shown != null) Assert.Equal(shown, caption.text);
        screen.m_okButton.onClick.Invoke();

        Assert.Equal(written == null ? before : "Key = " + written, Game.Line(plugin, "Key"));
    }

    /// <summary>
    /// null: no ZNet object at all; true: a server; false: a client, the only case that hides host
    /// settings.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData(true)]
    [InlineData(false)]
    public void Scopes_AClientIsShownPlayerSettingsOnly(bool? server)
    {
        var net = server.HasValue ? new GameObject("ZNet").AddComponent<ZNet>() : null;
        if (net != null) net.m_isServer = server!.Value;
        var client = server == false;
        try
        {
            var screen = Game.OpenMods();
            var page = Game.Page(screen, Game.Files);
            // Every control's name but the scroll bar's; Distinct folds the Tags toggles into one
            // entry.
            var rows = page.GetComponentsInChildren<Selectable>(true).Where(row => row is not Scrollbar).Select(row => row.name).Distinct();
            Assert.Equal(new[] { "Flag", "Count", "Pace", "Tags", "Key" }.Concat(client ? [] : ["HostFlag"]), rows);
            // The hosted note shows exactly when the host rows do.
            Assert.Equal(!client, page.GetComponentsInChildren<TMP_Text>(true).Any(text => text.text == English(LibraryTexts.HostedNote)));

            // The driver re-reads the role once a second and hides host settings from configuration managers.
            Game.Frames(1, 1.1f);
            Assert.Equal(!client, Game.Hint(Game.Files.HostFlag, "Browsable"));
            Assert.Equal(true, Game.Hint(Game.Files.Flag, "Browsable"));
            screen.m_backButton.onClick.Invoke();
        }
        finally
        {
            if (net != null) Object.DestroyImmediate(net.gameObject);
            // Another second after ZNet is gone, so the next re-read restores the role for later
            // tests.
            Game.Frames(1, 1.1f);
        }
    }

    [Fact]
    public void Consent_IsAskedOnTheMainMenu_OneModAtATime()
    {
        // Read only for what its getter does, so that plugin exists before the menu scene.
        _ = Game.Files;
        var scene = new GameObject("FejdStartup");
        scene.AddComponent<FejdStartup>().m_mainMenu = new GameObject("MainMenu");
        scene.AddComponent<UnifiedPopup>();
        try
        {
            // No popup in the first ten frames; the menu has to settle first.
            Game.Frames(10);
            Assert.Null(UnifiedPopup.Current);
            Game.Frames(10);
            var first = Assert.IsType<YesNoPopup>(UnifiedPopup.Current);
            // The title token has no text, so the bracketed form shows.
            Assert.Equal("[sample_cfg_consent_title]", first.header);
            first.yesCallback();
            // The next question waits for the menu to settle again.
            Game.Frames(20);
            Assert.IsType<YesNoPopup>(UnifiedPopup.Current).noCallback();
            Game.Frames(20);

            Assert.Null(UnifiedPopup.Current);
            // Files got the first question (yes) and Edits the second (no): both are marked asked,
            // only Files shares.
            Assert.Equal((true, true, false, true), (Game.Files.Share.Value, Game.Files.Asked.Value, Game.Edits.Share.Value, Game.Edits.Asked.Value));
            Assert.Contains("Share = true", Game.Cfg(Game.Files));
        }
        finally
        {
            // MainMenu is its own root object, not under scene, so it is destroyed on its own.
            Object.DestroyImmediate(FejdStartup.instance.m_mainMenu);
            Object.DestroyImmediate(scene);
        }
    }

    /// <summary>
    /// First case: a and b in choice order, then the foreign x. Second: the set already matches
    /// despite order and spaces, so Edit returns null. Third: blanks and empty entries leave
    /// nothing foreign, so unchecking all gives an empty string.
    /// </summary>
    [Theory]
    [InlineData("a,x", "a,b", "a,b,x")]
    [InlineData("b , a", "a,b", null)]
    [InlineData(" a,,b ", "", "")]
    public void ListValue_Edit_KeepsChoiceOrderThenForeignEntries(string initial, string checkedChoices, string? expected) =>
        Assert.Equal(expected, ListValue.Edit(initial, new[] { "a", "b", "c" }, ListValue.Split(checkedChoices)));
}
