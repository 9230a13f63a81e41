/*
 * Lets the alternate use fill a machine from the network. A hovered object, switch or fireplace is
 * resolved to a MachineSlot and handed to FillCoordinator. Hover text for switches and fireplaces
 * gains a fill line when the slot reports a capacity, and a fill-all line when the aimed machine
 * is fillable.
 */
using ChestNetwork.Plugin.Interaction;
using ChestNetwork.Plugin.Machines;
using HarmonyLib;
using UnityEngine;

namespace ChestNetwork.Plugin.Patches;

internal static class MachinePatches
{
    public static bool TryFillHovered(Player player, GameObject hovering)
    {
        var sw = hovering.GetComponentInParent<Switch>();
        // A switch slot is tried first, and a parent fireplace only when no switch slot is found.
        var slot = sw != null ? MachineSlot.FromSwitch(sw) : null;
        if (slot == null)
        {
            var fire = hovering.GetComponentInParent<Fireplace>();
            slot = fire != null ? MachineSlot.FromFireplace(fire) : null;
        }

        return slot != null && FillCoordinator.TryStart(player, slot);
    }

    public static bool TryFillSwitch(Player player, Switch sw)
    {
        var slot = MachineSlot.FromSwitch(sw);
        return slot != null && FillCoordinator.TryStart(player, slot);
    }

    public static string SwitchHover(Player player, Switch sw)
    {
        var slot = MachineSlot.FromSwitch(sw);
        // The aimed machine is looked up only when the switch has a slot or sits under a cooking
        // station. Otherwise only the fill line is considered.
        var machine = slot != null || sw.GetComponentInParent<CookingStation>() != null
            ? Machine.Aimed(sw.gameObject)
            : null;
        return HoverLines(slot, machine);
    }

    /// <summary>
    /// A NaN remaining capacity means the slot cannot report how much it takes, so no fill hint is
    /// shown.
    /// </summary>
    private static bool ShowsHoverLine(MachineSlot? slot) =>
        slot != null && AltInteraction.Available && ChestNetworkPlugin.Settings.FillEnabled &&
        !double.IsNaN(slot.RemainingCapacity());

    private static string? HoverLines(MachineSlot? slot, Machine? machine)
    {
        var lines = ShowsHoverLine(slot) ? AltInteraction.HoverLine("$chestnetwork_fill_hover") : "";
        if (machine != null && FillAllInput.Available && machine.IsFillable)
        {
            lines += FillAllInput.HoverLine("$chestnetwork_fill_all_hover");
        }

        // Returns null rather than an empty string, so callers append nothing when no hint
        // applies.
        return lines.Length > 0 ? lines : null;
    }

    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
    private static class FireplaceInteract
    {
        private static bool Prefix(Fireplace __instance, Humanoid user, bool hold, bool alt,
            ref bool __result)
        {
            if (!AltInteraction.IsAltUse(user, hold, alt))
            {
                return true;
            }

            var slot = MachineSlot.FromFireplace(__instance);
            // Without a slot, or when the coordinator declines, the fireplace's normal interaction
            // runs.
            if (slot == null || !FillCoordinator.TryStart((Player)user, slot))
            {
                return true;
            }

            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.GetHoverText))]
    private static class FireplaceHover
    {
        private static void Postfix(Fireplace __instance, ref string __result)
        {
            // An empty hover text means the fireplace shows nothing, so no hints are appended to
            // it.
            if (string.IsNullOrEmpty(__result))
            {
                return;
            }

            var lines = HoverLines(MachineSlot.FromFireplace(__instance),
                Machine.Aimed(__instance.gameObject));
            if (lines != null)
            {
                __result += lines;
            }
        }
    }
}
