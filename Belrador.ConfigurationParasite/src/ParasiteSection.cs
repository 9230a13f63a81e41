/*
 * Turns one section's declarations into bound BepInEx entries. Each typed method passes a kind and
 * scope to Declare, which binds the entry with a fresh ConfigurationManagerAttributes, wraps it in
 * a Setting appended to the mod, and hands that Setting to ParasiteTexts.Localize. FileOnly skips
 * all of this and only binds. The section name serves as both the .cfg section and the drawer
 * category.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Belrador.ConfigurationParasite.Texts;

namespace Belrador.ConfigurationParasite
{
    /// <summary>Declares the settings of one section; every declaration registers its setting on the mod.</summary>
    public sealed class ParasiteSection
    {
        private readonly ParasiteMod _mod;
        private readonly string _name;

        internal ParasiteSection(ParasiteMod mod, string name)
        {
            _mod = mod;
            _name = name;
        }

        public ConfigEntry<bool> Bool(string key, bool defaultValue, string description, SettingScope scope = SettingScope.Shared)
            => Declare(key, defaultValue, description, null, SettingKind.Bool, scope);

        /// <summary>
        /// min and max become an AcceptableValueRange on the entry; as with Bool, the scope
        /// defaults to Shared.
        /// </summary>
        public ConfigEntry<int> Int(string key, int defaultValue, int min, int max, string description, SettingScope scope = SettingScope.Shared)
            => Declare(key, defaultValue, description, new AcceptableValueRange<int>(min, max), SettingKind.Int, scope);

        /// <summary>
        /// Enum, Choices and Shortcut are always Shared; only Bool and Int accept a scope.
        /// </summary>
        public ConfigEntry<T> Enum<T>(string key, T defaultValue, string description) where T : struct, Enum
            => Declare(key, defaultValue, description, null, SettingKind.Enum, SettingScope.Shared);

        /// <summary>Free string from a fixed set of choices.</summary>
        public ConfigEntry<string> Choices(string key, string defaultValue, IReadOnlyList<string> choices, string description)
        {
            var entry = Declare(key, defaultValue, description, null, SettingKind.Choices, SettingScope.Shared);
            // Declare has just appended this setting, so it is the last item in the mod's list;
            // any Add between these two lines would attach the choices to the wrong setting.
            _mod.Settings[_mod.Settings.Count - 1].Choices = choices;
            return entry;
        }

        public ConfigEntry<KeyboardShortcut> Shortcut(string key, KeyboardShortcut defaultValue, string description)
            => Declare(key, defaultValue, description, null, SettingKind.Shortcut, SettingScope.Shared);

        /// <summary>
        /// A file-only setting: hidden from the in-game panel, still read and written in the
        /// .cfg file. The attributes travel on the entry for third-party configuration UIs.
        /// </summary>
        public ConfigEntry<T> FileOnly<T>(string key, T defaultValue, string description, AcceptableValueBase acceptableValues = null)
        {
            // No Setting wraps this entry, so the driver never changes its Browsable, it gets no
            // Category or Order, and it is neither localized nor counted in the mod's settings.
            var attributes = new ConfigurationManagerAttributes { Browsable = false };
            return _mod.Config.Bind(_name, key, defaultValue, new ConfigDescription(description, acceptableValues, attributes));
        }

        private ConfigEntry<T> Declare<T>(string key, T defaultValue, string description, AcceptableValueBase acceptable, SettingKind kind, SettingScope scope)
        {
            // Order counts across the whole mod, not per section, so earlier declarations get
            // higher numbers: the first setting gets 0, the second -1, the third -2. Declaration
            // order within a category is kept even when other sections came in between.
            var attributes = new ConfigurationManagerAttributes
            {
                Category = _name,
                Order = -_mod.Settings.Count,
                Browsable = true
            };
            var entry = _mod.Config.Bind(_name, key, defaultValue, new ConfigDescription(description, acceptable, attributes));
            // The same attributes object goes to both Bind and the Setting, so the driver's
            // Browsable writes reach what ConfigurationManager reads from the entry.
            var setting = new Setting(_mod, _name, entry, kind, scope, attributes);
            _mod.Add(setting);
            // Localize runs after Add, so the setting is already in the mod's list when it is
            // called.
            ParasiteTexts.Localize(setting);
            return entry;
        }
    }
}
