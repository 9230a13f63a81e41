/*
 * Wraps the game's smelters, cooking stations and fireplaces as machines made of fillable slots.
 * Awake postfixes register each instance with OwnershipCoordinator and add it to a shared list.
 * OfFamily rebuilds a Machine for every live entry of that list and keeps those whose family
 * string matches. Each slot reports its free room and its accepted item names, and inserts whole
 * units: ore is queued one item at a time, stored fuel is raised through delegates, and fireplace
 * fuel is written to the ZDO. PrefabIndex resolves an item's shared name to its prefab from
 * ObjectDB and caches each hit.
 */
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core.Internal;
using ChestNetwork.Plugin.Ownership;
using HarmonyLib;
using UnityEngine;

namespace ChestNetwork.Plugin.Machines;

/// <summary>
/// A snapshot built on demand. Slots and Family are fixed at construction, while capacities are
/// read live from the slots.
/// </summary>
internal sealed class Machine
{
    /// <summary>
    /// Every <c>Smelter</c>, <c>CookingStation</c> and <c>Fireplace</c> the Awake patches below saw
    /// come up. Destroyed entries are filtered out before use.
    /// </summary>
    private static readonly List<Component> Loaded = new();

    /// <summary>
    /// <see cref="Loaded"/>'s length at which it is next swept of destroyed entries.
    /// </summary>
    private static int s_pruneAt = 64;

    /// <summary>
    /// FamilyOf reads every slot, so the slot list must hold no nulls. Of filters them out before
    /// calling this constructor.
    /// </summary>
    private Machine(Component component, ZNetView view, IReadOnlyList<MachineSlot> slots)
    {
        Component = component;
        View = view;
        Slots = slots;
        Family = FamilyOf(component, slots);
    }

    public Component Component { get; }
    public ZNetView View { get; }
    public string Id => OwnershipCoordinator.IdOf(View);
    public Vector3 Position => Component.transform.position;
    public IReadOnlyList<MachineSlot> Slots { get; }
    public string Family { get; }

    /// <summary>
    /// Returns the first fuel slot, or null when the machine has none.
    /// </summary>
    public MachineSlot FuelSlot => Slots.FirstOrDefault(slot => slot.Kind == "fuel");

    /// <summary>
    /// A slot with zero room still counts. Only NaN, meaning the slot takes nothing, excludes it.
    /// </summary>
    public bool IsFillable => Slots.Any(slot => !double.IsNaN(slot.RemainingCapacity()));

    public static Machine Aimed(GameObject hovering)
    {
        if (hovering == null)
        {
            return null;
        }

        // The lookup runs in a fixed order: Smelter, then CookingStation, then Fireplace. The
        // first hit wins for an object that sits under more than one of them.
        var smelter = hovering.GetComponentInParent<Smelter>();
        if (smelter != null)
        {
            return Of(smelter);
        }

        var cooking = hovering.GetComponentInParent<CookingStation>();
        if (cooking != null)
        {
            return Of(cooking);
        }

        var fireplace = hovering.GetComponentInParent<Fireplace>();
        return fireplace != null ? Of(fireplace) : null;
    }

    public static List<Machine> OfFamily(string family)
    {
        // Unity's == null is true for destroyed components, so each call sweeps them out before
        // building machines.
        Loaded.RemoveAll(component => component == null);

        var machines = new List<Machine>();
        foreach (var component in Loaded)
        {
            // Wrappers are rebuilt on every call. Entries for which Of returns null are skipped.
            var machine = Of(component);
            if (machine != null && machine.Family == family)
            {
                machines.Add(machine);
            }
        }
        return machines;
    }

    public static Machine Of(Component component)
    {
        var slots = new List<MachineSlot>();
        ZNetView view = null;
        switch (component)
        {
            case Smelter smelter:
                view = smelter.m_nview;
                // A missing switch adds a null slot, and those are dropped below.
                slots.Add(smelter.m_addOreSwitch != null ? MachineSlot.FromSwitch(smelter.m_addOreSwitch) : null);
                slots.Add(smelter.m_addWoodSwitch != null ? MachineSlot.FromSwitch(smelter.m_addWoodSwitch) : null);
                break;
            case CookingStation station:
                view = station.m_nview;
                // Only the fuel switch becomes a slot; the food switch gets none.
                slots.Add(station.m_addFuelSwitch != null ? MachineSlot.FromSwitch(station.m_addFuelSwitch) : null);
                break;
            case Fireplace fireplace:
                view = fireplace.m_nview;
                // FromFireplace returns null when the network view is missing or invalid.
                slots.Add(MachineSlot.FromFireplace(fireplace));
                break;
            default:
                return null;
        }

        var valid = slots.Where(slot => slot != null).Select(slot => slot).ToList();
        // Returns null when the view is missing or invalid, or when no slot was built, such as for
        // a smelter with neither switch.
        return view != null && view.IsValid() && valid.Count > 0 ? new Machine(component, view, valid) : null;
    }

