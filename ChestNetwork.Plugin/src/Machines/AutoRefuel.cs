using System.Collections.Generic;
using ChestNetwork.Core.Filling;
using ChestNetwork.Plugin.Net;
using ChestNetwork.Plugin.Ownership;
using HarmonyLib;
using UnityEngine;

namespace ChestNetwork.Plugin.Machines;

/// Tops up a running machine with fuel once it has burned through its own units. The listeners
/// run inside the game's own `UpdateSmelter` / `UpdateFireplace` / `UpdateCooking`, so the refill
/// happens where the game decides what it is burning, not from a timer.
///
/// What is observable is stored fuel in a machine this client owns. Each listener therefore
/// reads that value before the pass and again after it, and a drop of a whole unit enqueues the
/// machine. `FuelConsumption.UnitBurned` carries the comparison. A machine this client does not
/// own yields nothing to read back, so the pair simply sees no drop.
///
/// All of the listeners share one queue keyed by machine id, so a machine reported again before
/// the next pass is still refuelled only once.
internal static class AutoRefuel {
    /// The cost is bounded by this many refills per pass rather than by time. The pass also stops
    /// early while a background transaction is still waiting.
    private const int RefillsPerFrame = 2;

    /// The only controls are the session's two switches: network features must be enabled, and
    /// `AutoRefuel` must be asked for on its own.
    private static bool IsOn =>
        NetworkSession.FeaturesEnabled && NetworkSession.Config.AutoRefuel;

    /// <summary>
    /// Holds each machine id at most once; a second report before the next pass is dropped by
    /// `Enqueue` returning false.
    /// </summary>
    private static readonly RefuelQueue Queue = new();
    /// <summary>
    /// Keeps the component behind each queued id, so a refill acts on the most recent instance
    /// reported under that id.
    /// </summary>
    private static readonly Dictionary<string, Component> Machines = new();

    public static void Tick()
    {
        if (Queue.Count == 0)
            return;

        // With the feature off or no network session, pending refills are thrown away rather than
        // kept for later, so turning it back on never fires stale refuels.
        if (!IsOn || ZNet.instance == null)
        {
            Queue.Clear();
            Machines.Clear();
            return;
        }

        var player = Player.m_localPlayer;
        var done = 0;

        // The pass defers to the network while a background transaction is waiting, and the work
        // bound cuts the loop short.
        while (player != null && done < RefillsPerFrame && !NetworkTransaction.IsWaiting(ActionLane.Background) && Queue.TryDequeue(out var id))
        {
            // Taking the entry out before the checks means a machine that fails them is forgotten
            // until it burns another unit.
            Machines.TryGetValue(id, out var machine);
            Machines.Remove(id);

            // A destroyed component compares equal to null under Unity, so a machine unloaded
            // while queued is skipped here.
            var slot = machine != null ? Machine.Of(machine)?.FuelSlot : null;
            if (slot == null)
                continue;

            // Ownership can move between the burn and this pass; only the owner refuels, so two
            // clients never refill the same machine.
            if (!slot.View.IsOwner())
                continue;
            // Written as a negation so a NaN capacity, which fails every comparison, is skipped as
            // well as a slot with less than one unit free.
            if (!(slot.RemainingCapacity() >= 1))
                continue;

            FillAction.Refuel(player, slot).Start();
            done++;
        }
    }

    /// Stored fuel in a machine this client owns, and nothing when it does not.
    private static float OwnedFuel(ZNetView? view)
    {
        // NaN stands for nothing to read; a comparison with NaN never reports a burned unit.
        return view == null || !view.IsValid() || !view.IsOwner()
            ? float.NaN
            : view.GetZDO().GetFloat(ZDOVars.s_fuel);
    }

    /// Queues the machine once if a unit actually went, comparing stored fuel before the pass
    /// with stored fuel after it.
    private static void Burned(Component machine, ZNetView? view, float before)
    {
        // The switch is checked after the comparison so a disabled feature still costs only the
        // read, and nothing is enqueued.
        if (!FuelConsumption.UnitBurned(before, OwnedFuel(view)) || !IsOn)
            return;

        // The same id scheme as the planner's container ids, so one machine maps to one queue
        // entry.
        var id = OwnershipCoordinator.IdOf(view);
        if (Queue.Enqueue(id))
            Machines[id] = machine;
    }

    // One listener for each kind of machine. Reading a value this client does not own yields
    // nothing, so no drop is seen there.

    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.UpdateFireplace))]
    private static class FireplaceBurn
    {
        private static void Prefix(Fireplace __instance, out float __state) =>
            __state = OwnedFuel(__instance.m_nview);

        private static void Postfix(Fireplace __instance, float __state) =>
            AutoRefuel.Burned(__instance, __instance.m_nview, __state);
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.UpdateSmelter))]
    private static class SmelterBurn
    {
        private static void Prefix(Smelter __instance, out float __state) =>
            __state = OwnedFuel(__instance.m_nview);

        private static void Postfix(Smelter __instance, float __state) =>
            AutoRefuel.Burned(__instance, __instance.m_nview, __state);
    }

    /// Only ovens that have an add-fuel switch and use fuel are watched.
    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.UpdateCooking))]
    private static class OvenBurn
    {
        /// <summary>
        /// NaN for ovens without a fuel switch or fuel use guarantees the postfix never sees a drop
        /// for them.
        /// </summary>
        private static void Prefix(CookingStation __instance, out float __state) =>
            __state = __instance.m_addFuelSwitch != null && __instance.m_useFuel
                ? OwnedFuel(__instance.m_nview)
                : float.NaN;

        private static void Postfix(CookingStation __instance, float __state) =>
            AutoRefuel.Burned(__instance, __instance.m_nview, __state);
    }
}
