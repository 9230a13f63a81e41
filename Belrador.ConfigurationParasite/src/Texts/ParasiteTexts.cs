using System;
using System.Collections.Generic;
using HarmonyLib;

namespace Belrador.ConfigurationParasite.Texts;

/// <remarks>
///     Texts of the library and of the mods, by language, registered in the game's
///     localization when it sets up a language and when texts are added.
/// </remarks>
internal static class ParasiteTexts
{
    /// <summary>
    /// The catalog starts with the library's own texts; mods add theirs later.
    /// </summary>
    private static readonly TextCatalog s_catalog = CreateCatalog();

    // Adds the texts of a mod, logs their problems and registers them if the
    // localization is ready.
    public static void Add(string owner, IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> byLanguage)
    {
        foreach (string problem in TextCatalog.Problems(byLanguage))
        {
            Parasite.Log.LogWarning($"Texts of {owner}: {problem}");
        }

        s_catalog.Add(byLanguage);
        // Texts added after the game set up its language would otherwise stay unregistered until
        // the next language change.
        RegisterIfReady();
    }

    // Registers the texts now if the game's localization already exists.
    public static void RegisterIfReady()
    {
        // The field, not the instance property, so the check creates no localization.
        Localization? localization = Localization.m_instance;
        if (localization is not null)
        {
            Register(localization, localization.GetSelectedLanguage());
        }
    }

    // Localizes the label, description and category of a setting.
    public static void Localize(Setting setting)
    {
        Localization? localization = Localization.m_instance;
        if (localization is null)
        {
            return;
        }

        setting.Attributes.DispName = localization.Localize(setting.LabelToken);
        setting.Attributes.Description = localization.Localize(setting.DescriptionToken);
        string category = localization.Localize(setting.Mod.SectionToken(setting.Section));
        // An untranslated token comes back in brackets: the section name is kept.
        setting.Attributes.Category = category.StartsWith("[", StringComparison.Ordinal) ? setting.Section : category;
    }

    private static TextCatalog CreateCatalog()
    {
        var catalog = new TextCatalog();
        catalog.Add(LibraryTexts.ByLanguage);
        return catalog;
    }

    // Adds our words for the language and localizes the settings of every mod.
    private static void Register(Localization localization, string language)
    {
        foreach (KeyValuePair<string, string> entry in s_catalog.Resolve(language))
        {
            localization.AddWord(entry.Key, entry.Value);
        }

        // Settings are localized again after every language setup, so their labels follow the
        // language.
        foreach (ParasiteMod mod in Parasite.Mods)
        {
            foreach (Setting setting in mod.Settings)
            {
                Localize(setting);
            }
        }
    }

    // Registers the texts whenever the game sets up a language.
    [HarmonyPatch(typeof(Localization), "SetupLanguage")]
    private static class SetupLanguagePatch
    {
        private static void Postfix(Localization __instance, string language)
        {
            // A failure must not break the game's own language setup.
            try
            {
                Register(__instance, language);
            }
            catch (Exception exception)
            {
                Parasite.Log.LogWarning($"Texts not registered for {language}: {exception}");
            }
        }
    }
}
