using ChestNetwork.Plugin.Interaction;
using ChestNetwork.Plugin.Machines;
using HarmonyLib;
using UnityEngine;

namespace ChestNetwork.Plugin.Patches;

/// <summary>
/// The companion's own seam for the level machines (cauldrons, forges, kilns, cooking stations, and
/// fireplaces). An alt-use on a machine that can be filled starts a fill instead of the game's own
/// interaction; every other gesture reaches the machine untouched. Each gets the same alt-use
/// hover line, plus a fill-all line where the machine supports it.
/// </summary>
internal static class MachinePatches
{
    /// <summary>The line announces a fill only where one could happen and would be seen.</summary>
    private static bool ShowsHoverLine(MachineSlot slot)
    {
        return slot != null && AltInteraction.Available && ChestNetworkPlugin.Settings.FillEnabled
            && !double.IsNaN(slot.RemainingCapacity());
    }

    /// <summary>The Player.UpdateHover branches, for machines that are not HoverInteract.</summary>
    public static bool TryFillHovered(Player player, GameObject hovering)
    {
        // The switch is tried first. A fireplace is looked up only when no switch gives a slot.
        Switch sw = hovering.GetComponentInParent<Switch>();
        MachineSlot slot = sw != null ? MachineSlot.FromSwitch(sw) : null;
        if (slot == null)
        {
            Fireplace fireplace = hovering.GetComponentInParent<Fireplace>();
            slot = fireplace != null ? MachineSlot.FromFireplace(fireplace) : null;
        }

        return slot != null && FillCoordinator.TryStart(player, slot);
    }

    /// <summary>A switch reached through its attachment area rather than its own collider.</summary>
    public static bool TryFillSwitch(Player player, Switch sw)
    {
        MachineSlot slot = MachineSlot.FromSwitch(sw);
        return slot != null && FillCoordinator.TryStart(player, slot);
    }

    /// <summary>The hover lines for a machine driven through a switch, or null when there are none.</summary>
    public static string SwitchHover(Player player, Switch sw)
    {
        MachineSlot slot = MachineSlot.FromSwitch(sw);
        // The machine is looked up with a fill slot or under a cooking station, so a cooking
        // station without a slot can still show its fill-all line.
        Machine machine = slot != null || sw.GetComponentInParent<CookingStation>() != null
            ? Machine.Aimed(sw.gameObject)
            : null;
        return HoverLines(slot, machine);
    }

    private static string HoverLines(MachineSlot slot, Machine machine)
    {
        string fill = ShowsHoverLine(slot) ? AltInteraction.HoverLine("$chestnetwork_fill_hover") : string.Empty;
        if (machine != null && FillAllInput.Available && machine.IsFillable)
        {
            fill += FillAllInput.HoverLine("$chestnetwork_fill_all_hover");
        }

        // Null rather than an empty string when no line applies.
        return fill.Length > 0 ? fill : null;
    }

    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
    private static class FireplaceInteract
    {
        private static bool Prefix(Fireplace __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            // Any use other than the alt-use reaches the fireplace untouched.
            if (!AltInteraction.IsAltUse(user, hold, alt))
            {
                return true;
            }

            MachineSlot slot = MachineSlot.FromFireplace(__instance);
            // No slot, or a fill that does not start, leaves the interaction to vanilla.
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
            // An empty vanilla hover shows nothing, and the fill lines are not added to it.
            if (string.IsNullOrEmpty(__result))
            {
                return;
            }

            string lines = HoverLines(MachineSlot.FromFireplace(__instance), Machine.Aimed(__instance.gameObject));
            if (lines != null)
            {
                __result += lines;
            }
        }
    }
}
