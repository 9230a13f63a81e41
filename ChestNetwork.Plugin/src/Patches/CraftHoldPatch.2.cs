/*
 * Holds a craft back while some of its resources are in containers that can be counted but not yet
 * committed. Before DoCrafting, CommitHold decides whether to hold; when it does, the original is
 * skipped. The object ids the consume action anticipates needing are recorded for HeldNeeds, and
 * the craft timer is saved. The UpdateRecipe postfix in the same frame then writes that timer
 * back.
 */
using System.Collections.Generic;
using ChestNetwork.Core.Actions;
using ChestNetwork.Core.Multiplayer;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Consumption;
using ChestNetwork.Plugin.Net;
using HarmonyLib;
using UnityEngine;

namespace ChestNetwork.Plugin.Patches;

[HarmonyPatch]
internal static class CraftHoldPatch
{
    private const double MaxHoldSeconds = 8d;
    private const double QuietSeconds = 5d;
    private const double StaleSeconds = 1d;

    private static readonly CommitHold Hold = new(
        MaxHoldSeconds, QuietSeconds, StaleSeconds);
    private static int s_heldFrame = -1;
    private static float s_heldTimer;
    private static HashSet<string> s_needed = new();

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
    [HarmonyPrefix]
    private static bool BeforeCrafting(InventoryGui __instance, Player player)
    {
        var recipe = __instance.m_craftRecipe;
        if (!NetworkSession.FeaturesEnabled || recipe == null ||
            player != Player.m_localPlayer)
        {
            // Any craft that is not the local player's networked craft ends a running hold.
            Hold.End();
            return true;
        }

        var quality = __instance.m_craftUpgradeItem == null
            ? 1 : __instance.m_craftUpgradeItem.m_quality + 1;
        var amount = __instance.m_multiCrafting ? __instance.m_multiCraftAmount : 1;
        var waits = RequirementPatches.CraftWaitsForContainers(player, recipe, quality, amount);
        if (!Hold.ShouldHold(recipe, waits, Time.time))
        {
            return true;
        }

        var action = new ConsumeAction(player, RequirementMapper.ToCore(player,
            recipe.m_resources, quality, -1, amount), null);
        // Replaces the needed set each held frame, so HeldNeeds reflects the latest anticipation.
        s_needed = new HashSet<string>(action.Anticipate(true, 2.25));
        // During the quiet window the craft is held without showing the waiting message.
        if (!Hold.IsQuiet(Time.time))
        {
            RequirementPatches.ShowWaiting(player);
        }

        // Stamping the frame limits the timer restore to the UpdateRecipe call of this same frame.
        // That call gets back the value seen when DoCrafting was entered, so whatever it did to
        // the timer afterwards is undone.
        s_heldFrame = Time.frameCount;
        s_heldTimer = __instance.m_craftTimer;
        return false;
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
    [HarmonyPostfix]
    private static void AfterRecipeUpdate(InventoryGui __instance)
    {
        if (s_heldFrame == Time.frameCount)
        {
            __instance.m_craftTimer = s_heldTimer;
        }
    }

    /// <summary>
    /// True only while the hold is active and the id was among those anticipated at the last held
    /// craft.
    /// </summary>
    internal static bool HeldNeeds(string objectId) =>
        Hold.IsActive(Time.time) && s_needed.Contains(objectId);
}