    private static string FamilyOf(Component component, IReadOnlyList<MachineSlot> slots)
    {
        // A fuel slot that takes something keys the family. Otherwise the family comes from the
        // accepted items of every non-fuel slot, in machine order. For example, a smelter whose
        // wood slot takes fuel F gives "Smelter:F", so smelters burning the same fuel share a
        // family whatever ore they take.
        var fuel = slots.FirstOrDefault(slot => slot.Kind == "fuel" && !double.IsNaN(slot.RemainingCapacity()));
        var identity = fuel == null
            ? slots.Where(slot => slot.Kind != "fuel").SelectMany(slot => slot.AcceptedItems(OrePriority.MachineOrder))
            : fuel.AcceptedItems(OrePriority.MachineOrder);
        return component.GetType().Name + ":" + string.Join(",", identity);
    }

    private static void Register(Component component)
    {
        // Amortized cleanup: destroyed machines are swept out once the list reaches the threshold.
        if (Loaded.Count >= s_pruneAt)
        {
            Loaded.RemoveAll(loaded => loaded == null);
            // Example: at 64 entries, if 50 survive the sweep, the next one comes at 100. If 10
            // survive, the threshold stays at 64.
            s_pruneAt = System.Math.Max(64, Loaded.Count * 2);
        }

        Loaded.Add(component);
    }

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
            // Unity's object-to-bool conversion is used here. A station with neither a food switch
            // nor a fuel switch is neither given to OwnershipCoordinator nor added to Loaded.
            if (!__instance.m_addFoodSwitch && !__instance.m_addFuelSwitch)
            {
                return;
            }

            OwnershipCoordinator.RegisterMachine(__instance.m_nview);
            Register(__instance);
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
}

internal abstract class MachineSlot
{
    protected MachineSlot(ZNetView view, Transform transform)
    {
        View = view;
        Transform = transform;
    }

    public ZNetView View { get; }
    public Transform Transform { get; }
    public abstract string Kind { get; }

    /// <summary>
    /// Whole units this slot can currently accept, or NaN when it takes nothing.
    /// </summary>
    public abstract double RemainingCapacity();

    /// <summary>
    /// What this switch accepts, best first per <paramref name="priority"/>.
    /// </summary>
    public abstract IReadOnlyList<string> AcceptedItems(OrePriority priority);

    /// <summary>
    /// Inserts whole units in listed order up to the slot's capacity; the rest is left out.
    /// Returns how many units actually went in.
    /// </summary>
    public abstract long Insert(IReadOnlyList<KeyValuePair<string, long>> units);

    public static MachineSlot FromSwitch(Switch sw)
    {
        // Having a Smelter parent decides the slot kind. Any other switch is treated as a
        // cooking-station switch.
        var smelter = sw.GetComponentInParent<Smelter>();
        if (smelter == null)
        {
            return FromCookingSwitch(sw);
        }

        if (smelter.m_nview == null || !smelter.m_nview.IsValid())
        {
            return null;
        }

        // The ore switch gives SmelterOre and the wood switch gives StoredFuel bound to the
        // smelter's fuel accessors. Any other switch under a smelter gives null.
        return sw == smelter.m_addOreSwitch
            ? new SmelterOre(smelter)
            : sw == smelter.m_addWoodSwitch
                ? new StoredFuel(smelter.m_nview, smelter.transform, smelter.m_fuelItem, smelter.m_maxFuel,
                    smelter.GetFuel, smelter.SetFuel, smelter.m_fuelAddedEffects)
                : null;
    }

    private static MachineSlot FromCookingSwitch(Switch sw)
    {
        var station = sw.GetComponentInParent<CookingStation>();
        if (station == null || station.m_nview == null || !station.m_nview.IsValid())
        {
            return null;
        }

        return sw == station.m_addFuelSwitch
            ? new StoredFuel(station.m_nview, station.transform,
                station.m_useFuel ? station.m_fuelItem : null, station.m_maxFuel,
                station.GetFuel, station.SetFuel, station.m_fuelAddedEffects)
            : null;
    }

    public static MachineSlot FromFireplace(Fireplace fireplace)
    {
        return fireplace.m_nview != null && fireplace.m_nview.IsValid() ? new FireplaceFuel(fireplace) : null;
    }

    protected static long Sum(IReadOnlyList<KeyValuePair<string, long>> units)
    {
        return units.Sum(unit => unit.Value);
    }

