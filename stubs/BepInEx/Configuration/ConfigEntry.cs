// Stand-in for the mod loader's config entries (BepInEx.Configuration): a setting's section and key,
// its description with acceptable values and tags, and its value, which is kept within the
// acceptable values and saved by its file when the file saves on every set.
using System;

namespace BepInEx.Configuration;

public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
{
    public ConfigDefinition(string section, string key)
    {
        Section = section;
        Key = key;
    }

    public string Section { get; }
    public string Key { get; }

    public bool Equals(ConfigDefinition? other) => other is not null && Section == other.Section && Key == other.Key;
    public override bool Equals(object? obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => (Section, Key).GetHashCode();
    public override string ToString() => Section + "." + Key;
}

public sealed class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null, params object[] tags)
    {
        // A null description becomes an empty string in this stub, whereas BepInEx's
        // ConfigDescription throws ArgumentNullException.
        Description = description ?? string.Empty;
        AcceptableValues = acceptableValues;
        Tags = tags ?? Array.Empty<object>();
    }

    public string Description { get; }
    public AcceptableValueBase? AcceptableValues { get; }
    /// <summary>Objects travelling with the entry for whoever reads them (configuration managers).</summary>
    public object[] Tags { get; }
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);

    /// <summary>The comment line written above the entry in the file.</summary>
    public abstract string ToDescriptionString();
}

public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue)
    {
        if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue.");
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }
    public T MaxValue { get; }

    public override object Clamp(object value) =>
        MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

    public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription? description)
    {
        // This stub checks nothing. BepInEx throws on a null file, definition or type, and on
        // acceptable values whose type does not fit the setting.
        ConfigFile = configFile;
        Definition = definition;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = description ?? new ConfigDescription(string.Empty);
    }

    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public ConfigDescription Description { get; }

    public abstract object BoxedValue { get; set; }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription? description)
        : base(configFile, definition, typeof(T), defaultValue!, description)
    {
        _value = Clamped(defaultValue);
    }

    public T Value
    {
        get => _value;
        set
        {
            var clamped = Clamped(value);
            if (Equals(_value, clamped)) return;
            _value = clamped;
            // Only the file is told here, whereas BepInEx's entry also raises its own
            // SettingChanged event.
            ConfigFile.OnSettingChanged();
        }
    }

    public override object BoxedValue
    {
        get => _value!;
        set => Value = (T)value;
    }

    private T Clamped(T value) => Description.AcceptableValues is { } acceptable && value is not null ? (T)acceptable.Clamp(value) : value;
}
