/*
 * Adds quick-stack to chests of the player's network: an alt-use on a Container is given to
 * QuickStackCoordinator.TryStart, and the chest's hover text gains a line naming that gesture.
 * TryStoreHovered starts the same action for a container found by walking up from a hovered
 * object.
 */
using ChestNetwork.Plugin.Storage;
using HarmonyLib;
using UnityEngine;

namespace ChestNetwork.Plugin.Patches;

/// <summary>
/// Both facets of "quick stock everything" at a chest: the alt-use itself and the hover line
/// announcing it.
/// </summary>
internal static class ContainerPatches
{
    /// <summary>The Player.UpdateHover branch, for containers that are not HoverInteract.</summary>
    public static bool TryStoreHovered(Player player, GameObject hovering)
    {
        Container container = hovering.GetComponentInParent<Container>();
        // A hovered object with no Container among its parents yields false without starting
        // anything.
        return container != null && QuickStackCoordinator.TryStart(player, container);
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    private static class ContainerInteract
    {
        private static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // Only an alt-use that the coordinator accepts replaces vanilla's Interact; in any
            // other case the chest opens as usual.
            if (!Interaction.AltInteraction.IsAltUse(character, hold, alt)
                || !QuickStackCoordinator.TryStart((Player)character, __instance))
            {
                return true;
            }

            // Reporting true marks the interaction as handled while vanilla is skipped.
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    private static class ContainerHover
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            Player player = Player.m_localPlayer;
            // The line is added only for the local player, with alt-use available, quick stack
            // enabled, and a chest the coordinator counts as part of the network.
            if (player == null || !Interaction.AltInteraction.Available
                || !ChestNetworkPlugin.Settings.QuickStackEnabled
                || !QuickStackCoordinator.IsNetworkChest(player, __instance))
            {
                return;
            }

            __result += Interaction.AltInteraction.HoverLine("$chestnetwork_store_hover");
        }
    }
}
