/*
 * Internal record of one declared setting: the owning mod, its section, the bound entry, its kind
 * and scope, and the attributes object shared with the entry. Its text tokens are built once, at
 * construction, from the mod's prefix, the section and the entry key.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace Belrador.ConfigurationParasite
{
    internal sealed class Setting
    {
        /// <summary>
        /// Empty unless ParasiteSection.Choices sets it right after declaration; other kinds keep
        /// the empty array, never null.
        /// </summary>
        public IReadOnlyList<string> Choices { get; set; } = Array.Empty<string>();

        public Setting(ParasiteMod mod, string section, ConfigEntryBase entry, SettingKind kind, SettingScope scope, ConfigurationManagerAttributes attributes)
        {
            Mod = mod;
            Section = section;
            Entry = entry;
            Kind = kind;
            Scope = scope;
            Attributes = attributes;
            LabelToken = SettingTokens.Label(mod.TextPrefix, section, entry.Definition.Key);
            DescriptionToken = SettingTokens.Description(mod.TextPrefix, section, entry.Definition.Key);
        }

        public ParasiteMod Mod { get; }
        public string Section { get; }
        public ConfigEntryBase Entry { get; }
        public SettingKind Kind { get; }
        public SettingScope Scope { get; }
        public ConfigurationManagerAttributes Attributes { get; }
        public string LabelToken { get; }
        public string DescriptionToken { get; }

        public string ChoiceToken(string choice) => SettingTokens.Choice(Mod.TextPrefix, Section, Entry.Definition.Key, choice);
        /// <summary>
        /// The driver calls this once per role change with the current client flag and writes the
        /// result into Attributes.Browsable.
        /// </summary>
        public bool IsVisible(bool isClient) => SettingVisibility.IsVisible(Scope, isClient);
    }
}
