/*
 * Models one input of a machine that can be topped up: a smelter's ore queue, the stored fuel of a
 * smelter or cooking station, or a fireplace's fuel. The static factories map a Switch or a
 * Fireplace to the matching subclass, and return null when the owning component or its network
 * view is missing or invalid. Each slot reports its remaining room, with NaN meaning none, and the
 * shared item names it accepts. It inserts a list of units, each a shared name with a count, and
 * returns how many it took. Conversion slots push items into the machine's queue one at a time,
 * while fuel slots write the new fuel level in a single step.
 */
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core.Filling;
using ChestNetwork.Core.Internal;
using UnityEngine;

#nullable enable

namespace ChestNetwork.Plugin.Machines;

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
    /// NaN means the slot takes nothing, and callers check for it before using the value.
    /// </summary>
    public abstract double RemainingCapacity();
    public abstract IReadOnlyList<string> AcceptedItems(OrePriority priority);
    /// <summary>
    /// Keys are shared item names and values are counts. The return value is the number actually
    /// taken.
    /// </summary>
    public abstract long Insert(IReadOnlyList<KeyValuePair<string, long>> units);
    public static MachineSlot? FromSwitch(Switch sw)
    {
        // A switch with no Smelter above it is tried as a cooking station switch instead.
        var smelter = sw.GetComponentInParent<Smelter>();
        if (smelter == null)
            return FromCookingSwitch(sw);
        if (smelter.m_nview == null || !smelter.m_nview.IsValid())
            return null;
        if (sw == smelter.m_addOreSwitch)
            return new SmelterOre(smelter);
        // The wood switch becomes a fuel slot that uses the smelter's own fuel getter and setter.
        // Any other switch on a smelter yields no slot.
        return sw == smelter.m_addWoodSwitch
            ? new StoredFuel(
                smelter.m_nview,
                smelter.transform,
                smelter.m_fuelItem,
                smelter.m_maxFuel,
                smelter.GetFuel,
                smelter.SetFuel,
                smelter.m_fuelAddedEffects
            )
            : null;
    }

    private static MachineSlot? FromCookingSwitch(Switch sw)
    {
        var cooking = sw.GetComponentInParent<CookingStation>();
        if (cooking == null || cooking.m_nview == null || !cooking.m_nview.IsValid())
            return null;
        return sw == cooking.m_addFuelSwitch
            ? new StoredFuel(
                cooking.m_nview,
                cooking.transform,
                cooking.m_useFuel ? cooking.m_fuelItem : null,
                cooking.m_maxFuel,
                cooking.GetFuel,
                cooking.SetFuel,
                cooking.m_fuelAddedEffects
            )
            : null;
    }

    public static MachineSlot? FromFireplace(Fireplace fireplace)
    {
        return fireplace.m_nview != null && fireplace.m_nview.IsValid()
            ? new FireplaceFuel(fireplace)
            : null;
    }

    protected static long Sum(IReadOnlyList<KeyValuePair<string, long>> units)
    {
        // Adds the counts as long, so large stacks sum without int overflow.
        return units.Sum(unit => unit.Value);
    }

    private abstract class ConversionSlot : MachineSlot
    {
        /// <summary>
        /// Shared names of the conversion inputs, in machine order. A shared name appears more than
        /// once if several inputs share it.
        /// </summary>
        private readonly List<string> _machineOrder = new();
        private readonly Dictionary<string, string> _sharedByPrefab = new();
        /// <summary>
        /// Maps a shared name back to a prefab for inserting, and the first prefab seen for a
        /// shared name wins. _sharedByPrefab keeps the last mapping for each prefab.
        /// </summary>
        private readonly Dictionary<string, string> _prefabByShared = new();

        protected ConversionSlot(ZNetView view, Transform transform, IEnumerable<ItemDrop> inputs) : base(view, transform)
        {
            foreach (var input in inputs)
            {
                if (input == null) continue;
                var shared = input.m_itemData.m_shared.m_name;
                var prefab = input.gameObject.name;
                _machineOrder.Add(shared);
                _sharedByPrefab[prefab] = shared;
                if (!_prefabByShared.ContainsKey(shared))
                    _prefabByShared[shared] = prefab;
            }
        }

        protected abstract IEnumerable<string> QueuedPrefabs();
        protected abstract void InsertOne(string prefab);
        protected virtual void Inserted(long count)
        {
        }

        public override IReadOnlyList<string> AcceptedItems(OrePriority priority)
        {
            var machineOrder = new List<string>(_machineOrder);
            // MachineOrder returns a copy of the input list. Any other priority first lists the
            // shared names already queued, in queue order and once each, then the remaining
            // inputs. With inputs A, B, C and a queue holding C, C, A, the result is C, A, B.
            if (priority == OrePriority.MachineOrder) return machineOrder;
            var ordered = new List<string>();
            foreach (var prefab in QueuedPrefabs())
            {
                if (_sharedByPrefab.TryGetValue(prefab, out var shared) && !ordered.Contains(shared))
                    ordered.Add(shared);
            }
            ordered.AddRange(machineOrder.Where(shared => !ordered.Contains(shared)));
            return ordered;
        }

        public override long Insert(IReadOnlyList<KeyValuePair<string, long>> units)
        {
            var room = RemainingCapacity();
            if (double.IsNaN(room)) return 0;
            var prefabs = new List<string>();
            foreach (var unit in units)
            {
                // Matching stops at the first unit whose key is null or not accepted, so prefabs
                // index i stays aligned with units index i for the lookup below. Units after that
                // point are not inserted.
                if (unit.Key == null || !_prefabByShared.TryGetValue(unit.Key, out var prefab)) break;
                prefabs.Add(prefab);
            }
            // Room is truncated to a whole number before allocation. Each unit the allocator
            // grants is queued through a separate InsertOne call.
            var inserted = GreedyAllocation.Allocate(
                (long)room,
                prefabs.Count,
                i => units[i].Value,
                (i, count) =>
                {
                    for (long r = 0; r < count; r++)
                        InsertOne(prefabs[i]);
                }
            );
            // The effect hook runs once per batch, not once per item, and only when something was
            // inserted.
            if (inserted > 0) Inserted(inserted);
            return inserted;
        }
    }

    private sealed class SmelterOre : ConversionSlot
    {
        private readonly Smelter _smelter;

        public SmelterOre(Smelter smelter) : base(smelter.m_nview, smelter.transform, smelter.m_conversion.Select(conversion => conversion.m_from))
        {
            _smelter = smelter;
        }

        public override string Kind => "ore";
        /// <summary>
        /// Room is the ore cap minus the items queued, floored at zero when the queue is already
        /// over the cap.
        /// </summary>
        public override double RemainingCapacity() => System.Math.Max(0, _smelter.m_maxOre - _smelter.GetQueueSize());
        protected override IEnumerable<string> QueuedPrefabs()
        {
            // Queued prefabs are read from the ZDO keys item0, item1 and so on up to the queue
            // size, with an empty string for a missing key. AcceptedItems skips names it cannot
            // map.
            var zdo = View.GetZDO();
            var queued = _smelter.GetQueueSize();
            for (var i = 0; i < queued; i++)
                yield return zdo.GetString("item" + i, "");
        }

        protected override void InsertOne(string prefab) => _smelter.QueueOre(prefab);
        protected override void Inserted(long count) =>
            _smelter.m_oreAddedEffects.Create(Transform.position, Transform.rotation);
    }

    private sealed class StoredFuel : MachineSlot
    {
        private readonly ItemDrop? _fuelItem;
        private readonly FuelRule _rule;
        private readonly System.Func<float> _getFuel;
        private readonly System.Action<float> _setFuel;
        private readonly EffectList _addedEffects;

        public StoredFuel(ZNetView view, Transform transform, ItemDrop? fuelItem, int maxFuel, System.Func<float> getFuel, System.Action<float> setFuel, EffectList addedEffects) : base(view, transform)
        {
            _fuelItem = fuelItem;
            // The rule is built once from the cap and from whether a fuel item exists, and both
            // Room and Added below depend on it.
            _rule = FuelRule.Stored(maxFuel, fuelItem != null);
            _getFuel = getFuel;
            _setFuel = setFuel;
            _addedEffects = addedEffects;
        }

        public override string Kind => "fuel";

        public override double RemainingCapacity() => _rule.Room(_getFuel());

        /// <summary>
        /// Every priority yields the single fuel item name.
        /// </summary>
        public override IReadOnlyList<string> AcceptedItems(OrePriority priority) => new[] { _fuelItem!.m_itemData.m_shared.m_name };

        public override long Insert(IReadOnlyList<KeyValuePair<string, long>> units)
        {
            var room = RemainingCapacity();
            // Takes the smaller of the total offered and the whole-number room, and treats NaN
            // room as zero. All units count as fuel whatever their keys, so 7 offered against a
            // room of 4.6 inserts 4.
            var count = double.IsNaN(room) ? 0 : System.Math.Min(Sum(units), (long)room);
            if (count <= 0) return count;
            // Re-reads the level and passes it through the rule's Added rather than adding
            // directly, then writes the result once through the component's setter.
            _setFuel((float)_rule.Added(_getFuel(), count));
            _addedEffects.Create(Transform.position, Transform.rotation, Transform);
            return count;
        }
    }

    private sealed class FireplaceFuel : MachineSlot
    {
        private readonly Fireplace _fireplace;
        private readonly FuelRule _rule;

        public FireplaceFuel(Fireplace fireplace) : base(fireplace.m_nview, fireplace.transform)
        {
            _fireplace = fireplace;
            // The fireplace's refill and infinite-fuel flags are fixed into the rule here and not
            // read again later.
            _rule = FuelRule.Fire((double)fireplace.m_maxFuel, fireplace.m_canRefill, fireplace.m_infiniteFuel, fireplace.m_fuelItem != null);
        }

        public override string Kind => "fuel";

        /// <summary>
        /// Read from the network object on every access rather than cached, so each call sees the
        /// current stored value.
        /// </summary>
        private float Fuel => View.GetZDO().GetFloat(ZDOVars.s_fuel);

        public override double RemainingCapacity() => _rule.Room(Fuel);

        public override IReadOnlyList<string> AcceptedItems(OrePriority priority) => new[] { _fireplace.m_fuelItem.m_itemData.m_shared.m_name };

        public override long Insert(IReadOnlyList<KeyValuePair<string, long>> units)
        {
            var room = RemainingCapacity();
            var count = double.IsNaN(room) ? 0 : System.Math.Min(Sum(units), (long)room);
            if (count <= 0) return count;
            // Writes the new level to the ZDO, then calls UpdateState so the fireplace reacts to
            // the changed level.
            View.GetZDO().Set(ZDOVars.s_fuel, (float)_rule.Added(Fuel, count));
            _fireplace.m_fuelAddedEffects.Create(Transform.position, Transform.rotation);
            _fireplace.UpdateState();
            return count;
        }
    }
}
