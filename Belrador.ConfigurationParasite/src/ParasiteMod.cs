using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Belrador.ConfigurationParasite.Texts;

namespace Belrador.ConfigurationParasite
{
    /// <summary>
    /// One hosting mod: its file, its title and its translations. Settings are declared through
    /// the section builder; everything known after declaration stays internal.
    /// </summary>
    public sealed class ParasiteMod
    {
        private readonly List<Setting> _settings = new List<Setting>();
        private readonly List<string> _sections = new List<string>();

        /// <summary>
        /// Kept in call order, which is the order the questions are asked within this mod.
        /// </summary>
        internal List<ConsentRequest> ConsentRequests { get; } = new List<ConsentRequest>();

        internal ParasiteMod(BepInEx.Configuration.ConfigFile config, string displayName, string textPrefix)
        {
            Config = config;
            DisplayName = displayName;
            // Lowercased once, so every token built from it uses the same case.
            TextPrefix = textPrefix.ToLowerInvariant();
        }

        internal BepInEx.Configuration.ConfigFile Config { get; }
        internal string DisplayName { get; }
        internal string TextPrefix { get; }
        internal IReadOnlyList<Setting> Settings => _settings;
        internal IReadOnlyList<string> Sections => _sections;

        /// <summary>Raised after every successful Apply; the host applies into its settings and commits.</summary>
        public event Action Applied;

        /// <summary>True while the panel writes working values back; a link to the .cfg must survive that.</summary>
        public bool IsApplying { get; internal set; }

        internal void RaiseApplied() => Applied?.Invoke();

        /// <summary>
        /// This mod's translations, shipped inside the mod: language → token → text.
        /// </summary>
        public void AddTexts(IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> byLanguage)
            => ParasiteTexts.Add(DisplayName, byLanguage);

        /// <summary>
        /// Registers a yes/no consent question: on the main menu, while the question is
        /// unanswered, the player picks once and the answer is stored in the setting.
        /// </summary>
        public void AskConsent(ConfigEntry<bool> setting, ConfigEntry<bool> asked, string titleToken, string textToken)
            => ConsentRequests.Add(new ConsentRequest(setting, asked, titleToken, textToken));

        /// <summary>A section (container) in the configuration; declaration order is display order.</summary>
        public ParasiteSection Section(string name)
        {
            // A repeated section name keeps its first position; each call still returns a new
            // builder for the same name.
            if (!_sections.Contains(name)) _sections.Add(name);
            return new ParasiteSection(this, name);
        }

        /// <summary>
        /// Both tokens use the lowercased prefix.
        /// </summary>
        internal string SectionToken(string section) => SettingTokens.Section(TextPrefix, section);
        internal string EnumToken(Type enumType, object value) => SettingTokens.EnumValue(TextPrefix, enumType.Name, value.ToString());

        internal void Add(Setting setting) => _settings.Add(setting);
    }
}
