using System;
using System.Collections.Generic;
using System.Numerics;
using ChestNetwork.Core;
using ChestNetwork.Core.Internal;

namespace ChestNetwork.Core.Filling
{
    public sealed class NetworkFillPlanner
    {
        private readonly ModConfig _config;
        private readonly MachineFillPlanner _slotPlanner;

        public NetworkFillPlanner(ModConfig? config = null, FillSettings? settings = null, bool keepOnePerContainer = false)
        {
            _config = ModConfig.Validate(config);
            _slotPlanner = new MachineFillPlanner(_config, settings, keepOnePerContainer);
        }

        /// <param name="aimedMachineId">
        /// The machine the player is aiming at, matched by machine id: its slots join the plan
        /// even when they lie outside the network, while every other slot stays subject to the
        /// normal boundary test. Null (the default) means no machine is aimed.
        /// </param>
        public NetworkFillPlan Plan(
            StationNetwork network,
            Vector3 player,
            IEnumerable<FillTarget> targets,
            IEnumerable<ItemStack>? inventory,
            IEnumerable<ContainerSnapshot>? containers,
            string? aimedMachineId = null)
        {
            if (network == null)
                throw new ArgumentNullException(nameof(network));

            var cellIndices = new List<int>();
            var accepted = new List<KeyValuePair<double, FillTarget>>();
            // Targets are deduplicated per machine and slot; a null machine id gives a null key,
            // whose handling rests on the deduplication helper.
            foreach (var target in Deduplication.ById(targets, t => t.MachineId == null ? null : $"{t.MachineId}\n{t.Slot}"))
            {
                // The aimed machine bypasses the boundary test, so it joins even when the network
                // is empty.
                var aimed = aimedMachineId != null &&
                            string.Equals(target.MachineId, aimedMachineId, StringComparison.Ordinal);
                // The network is skipped when empty, so no unaimed target is accepted then.
                if (aimed || (!network.IsEmpty && network.Contains(target.Position, _config.InclusiveBoundaries, cellIndices)))
                    accepted.Add(new KeyValuePair<double, FillTarget>(Geometry.DistanceSquared(player, target.Position), target));
            }

            // Nearest first, with machine id then slot as a stable reproducible tie-break.
            accepted.Sort(CompareByDistanceThenMachineThenSlot);

            // Sources are independent of the slot, so tally them once for every slot rather than
            // have each one rescan the same lists.
            var sources = _slotPlanner.BuildSources(inventory, containers);
            var slots = new List<SlotFill>(accepted.Count);
            foreach (var entry in accepted)
            {
                var target = entry.Value;
                slots.Add(new SlotFill(target, _slotPlanner.Plan(target.RemainingCapacity, target.AcceptedItems, sources)));
            }
            return new NetworkFillPlan(slots);
        }

        private static int CompareByDistanceThenMachineThenSlot(
            KeyValuePair<double, FillTarget> a,
            KeyValuePair<double, FillTarget> b)
        {
            var order = a.Key.CompareTo(b.Key);
            if (order != 0)
                return order;
            order = string.CompareOrdinal(a.Value.MachineId, b.Value.MachineId);
            return order != 0 ? order : a.Value.Slot.CompareTo(b.Value.Slot);
        }
    }
}
