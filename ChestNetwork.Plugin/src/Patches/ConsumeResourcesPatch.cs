using System.Collections.Generic;
using ChestNetwork.Core;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Consumption;
using HarmonyLib;

namespace ChestNetwork.Plugin.Patches;

/// <summary>
/// While a credit session is active, the local player's resource consumption is paid through the
/// session. A prefix handling the call entirely avoids a double spend: when the session pays,
/// letting Player.ConsumeResources run too would spend again.
/// </summary>
[HarmonyPatch(typeof(Player), "ConsumeResources")]
internal static class ConsumeResourcesPatch
{
    private static bool Prefix(Player __instance, Piece.Requirement[] requirements,
        int qualityLevel, int itemQuality, int multiplier)
    {
        // Only the local player's calls go through the session. Other players, an inactive session
        // or null requirements run vanilla unchanged.
        if (!CreditSession.Active || __instance != Player.m_localPlayer || requirements == null)
        {
            return true;
        }

        // The same quality level, item quality and multiplier that vanilla received are passed on,
        // so the session counts the amounts this call asks for.
        IReadOnlyList<Requirement> translated = RequirementMapper.ToCore(
            __instance, requirements, qualityLevel, itemQuality, multiplier);

        // Pay returns true only when the session covered the whole call. False hands the call
        // back to the game untouched, falling through to vanilla's own inventory-only search.
        return !CreditSession.Pay(__instance, translated, requirements);
    }
}
