/*
 * Starts the armor stand flow from a slot switch or from a hovered object's parent stand,
 * returning whether ArmorStandCoordinator accepted it. After each stand wakes, its network view is
 * registered with OwnershipCoordinator, together with a check that reports whether the panel is
 * open on that view.
 */
using ChestNetwork.Plugin.Armor;
using ChestNetwork.Plugin.Interaction;
using ChestNetwork.Plugin.Ownership;
using HarmonyLib;
using UnityEngine;

namespace ChestNetwork.Plugin.Patches;

internal static class ArmorStandPatches
{
    public static bool TrySwitch(Player player, Switch sw)
    {
        var stand = ArmorStandView.SlotStand(sw);
        return stand is not null && ArmorStandCoordinator.TryStart(player, stand);
    }

    public static bool TryHovered(Player player, GameObject hovering)
    {
        var stand = hovering.GetComponentInParent<ArmorStand>();
        return stand != null && ArmorStandCoordinator.TryStart(player, stand);
    }

    [HarmonyPatch(typeof(ArmorStand), nameof(ArmorStand.Awake))]
    private static class ArmorStandAwake
    {
        private static void Postfix(ArmorStand __instance)
        {
            var view = __instance.m_nview;
            OwnershipCoordinator.RegisterMachine(view, () => ArmorStandPanel.IsOpenOn(view));
        }
    }
}
