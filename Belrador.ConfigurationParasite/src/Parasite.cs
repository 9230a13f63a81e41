/*
 * Registers hosting mods in one shared static list. On the first registration only, it applies
 * every Harmony patch class in this assembly and creates a hidden, persistent GameObject that
 * carries ParasiteDriver. Each of these steps runs through Guard, which logs a warning instead of
 * throwing, so a failed patch or driver leaves the other steps and the registration itself in
 * place. The driver, the consent flow and the Mods tab all read Mods.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Belrador.ConfigurationParasite.Texts;
using UnityEngine;

namespace Belrador.ConfigurationParasite
{
    public static class Parasite
    {
        public const string HarmonyId = "belrador.configurationparasite";

        internal static ManualLogSource Log { get; } = BepInEx.Logging.Logger.CreateLogSource("ConfigurationParasite");

        /// <summary>
        /// Registration order is the order in which the Mods tab builds its pages and in which
        /// Consent looks for pending questions.
        /// </summary>
        private static readonly List<ParasiteMod> s_mods = new List<ParasiteMod>();
        private static Harmony s_harmony;

        internal static IReadOnlyList<ParasiteMod> Mods => s_mods;

        /// <summary>
        /// Registration, and the single place the patching and the driver start. Every part acts
        /// independently: a failure is logged, the config file stays editable.
        /// </summary>
        public static ParasiteMod Register(BaseUnityPlugin plugin, string displayName, string textPrefix)
        {
            var mod = new ParasiteMod(plugin.Config, displayName, textPrefix);
            s_mods.Add(mod);

            // s_harmony doubles as the started flag and is set before patching, so even when
            // patching or the driver fails, a later Register neither patches again nor creates a
            // second driver.
            if (s_harmony == null)
            {
                s_harmony = new Harmony(HarmonyId);
                PatchEach(s_harmony);
                Guard("driver", () =>
                {
                    var driver = new GameObject("ConfigurationParasite");
                    UnityEngine.Object.DontDestroyOnLoad(driver);
                    // DontDestroyOnLoad keeps the driver across scene loads, and HideAndDontSave
                    // keeps it out of the hierarchy and out of saved scenes.
                    driver.hideFlags = HideFlags.HideAndDontSave;
                    driver.AddComponent<ParasiteDriver>();
                });
            }

            // This sits outside the first-time block, so it runs on every registration.
            Guard("texts", ParasiteTexts.RegisterIfReady);
            return mod;
        }

        private static void PatchEach(Harmony harmony)
        {
            // Only types that carry HarmonyPatch themselves are patched, since inherited
            // attributes are ignored, and each type gets its own Guard so that one failing class
            // does not stop the rest.
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Parasite).Assembly))
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0)
                    Guard("patch " + type.Name, () => harmony.CreateClassProcessor(type).Patch());
        }

        private static void Guard(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Log.LogWarning($"{what} unavailable, settings stay editable in the .cfg file: {e}");
            }
        }

        /// <summary>
        /// False when ZNet.instance is null, for example on the main menu, and false when it
        /// reports IsServer; true only in a running game that is not the server.
        /// </summary>
        internal static bool IsClient => ZNet.instance != null && !ZNet.instance.IsServer();
    }
}
