/*
 * Tracks the smelters, cooking stations and fireplaces that have woken up, and wraps each one in a
 * Machine that exposes its fillable slots. Harmony postfixes on the three Awake methods register
 * the component's network view with OwnershipCoordinator and append the component to a shared
 * static list. Machines are not stored: Aimed, Of and OfFamily build fresh ones from live
 * components on each call, so every call reads the component as it is at that moment. Family
 * groups machines by component type plus the items they take, and OfFamily returns the loaded
 * machines that share one family.
 */
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core.Filling;
using ChestNetwork.Plugin.Ownership;
using HarmonyLib;
using UnityEngine;

#nullable enable

namespace ChestNetwork.Plugin.Machines;

internal sealed class Machine
{
    /// <summary>
    /// Components registered by the Awake postfixes. Destroyed ones stay here as Unity-null entries
    /// until Register or OfFamily prunes them.
    /// </summary>
    private static readonly List<Component> Loaded = new();
    /// <summary>
    /// List size at which Register next prunes destroyed entries. It grows with the surviving count
    /// so that pruning stays occasional.
    /// </summary>
    private static int s_pruneAt = 64;

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.Awake))]
    private static class SmelterAwake
    {
        private static void Postfix(Smelter __instance)
        {
            OwnershipCoordinator.RegisterMachine(__instance.m_nview);
            Register(__instance);
        }
    }

    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.Awake))]
    private static class CookingStationAwake
    {
        private static void Postfix(CookingStation __instance)
        {
            // Stations with neither a food nor a fuel switch are never registered. A station with
            // only a food switch is registered, but Of yields null for it, because only the fuel
            // switch becomes a slot.
            if (__instance.m_addFoodSwitch != null || __instance.m_addFuelSwitch != null)
            {
                OwnershipCoordinator.RegisterMachine(__instance.m_nview);
                Register(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Awake))]
    private static class FireplaceAwake
    {
        private static void Postfix(Fireplace __instance)
        {
            OwnershipCoordinator.RegisterMachine(__instance.m_nview);
            Register(__instance);
        }
    }

    private Machine(Component component, ZNetView view, IReadOnlyList<MachineSlot> slots)
    {
        Component = component;
        View = view;
        Slots = slots;
        // Family is computed once, here, from the slots as they are at construction.
        Family = FamilyOf(component, slots);
    }

    public Component Component { get; }
    public ZNetView? View { get; }
    public string? Id => OwnershipCoordinator.IdOf(View);
    public Vector3 Position => Component.transform.position;
    public IReadOnlyList<MachineSlot> Slots { get; }
    public string Family { get; }
    /// <summary>
    /// A NaN remaining capacity counts as the slot taking nothing. A machine is fillable when at
    /// least one slot reports a number, and zero counts as a number.
    /// </summary>
    public bool IsFillable => Slots.Any(slot => !double.IsNaN(slot.RemainingCapacity()));
    
    public static Machine? Aimed(GameObject? hovering)
    {
        // GetComponentInParent looks at the object and its parents for a Smelter first, then a
        // CookingStation, then a Fireplace, so an object carrying more than one of these resolves
        // to the first match in that order.
        if (hovering == null) return null;
        var smelter = hovering.GetComponentInParent<Smelter>();
        if (smelter != null) return Of(smelter);
        var cooking = hovering.GetComponentInParent<CookingStation>();
        if (cooking != null) return Of(cooking);
        var fireplace = hovering.GetComponentInParent<Fireplace>();
        return fireplace == null ? null : Of(fireplace);
    }

    public static List<Machine> OfFamily(string family)
    {
        // Drops destroyed components first. Components for which Of returns null, such as one with
        // an invalid view or no slots, never match the family below.
        Loaded.RemoveAll(component => component == null);
        var machines = new List<Machine>();
        foreach (var component in Loaded)
        {
            var machine = Of(component);
            if (machine?.Family == family) machines.Add(machine);
        }

        return machines;
    }

    public static Machine? Of(Component component)
    {
        // An absent switch is added as null and filtered out below. A smelter missing its ore
        // switch therefore still yields a machine with just a fuel slot.
        var slots = new List<MachineSlot?>();
        ZNetView? view = null;
        switch (component)
        {
            case Smelter smelter:
                view = smelter.m_nview;
                slots.Add(smelter.m_addOreSwitch != null ? MachineSlot.FromSwitch(smelter.m_addOreSwitch) : null);
                slots.Add(smelter.m_addWoodSwitch != null ? MachineSlot.FromSwitch(smelter.m_addWoodSwitch) : null);
                break;
            case CookingStation cooking:
                view = cooking.m_nview;
                slots.Add(cooking.m_addFuelSwitch != null ? MachineSlot.FromSwitch(cooking.m_addFuelSwitch) : null);
                break;
            case Fireplace fireplace:
                view = fireplace.m_nview;
                slots.Add(MachineSlot.FromFireplace(fireplace));
                break;
        }

        var real = slots.Where(slot => slot != null).Select(slot => slot!).ToList();
        // A machine needs a valid network view and at least one real slot. Any other component
        // type leaves view null and returns null.
        return view != null && view.IsValid() && real.Count > 0 ? new Machine(component, view, real) : null;
    }

    private static string FamilyOf(Component component, IReadOnlyList<MachineSlot> slots)
    {
        // A fuel slot that reports a capacity defines the family by its fuel item, so two smelters
        // burning the same fuel group together whatever ore they take. Otherwise the family joins
        // the inputs of every non-fuel slot in machine order. For example, a Smelter whose fuel
        // slot accepts X yields Smelter:X.
        var fuel = slots.FirstOrDefault(slot => slot.Kind == "fuel" && !double.IsNaN(slot.RemainingCapacity()));
        var accepted = fuel is not null
            ? fuel.AcceptedItems(OrePriority.MachineOrder)
            : slots.Where(slot => slot.Kind != "fuel").SelectMany(slot => slot.AcceptedItems(OrePriority.MachineOrder));
        return component.GetType().Name + ":" + string.Join(",", accepted);
    }

    private static void Register(Component component)
    {
        // Prunes only when the list reaches the threshold, then sets the next threshold to twice
        // the survivors, with a floor of 64. With 64 entries and 40 alive, the next prune happens
        // at 80. With 20 alive, it stays at 64.
        if (Loaded.Count >= s_pruneAt)
        {
            Loaded.RemoveAll(loaded => loaded == null);
            s_pruneAt = System.Math.Max(64, Loaded.Count * 2);
        }
        Loaded.Add(component);
    }
}