    private abstract class ConversionSlot : MachineSlot
    {
        private readonly List<string> _machineOrder = new();
        private readonly Dictionary<string, string> _sharedByPrefab = new();
        private readonly Dictionary<string, string> _prefabByShared = new();

        protected ConversionSlot(ZNetView view, Transform transform, IEnumerable<ItemDrop> inputs)
            : base(view, transform)
        {
            foreach (var input in inputs)
            {
                if (input == null)
                {
                    continue;
                }

                var shared = input.m_itemData.m_shared.m_name;
                var prefab = input.gameObject.name;
                // Every non-null input is kept in the game's list order, duplicates included.
                _machineOrder.Add(shared);
                // A repeated prefab overwrites its entry. _prefabByShared keeps the first prefab
                // seen for each shared name, and Insert queues that prefab.
                _sharedByPrefab[prefab] = shared;
                if (!_prefabByShared.ContainsKey(shared))
                {
                    _prefabByShared[shared] = prefab;
                }
            }
        }

        public override IReadOnlyList<string> AcceptedItems(OrePriority priority)
        {
            // A fresh copy is returned so callers cannot change the stored order.
            var machineOrder = new List<string>(_machineOrder);
            if (priority == OrePriority.MachineOrder)
            {
                return machineOrder;
            }

            var ordered = new List<string>();
            // Items already queued come first, in queue order, then the rest follow in machine
            // order. Example: with machine order [A, B, C] and a queue holding C's prefab then
            // A's, the result is [C, A, B].
            foreach (var prefab in QueuedPrefabs())
            {
                if (_sharedByPrefab.TryGetValue(prefab, out var shared) && !ordered.Contains(shared))
                {
                    ordered.Add(shared);
                }
            }
            ordered.AddRange(machineOrder.Where(shared => !ordered.Contains(shared)));
            return ordered;
        }

        public override long Insert(IReadOnlyList<KeyValuePair<string, long>> units)
        {
            var room = RemainingCapacity();
            if (double.IsNaN(room))
            {
                return 0;
            }

            // A unit whose item has no conversion here ends this machine's part of the fill:
            // inserting past it would break the order the batch was sorted for.
            var prefabs = new List<string>();
            foreach (var unit in units)
            {
                // A null key also stops the scan, so only the leading run of known items is
                // offered.
                if (unit.Key == null)
                {
                    break;
                }

                if (!_prefabByShared.TryGetValue(unit.Key, out var prefab))
                {
                    break;
                }

                prefabs.Add(prefab);
            }

            // GreedyAllocation receives the room truncated to a whole number, the count of
            // accepted leading units, each unit's count and a callback. The callback queues that
            // many copies of a prefab one at a time. Its return value is taken as the number
            // deposited.
            var deposited = GreedyAllocation.Allocate(
                (long)room,
                prefabs.Count,
                index => units[index].Value,
                (index, count) =>
                {
                    for (var taken = 0L; taken < count; taken++)
                    {
                        InsertOne(prefabs[index]);
                    }
                });
            if (deposited > 0)
            {
                // The ore-added effect plays once per batch, not once per unit.
                Inserted(deposited);
            }

            return deposited;
        }

        protected abstract IEnumerable<string> QueuedPrefabs();

        protected abstract void InsertOne(string prefab);

        protected virtual void Inserted(long count)
        {
        }
    }

    private sealed class SmelterOre : ConversionSlot
    {
        private readonly Smelter _smelter;

        public SmelterOre(Smelter smelter)
            : base(smelter.m_nview, smelter.transform,
                smelter.m_conversion.Select(conversion => conversion.m_from))
        {
            _smelter = smelter;
        }

        public override string Kind => "ore";

        public override double RemainingCapacity()
        {
            // Example: m_maxOre of 10 with 4 queued leaves room for 6. The result is floored at 0
            // if the queue is over the maximum.
            return System.Math.Max(0, _smelter.m_maxOre - _smelter.GetQueueSize());
        }

        protected override IEnumerable<string> QueuedPrefabs()
        {
            var zdo = View.GetZDO();
            var queued = _smelter.GetQueueSize();
            // The queue is stored as ZDO strings item0 through itemN-1. A missing entry reads as
            // "" and matches no known prefab.
            for (var index = 0; index < queued; index++)
            {
                yield return zdo.GetString("item" + index, "");
            }
        }

        protected override void InsertOne(string prefab)
        {
            _smelter.QueueOre(prefab, false);
        }

        protected override void Inserted(long count)
        {
            _smelter.m_oreAddedEffects.Create(Transform.position, Transform.rotation, null);
        }
    }

