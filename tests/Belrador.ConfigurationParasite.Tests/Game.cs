using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

// The library keeps its registered mods for the whole process, as in the game: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Belrador.ConfigurationParasite.Tests;

public enum Pace { Slow, Normal, Fast }

/// <summary>A mod declaring, through the library, one setting of each kind, a host setting and a consent question.</summary>
public abstract class SamplePlugin : BaseUnityPlugin
{
    public ParasiteMod Mod = null!;
    public ConfigEntry<bool> Flag = null!, HostFlag = null!, Share = null!, Asked = null!;
    public ConfigEntry<int> Count = null!;
    public ConfigEntry<Pace> Pace = null!;
    public ConfigEntry<string> Tags = null!;
    public ConfigEntry<KeyboardShortcut> Key = null!;

    private void Awake()
    {
        Mod = Parasite.Register(this, GetType().Name, "sample_cfg");
        var main = Mod.Section("Main");
        Flag = main.Bool("Flag", true, "A flag.");
        Count = main.Int("Count", 5, 0, 1000, "A count.");
        Pace = main.Enum("Pace", Tests.Pace.Normal, "A pace.");
        Tags = main.Choices("Tags", "a,x", new[] { "a", "b", "c" }, "Tags.");
        Key = main.Shortcut("Key", new KeyboardShortcut(KeyCode.F5), "A key.");
        main.FileOnly("Hidden", 2.5f, "Only in the file.", new AcceptableValueRange<float>(0f, 10f));
        HostFlag = Mod.Section("Host").Bool("HostFlag", false, "Chosen by the host.", SettingScope.Server);
        Share = main.FileOnly("Share", false, "Consent answer.");
        Asked = main.FileOnly("Asked", false, "Consent asked.");
        Mod.AskConsent(Share, Asked, "$sample_cfg_consent_title", "$sample_cfg_consent_text");
    }
}

[BepInPlugin("tests.files", "Files", "1.0.0")]
public sealed class Files : SamplePlugin;

[BepInPlugin("tests.edits", "Edits", "1.0.0")]
public sealed class Edits : SamplePlugin;

/// <summary>Plays the mod loader and the engine: two plug-ins loaded in a fresh config folder, frames on demand.</summary>
public static class Game
{
    public static readonly Files Files;
    public static readonly Edits Edits;

    static Game()
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "parasite-tests-" + Guid.NewGuid().ToString("N"));
        Files = new GameObject("Files").AddComponent<Files>();
        Edits = new GameObject("Edits").AddComponent<Edits>();
    }

    public static void Frames(int count, float seconds = 0.1f)
    {
        for (var i = 0; i < count; i++) EngineLoop.Tick(seconds);
    }

    /// <summary>A new settings screen, opened on its last tab.</summary>
    public static Settings OpenMods()
    {
        var screen = SettingsPrefab.Instantiate();
        Frames(1);
        screen.m_tabHandler.m_tabs.Last().m_button.onClick.Invoke();
        Frames(1);
        return screen;
    }

    public static GameObject Page(Settings screen, SamplePlugin plugin) =>
        screen.GetComponentsInChildren<RectTransform>(true).Single(rect => rect.name == "Mod_" + plugin.GetType().Name).gameObject;

    public static T Row<T>(Settings screen, SamplePlugin plugin, string key) =>
        Page(screen, plugin).GetComponentsInChildren<T>(true).First(row => ((Component)(object)row!).name == key);

    public static string[] Cfg(SamplePlugin plugin) => File.ReadAllLines(plugin.Config.ConfigFilePath);

    public static string Line(SamplePlugin plugin, string key) => Cfg(plugin).Single(line => line.StartsWith(key + " = "));

    /// <summary>A field of the hints the entry carries for configuration managers, read by name as they read it.</summary>
    public static object? Hint(ConfigEntryBase entry, string field)
    {
        var hints = entry.Description.Tags.Single();
        return hints.GetType().GetField(field)!.GetValue(hints);
    }
}
