// Stand-in for the mod loader's ConfigFile (BepInEx.Configuration): a .cfg file of [Section]s and
// "Key = value" lines. It is read when made; Bind gives an entry its value from the file (or its
// default) and saves; Save writes every entry with its description, type, default and acceptable
// values as comments above it, and keeps the lines of the file that no entry claims. A change of an
// entry's value raises SettingChanged; the file lists its entries by definition.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public sealed class SettingChangedEventArgs : EventArgs
{
}

public sealed class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
{
    private readonly BepInPlugin? _owner;
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
    /// <summary>Values read from the file that no entry is bound to yet.</summary>
    private readonly Dictionary<ConfigDefinition, string> _orphans = new();

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin? ownerMetadata = null)
    {
        ConfigFilePath = configPath;
        _owner = ownerMetadata;
        if (File.Exists(configPath)) Read();
        else if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }

    /// <summary>When set, every change of a value saves the file.</summary>
    public bool SaveOnConfigSet { get; set; } = true;

    public event EventHandler<SettingChangedEventArgs>? SettingChanged;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null) =>
        Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

    /// <summary>A second bind of the same section and key gives the same entry.</summary>
    public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription? configDescription = null)
    {
        if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;

        var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
        _entries[definition] = entry;
        if (_orphans.TryGetValue(definition, out var text))
        {
            _orphans.Remove(definition);
            if (ConfigText.TryParse(text, typeof(T), out var value)) entry.BoxedValue = value;
        }
        if (SaveOnConfigSet) Save();
        return entry;
    }

    public void Save()
    {
        var text = new StringBuilder();
        if (_owner != null)
            text.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").AppendLine(_owner.Version)
                .Append("## Plugin GUID: ").AppendLine(_owner.GUID).AppendLine();

        var sections = _entries.Keys.Concat(_orphans.Keys).Select(definition => definition.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal);
        foreach (var section in sections)
        {
            text.Append('[').Append(section).AppendLine("]").AppendLine();
            foreach (var entry in _entries.Values.Where(e => e.Definition.Section == section).OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
            {
                foreach (var line in entry.Description.Description.Split('\n').Where(line => line.Trim().Length > 0))
                    text.Append("## ").AppendLine(line.Trim());
                text.Append("# Setting type: ").AppendLine(entry.SettingType.Name)
                    .Append("# Default value: ").AppendLine(ConfigText.Of(entry.DefaultValue));
                if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                text.Append(entry.Definition.Key).Append(" = ").AppendLine(ConfigText.Of(entry.BoxedValue)).AppendLine();
            }
            foreach (var orphan in _orphans.Where(o => o.Key.Section == section).OrderBy(o => o.Key.Key, StringComparer.Ordinal))
                text.Append(orphan.Key.Key).Append(" = ").AppendLine(orphan.Value).AppendLine();
        }

        var folder = Path.GetDirectoryName(ConfigFilePath);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    /// <summary>Forgets the entry (and a value the file held for it); false when there was none.</summary>
    public bool Remove(ConfigDefinition key) => _entries.Remove(key) | _orphans.Remove(key);

    public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    internal void OnSettingChanged()
    {
        if (SaveOnConfigSet) Save();
        SettingChanged?.Invoke(this, new SettingChangedEventArgs());
    }

    private void Read()
    {
        var section = string.Empty;
        foreach (var raw in File.ReadAllLines(ConfigFilePath))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
            if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
            {
                section = line.Substring(1, line.Length - 2).Trim();
                continue;
            }
            var equals = line.IndexOf('=');
            if (equals > 0) _orphans[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
        }
    }
}

/// <summary>Values as the file writes them: invariant numbers, lower-case booleans, enum and key names.</summary>
internal static class ConfigText
{
    public static string Of(object value) => value switch
    {
        bool flag => flag ? "true" : "false",
        IFormattable formattable and not Enum => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    };

    /// <summary>False when the text is no value of the type; the entry then keeps its default.</summary>
    public static bool TryParse(string text, Type type, out object value)
    {
        try
        {
            value = type == typeof(string) ? text
                : type.IsEnum ? Enum.Parse(type, text, true)
                : type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            return true;
        }
        catch (Exception e) when (e is FormatException or ArgumentException or InvalidCastException or OverflowException)
        {
            value = null!;
            return false;
        }
    }
}
