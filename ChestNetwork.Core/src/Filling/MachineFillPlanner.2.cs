/*
 * Plans how much of each accepted item to draw from an ordered list of sources to fill one machine
 * slot. BuildSources tallies the containers, deduplicated by id, and the player's inventory into
 * that list, with the inventory first, last or left out. Plan turns the slot's capacity into whole
 * units of room. It then walks the accepted ids in order, and TakeItem draws each item from the
 * sources in list order until the room is used up. Container draws are limited by the minimum
 * reserve, either per container or as one budget shared by all containers. The inventory is never
 * reserved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core.Internal;

namespace ChestNetwork.Core.Filling
{
    public sealed class MachineFillPlanner
    {
        private readonly ModConfig _config;
        private readonly FillSettings _settings;
        private readonly HashSet<string> _forbidden;
        private readonly bool _keepOnePerContainer;

        public MachineFillPlanner(ModConfig? config = null, FillSettings? settings = null, bool keepOnePerContainer = false)
        {
            _config = ModConfig.Validate(config);
            _settings = settings ?? FillSettings.Default;
            _keepOnePerContainer = keepOnePerContainer;
            // Unknown enum values are rejected here, so the branches in BuildSources and TakeItem
            // only ever see defined values.
            if (!Enum.IsDefined(typeof(InventoryUse), _settings.InventoryUse))
                throw new ArgumentOutOfRangeException(nameof(settings), _settings.InventoryUse, "Unknown inventory use.");
            if (!Enum.IsDefined(typeof(ReserveScope), _settings.ReserveScope))
                throw new ArgumentOutOfRangeException(nameof(settings), _settings.ReserveScope, "Unknown reserve scope.");
            _forbidden = new HashSet<string>(_settings.ForbiddenItems ?? Array.Empty<string>(), StringComparer.Ordinal);
        }

        public FillPlan Plan(
            double remainingCapacity,
            IEnumerable<string> acceptedItems,
            IEnumerable<ItemStack>? inventory,
            IEnumerable<ContainerSnapshot>? containers)
            => Plan(remainingCapacity, acceptedItems, BuildSources(inventory, containers));

        /// <summary>
        /// The network planner's hot path: callers in this mod plan many slots against one source
        /// set, so they build it once rather than having every slot rescan the item lists.
        /// </summary>
        internal FillPlan Plan(double remainingCapacity, IEnumerable<string> acceptedItems, List<SourceStock> sources)
        {
            // Capacity that is not a finite number, or is negative, yields NoAction with zero
            // capacity. This keeps it apart from a real but full slot.
            if (double.IsNaN(remainingCapacity) || double.IsInfinity(remainingCapacity) || remainingCapacity < 0)
                return new FillPlan(FillStatus.NoAction, 0, Array.Empty<Withdrawal>());

            // Fractions are floored, and huge values saturate instead of overflowing the cast. For
            // example, 3.7 gives 3, and 0.9 gives 0, which returns AlreadyFull.
            var room = remainingCapacity >= (double)long.MaxValue ? long.MaxValue : (long)Math.Floor(remainingCapacity);
            if (_settings.MaxPerAction is int cap)
                room = Math.Min(room, cap);
            if (room == 0)
                return new FillPlan(FillStatus.AlreadyFull, 0, Array.Empty<Withdrawal>());

            var withdrawals = new List<Withdrawal>();
            var remaining = room;
            foreach (var item in Accepted(acceptedItems))
                remaining -= TakeItem(item, remaining, sources, withdrawals);

            // With room 20: drawing all 20 gives Success, drawing nothing gives NothingAvailable,
            // and drawing 12 gives Partial.
            var status = remaining == 0 ? FillStatus.Success : remaining == room ? FillStatus.NothingAvailable : FillStatus.Partial;
            return new FillPlan(status, room, withdrawals);
        }

        /// <summary>Accepted item ids in order, without empty, forbidden or repeated ids.</summary>
        private List<string> Accepted(IEnumerable<string> acceptedItems)
        {
            var accepted = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // A null list is treated as empty, so the plan simply draws nothing.
            foreach (var item in acceptedItems ?? Array.Empty<string>())
                if (!string.IsNullOrEmpty(item) && !_forbidden.Contains(item) && seen.Add(item))
                    accepted.Add(item);
            return accepted;
        }

        /// <summary>
        /// Flattens inventory and containers into the ordered source list, deduplicating
        /// containers by id. Lives here as the one assembly point the facade and the network
        /// planner share.
        /// </summary>
        internal List<SourceStock> BuildSources(IEnumerable<ItemStack>? inventory, IEnumerable<ContainerSnapshot>? containers)
        {
            var sources = new List<SourceStock>();
            // Containers keep the order of their first occurrence, which is the order they are
            // drawn from.
            foreach (var container in Deduplication.ById(containers, c => c.Id))
                sources.Add(new SourceStock(container.Id, Stock.TallyContainer(container)));

            if (_settings.InventoryUse != InventoryUse.Exclude)
            {
                // A null container id marks the inventory source. TakeItem's cost and budget rules
                // use it to tell the inventory apart from containers.
                var own = new SourceStock(null, Stock.TallyInventory(inventory, _config));
                // First puts the inventory ahead of every container, and any other non-excluded
                // use appends it after them.
                sources.Insert(_settings.InventoryUse == InventoryUse.First ? 0 : sources.Count, own);
            }
            return sources;
        }

        private long TakeItem(string item, long room, List<SourceStock> sources, List<Withdrawal> withdrawals)
        {
            var reserve = _settings.MinimumReserve;
            var networkScope = _settings.ReserveScope == ReserveScope.Network;
            var networkBudget = long.MaxValue;
            if (networkScope)
            {
                var poolTotal = 0L;
                foreach (var source in sources)
                    if (source.ContainerId != null)
                        poolTotal += source.Total(item);
                // Network scope: containers holding 5 and 8 with a reserve of 3 give a shared
                // budget of 10. A reserve larger than the pool gives 0.
                networkBudget = Math.Max(0, poolTotal - reserve);
            }

            // Keyed by (source index, quality) so withdrawals come out in source order, then quality.
            var taken = new SortedDictionary<(int Source, int Quality), long>();
            var drawn = SourceDraw.Draw(
                room,
                sources.Count,
                sourceAt: i => sources[i],
                item,
                _keepOnePerContainer,
                cost: source =>
                {
                    var total = source.Total(item);
                    if (source.ContainerId == null)
                        return total;
                    if (!networkScope)
                        return Math.Max(0, total - reserve);
                    // Network scope: a container may give its whole stock, capped by whatever is
                    // left of the shared budget.
                    return Math.Min(total, networkBudget);
                },
                draw: (i, source, units) =>
                {
                    // Every quality is accepted. Amounts collect under the key (source index,
                    // quality), so repeated draws of one quality from one source merge.
                    source.Take(item, units, _ => true, (quality, amount) => Accumulation.Accumulate(taken, (i, quality), amount));
                    if (source.ContainerId != null)
                        networkBudget -= units;
                });

            foreach (var entry in taken)
                withdrawals.Add(new Withdrawal(sources[entry.Key.Source].ContainerId, item, entry.Key.Quality, entry.Value));
            // Plan subtracts this count from its remaining room before trying the next accepted
            // item.
            return drawn;
        }
    }
}
