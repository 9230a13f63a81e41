using ChestNetwork.Plugin.Armor;
using ChestNetwork.Plugin.Ownership;
using HarmonyLib;
using UnityEngine;

namespace ChestNetwork.Plugin.Patches;

/// <summary>
/// Armour stands are items on racks rather than <see cref="HoverInteract"/> machines, so they are
/// outside the machine-slot companion. They need their own seams: the coordinator starts on the
/// stand itself, and the base game's ownership requests are refused while a panel is open on it.
/// </summary>
internal static class ArmorStandPatches
{
    /// <summary>The stand reached through its attachment area, if that is what the player switched on.</summary>
    public static bool TrySwitch(Player player, Switch sw)
    {
        // A null stand means the switch belongs to no armour stand, so no coordinator starts and
        // false is returned.
        ArmorStand stand = ArmorStandView.SlotStand(sw);
        return stand is not null && ArmorStandCoordinator.TryStart(player, stand);
    }

    /// <summary>The ArmorStandUI branch of Player.UpdateHover.</summary>
    public static bool TryHovered(Player player, GameObject hovering)
    {
        ArmorStand stand = hovering.GetComponentInParent<ArmorStand>();
        // The casts make this use Unity's equality, so a destroyed stand also counts as null.
        return (Object)stand != (Object)null && ArmorStandCoordinator.TryStart(player, stand);
    }

    /// <summary>Registers the stand with the ownership coordinator, held while its panel is open.</summary>
    [HarmonyPatch(typeof(ArmorStand), "Awake")]
    private static class ArmorStandAwake
    {
        private static void Postfix(ArmorStand __instance)
        {
            ZNetView view = __instance.m_nview;
            // The callback reads the view captured here each time the coordinator asks whether the
            // stand's panel is open.
            OwnershipCoordinator.RegisterMachine(view, () => ArmorStandPanel.IsOpenOn(view));
        }
    }

    /// <summary>Vanilla hands ownership to the requesting player; that is refused while a panel is open on the stand.</summary>
    [HarmonyPatch(typeof(ArmorStand), nameof(ArmorStand.RPC_RequestOwn))]
    private static class RequestOwn
    {
        private static bool Prefix(ArmorStand __instance)
        {
            // False skips vanilla's handler, so ownership stays put while a panel is open on this
            // stand. Otherwise vanilla runs as usual.
            return !ArmorStandPanel.IsOpenOn(__instance.m_nview);
        }
    }
}
