using ChestNetwork.Core.Filling;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Net;
using ChestNetwork.Plugin.Ownership;
using UnityEngine;

namespace ChestNetwork.Plugin.Machines;

/// Starts filling a machine. Network only: off the network the fill cannot also see a chest's
/// contents and cannot empty another chest, both of which are what make it useful.
internal static class FillCoordinator
{
    /// True when filling is enabled on the network and the slot can be filled, whether or not
    /// there was anything to fill.
    public static bool TryStart(Player player, MachineSlot slot)
    {
        // A NaN capacity means the slot cannot be filled, so the fill is not started and false is
        // returned.
        if (!NetworkSession.FeaturesEnabled || !ChestNetworkPlugin.Settings.FillEnabled || double.IsNaN(slot.RemainingCapacity()))
            return false;

        new FillAction(player, slot, () => OriginOf(player, slot)).Start();
        return true;
    }

    /// Fills every machine of this one's kind, taking this machine as the aim for allocation
    /// order. Machines are collected at planning time, not here.
    public static bool TryStartAll(Player player, Machine machine)
    {
        if (!NetworkSession.FeaturesEnabled || !ChestNetworkPlugin.Settings.FillEnabled || !machine.IsFillable)
            return false;

        // The origin is a delegate so it is read when the action needs it, after the machine or
        // player may have moved.
        new FillAllAction(player, machine, () => OriginOf(player, machine.Component.transform)).Start();
        return true;
    }

    private static Vector3 OriginOf(Player player, MachineSlot slot) => OriginOf(player, slot.Transform);

    /// <summary>
    /// With the machine origin the fill is measured from the machine; otherwise from the player's
    /// current position.
    /// </summary>
    private static Vector3 OriginOf(Player player, Transform machine) =>
        ChestNetworkPlugin.Settings.FillOrigin == FillOrigin.Machine ? machine.position : player.transform.position;
}
