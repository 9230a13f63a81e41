using ChestNetwork.Core.Multiplayer;
using ChestNetwork.Plugin.Consumption;
using HarmonyLib;
using UnityEngine;

namespace ChestNetwork.Plugin.Patches;

/// <summary>
/// Holds a craft whose materials a session credit would cover while containers are still opening,
/// instead of letting the game fail the attempt. While held, the craft timer is kept where it was,
/// and a hold that produces nothing ends after a bounded time.
/// </summary>
[HarmonyPatch]
internal static class CraftHoldPatch
{
    private const double MaxHoldSeconds = 8.0;
    private const double QuietSeconds = 5.0;
    private const double StaleSeconds = 1.0;

    private static readonly CommitHold Hold = new(MaxHoldSeconds, QuietSeconds, StaleSeconds);
    private static int s_heldFrame = -1;
    private static float s_heldTimer;

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
    [HarmonyPrefix]
    private static bool BeforeCrafting(InventoryGui __instance, Player player)
    {
        Recipe recipe = __instance.m_craftRecipe;
        // Any call without an active session, a recipe or the local player ends a running hold.
        if (!CreditSession.Active || recipe == null || player != Player.m_localPlayer)
        {
            Hold.End();
            return true;
        }

        // Target quality: upgrading a quality 2 item checks quality 3 amounts, and a new craft
        // checks quality 1.
        int quality = __instance.m_craftUpgradeItem == null ? 1 : __instance.m_craftUpgradeItem.m_quality + 1;
        // With multi-crafting at 5, the materials for five crafts are checked.
        int multiplier = __instance.m_multiCrafting ? __instance.m_multiCraftAmount : 1;
        bool waiting = RequirementPatches.CraftWaitsForContainers(player, recipe, quality, multiplier);

        // When no hold is due, vanilla crafts or fails as usual.
        if (!Hold.ShouldHold(recipe, waiting, Time.time))
        {
            return true;
        }

        // The waiting message is withheld once the hold goes quiet.
        if (!Hold.IsQuiet(Time.time))
        {
            RequirementPatches.ShowWaiting(player);
        }

        // Frame and timer are kept so the UpdateRecipe postfix in this same frame can put the
        // timer back.
        s_heldFrame = Time.frameCount;
        s_heldTimer = __instance.m_craftTimer;
        return false;
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
    [HarmonyPostfix]
    private static void AfterRecipeUpdate(InventoryGui __instance)
    {
        // The timer is restored only in the frame that held the craft, so a held craft makes no
        // progress.
        if (s_heldFrame == Time.frameCount)
        {
            __instance.m_craftTimer = s_heldTimer;
        }
    }
}
