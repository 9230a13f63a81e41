/*
 * Adds quick-stacking into network chests. An alternate use of a container, or TryStoreHovered,
 * hands the container to QuickStackCoordinator. The chest's hover text gains a store hint when
 * alternate interaction and quick stack are both enabled and the chest belongs to the player's
 * network.
 */
using ChestNetwork.Plugin.Interaction;
using ChestNetwork.Plugin.Storage;
using HarmonyLib;
using UnityEngine;

namespace ChestNetwork.Plugin.Patches;

internal static class ContainerPatches
{
    public static bool TryStoreHovered(Player player, GameObject hovering)
    {
        var container = hovering.GetComponentInParent<Container>();
        return container != null && QuickStackCoordinator.TryStart(player, container);
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    private static class ContainerInteract
    {
        private static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt,
            ref bool __result)
        {
            if (!AltInteraction.IsAltUse(character, hold, alt))
            {
                return true;
            }

            // When the coordinator declines, the normal chest interaction runs. On success,
            // setting __result to true reports the interaction as handled while the original is
            // skipped.
            if (!QuickStackCoordinator.TryStart((Player)character, __instance))
            {
                return true;
            }

            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    private static class ContainerHover
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            var player = Player.m_localPlayer;
            if (player == null || !AltInteraction.Available ||
                !ChestNetworkPlugin.Settings.QuickStackEnabled ||
                !QuickStackCoordinator.IsNetworkChest(player, __instance))
            {
                return;
            }

            __result += AltInteraction.HoverLine("$chestnetwork_store_hover");
        }
    }
}
