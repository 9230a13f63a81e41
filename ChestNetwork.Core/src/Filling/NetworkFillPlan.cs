/*
 * Combines the per-slot plans of a network fill into one result. Withdrawals from all slots are
 * merged by container id, item id and quality, and amounts with the same key are summed at the
 * position where that key first appeared. It also lists the containers drawn from, the machines
 * that received something, and the machines left short.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core.Internal;

namespace ChestNetwork.Core.Filling
{
    public sealed class NetworkFillPlan : ITargetingPlan, INetworkPlan
    {
        internal NetworkFillPlan(IReadOnlyList<SlotFill> slots)
        {
            Slots = slots;
            var withdrawals = new List<Withdrawal>();
            // Inventory withdrawals have a null container id. The tuple key still compares them,
            // so they merge with each other.
            var index = new Dictionary<(string, string, int), int>();
            foreach (var withdrawal in slots.SelectMany(slot => slot.Plan.Withdrawals))
            {
                var key = (withdrawal.ContainerId, withdrawal.ItemId, withdrawal.Quality);
                // If one slot takes 3 units of an item at quality 0 from a container and a later
                // slot takes 2 more, the result is a single withdrawal of 5.
                if (index.TryGetValue(key, out var at))
                    withdrawals[at] = withdrawals[at] with { Amount = withdrawals[at].Amount + withdrawal.Amount };
                else
                {
                    index.Add(key, withdrawals.Count);
                    withdrawals.Add(withdrawal);
                }
            }
            Withdrawals = withdrawals;
            TotalInserted = WithdrawalTotals.Total(withdrawals);
            ContainersTouched = ContainerIds.Touched(withdrawals.Select(w => w.ContainerId));
            // Counts machines with at least one slot whose plan has withdrawals.
            TargetsTouched = ContainerIds.Touched(slots.Where(slot => !slot.Plan.IsEmpty).Select(slot => slot.Target.MachineId));
            // Counts machines with a slot whose status is Partial or NothingAvailable.
            MachinesShort = ContainerIds.Touched(slots.Where(slot => slot.IsShort).Select(slot => slot.Target.MachineId));
        }

        public IReadOnlyList<SlotFill> Slots { get; }
        public IReadOnlyList<Withdrawal> Withdrawals { get; }
        public long TotalInserted { get; }
        public IReadOnlyList<string> ContainersTouched { get; }
        public IReadOnlyList<string> TargetsTouched { get; }
        public IReadOnlyList<string> MachinesShort { get; }
        public bool IsEmpty => Withdrawals.Count == 0;
    }
}