    private sealed class StoredFuel : MachineSlot
    {
        private readonly ItemDrop _fuelItem;
        private readonly int _maxFuel;
        private readonly System.Func<float> _getFuel;
        private readonly System.Action<float> _setFuel;
        private readonly EffectList _addedEffects;

        public StoredFuel(ZNetView view, Transform transform, ItemDrop fuelItem, int maxFuel,
            System.Func<float> getFuel, System.Action<float> setFuel, EffectList addedEffects)
            : base(view, transform)
        {
            _fuelItem = fuelItem;
            _maxFuel = maxFuel;
            _getFuel = getFuel;
            _setFuel = setFuel;
            _addedEffects = addedEffects;
        }

        public override string Kind => "fuel";

        public override double RemainingCapacity()
        {
            // The result is NaN when there is no fuel item or the maximum is not positive.
            // Otherwise it is the floor of the free room: a maximum of 10 with fuel at 7.4 gives
            // 2.
            return _fuelItem == null || _maxFuel <= 0
                ? double.NaN
                : System.Math.Max(0, System.Math.Floor(_maxFuel - _getFuel()));
        }

        public override IReadOnlyList<string> AcceptedItems(OrePriority priority)
        {
            return new[] { _fuelItem.m_itemData.m_shared.m_name };
        }

        public override long Insert(IReadOnlyList<KeyValuePair<string, long>> units)
        {
            var room = RemainingCapacity();
            // Item names are not checked here. The total of all unit counts is capped by the room.
            var count = double.IsNaN(room) ? 0 : System.Math.Min(Sum(units), (long)room);
            if (count > 0)
            {
                // The whole count is added to the current fuel through the machine's own getter
                // and setter.
                _setFuel(_getFuel() + count);
                _addedEffects.Create(Transform.position, Transform.rotation, Transform);
            }
            return count;
        }
    }

    private sealed class FireplaceFuel : MachineSlot
    {
        private readonly Fireplace _fireplace;

        public FireplaceFuel(Fireplace fireplace) : base(fireplace.m_nview, fireplace.transform)
        {
            _fireplace = fireplace;
        }

        private float Fuel => View.GetZDO().GetFloat(ZDOVars.s_fuel, 0);

        public override string Kind => "fuel";

        public override double RemainingCapacity()
        {
            // Both values are rounded up, so a partly burnt unit counts as full. Example: a
            // maximum of 10 with fuel at 7.4 gives 10 - 8 = 2.
            return _fireplace.m_canRefill && !_fireplace.m_infiniteFuel && _fireplace.m_fuelItem != null
                ? System.Math.Max(0,
                    System.Math.Ceiling((double)_fireplace.m_maxFuel) - System.Math.Ceiling((double)Fuel))
                : double.NaN;
        }

        public override IReadOnlyList<string> AcceptedItems(OrePriority priority)
        {
            return new[] { _fireplace.m_fuelItem.m_itemData.m_shared.m_name };
        }

        public override long Insert(IReadOnlyList<KeyValuePair<string, long>> units)
        {
            var room = RemainingCapacity();
            var count = double.IsNaN(room) ? 0 : System.Math.Min(Sum(units), (long)room);
            if (count > 0)
            {
                // The clamp keeps the stored value at or below m_maxFuel. Example: 7.4 + 2 = 9.4
                // stays as it is.
                var fuel = Mathf.Clamp(Fuel + count, 0f, _fireplace.m_maxFuel);
                View.GetZDO().Set(ZDOVars.s_fuel, fuel);
                _fireplace.m_fuelAddedEffects.Create(Transform.position, Transform.rotation);
                // UpdateState runs after the ZDO write, so it sees the new fuel value.
                _fireplace.UpdateState();
            }
            return count;
        }
    }
}

/// <summary>
/// Finds an item prefab by its shared name, caching each hit.
/// </summary>
internal static class PrefabIndex
{
    private static readonly Dictionary<string, GameObject> ByShared = new();

    public static GameObject Find(string sharedName)
    {
        // A cached hit is checked again because a destroyed prefab compares equal to null. Such an
        // entry falls through to a rescan, which overwrites it.
        if (ByShared.TryGetValue(sharedName, out var prefab) && prefab != null)
        {
            return prefab;
        }

        if (ObjectDB.instance == null)
        {
            return null;
        }

        // This is a linear scan in which the first matching prefab wins. Misses are not cached, so
        // an unknown name is scanned for on every call.
        foreach (var item in ObjectDB.instance.m_items)
        {
            var drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData.m_shared.m_name == sharedName)
            {
                ByShared[sharedName] = item;
                return item;
            }
        }

        return null;
    }
}
