/*
 * Takes over Player.ConsumeResources for the local player while network features are on. It maps
 * the requirements to core counts and commits them through a ConsumeAction. The game's own
 * consumption then still runs unless the outcome is Aborted or Failed. Other players, disabled
 * features and null requirements fall straight through to the game.
 */
using ChestNetwork.Core.Actions;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Consumption;
using ChestNetwork.Plugin.Net;
using HarmonyLib;

namespace ChestNetwork.Plugin.Patches;

[HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
internal static class ConsumeResourcesPatch
{
    private static bool Prefix(
        Player __instance,
        Piece.Requirement[] requirements,
        int qualityLevel,
        int itemQuality,
        int multiplier)
    {
        if (!NetworkSession.FeaturesEnabled || __instance != Player.m_localPlayer ||
            requirements == null)
        {
            return true;
        }

        var needed = RequirementMapper.ToCore(__instance, requirements, qualityLevel,
            itemQuality, multiplier);
        var action = new ConsumeAction(__instance, needed, requirements);
        var outcome = action.CommitNow();
        return outcome != CommitOutcome.Aborted && outcome != CommitOutcome.Failed;
    }
}
