using ChestNetwork.Plugin.Net;
using UnityEngine;
using static ChestNetwork.Plugin.ChestNetworkPlugin;

namespace ChestNetwork.Plugin.Machines;

/// <summary>Entry points for the machine-fill flows.</summary>
internal static class FillCoordinator
{
    public static bool TryStart(Player player, MachineSlot slot)
    {
        // A NaN capacity marks a slot that cannot be filled. In that case nothing starts and the
        // call returns false.
        if (!NetworkSession.FeaturesEnabled || !ChestNetworkPlugin.Settings.FillEnabled || double.IsNaN(slot.RemainingCapacity())) return false;
        // The origin is passed as a delegate, so it is read whenever the action calls it, not
        // fixed when the fill starts.
        new FillAction(player, slot, () => OriginOf(player, slot)).Start();
        return true;
    }

    /// <summary>The <c>fill the network</c> action over a fillable machine.</summary>
    public static bool TryStartAll(Player player, Machine machine)
    {
        if (!NetworkSession.FeaturesEnabled || !ChestNetworkPlugin.Settings.FillEnabled || !machine.IsFillable) return false;
        new FillAllAction(player, machine, () => OriginOf(player, machine.Component.transform)).Start();
        return true;
    }

    /// <summary>Where a fill is measured from: the machine or the player, as configured.</summary>
    private static Vector3 OriginOf(Player player, MachineSlot slot) =>
        OriginOf(player, slot.Transform);

    /// <summary>
    /// Any setting other than Machine measures from the player.
    /// </summary>
    private static Vector3 OriginOf(Player player, Transform machine) =>
        ChestNetworkPlugin.Settings.FillOrigin == FillOrigin.Machine ? machine.position : player.transform.position;
}
