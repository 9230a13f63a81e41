using System;
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core.Internal;

namespace ChestNetwork.Core.Filling
{
    public sealed class FillPlan : INetworkPlan
    {
        /// <summary>
        /// Totals and touched containers are computed once here, so the withdrawal list must not
        /// change afterwards.
        /// </summary>
        internal FillPlan(FillStatus status, long capacity, IReadOnlyList<Withdrawal> withdrawals)
        {
            Status = status;
            Capacity = capacity;
            Withdrawals = withdrawals;
            TotalInserted = WithdrawalTotals.Total(withdrawals);
            ContainersTouched = ContainerIds.Touched(withdrawals.Select(w => w.ContainerId));
        }

        public FillStatus Status { get; }
        public long Capacity { get; }
        public IReadOnlyList<Withdrawal> Withdrawals { get; }
        public long TotalInserted { get; }
        public IReadOnlyList<string> ContainersTouched { get; }
        public bool IsEmpty => Withdrawals.Count == 0;

        public long TotalFor(string itemId) => WithdrawalTotals.TotalFor(Withdrawals, itemId);

        /// <summary>
        /// Splits the plan into the withdrawals that fit and the remainder the application
        /// failed to accept, so the caller can refund the remainder and decrement the source
        /// store by exactly what was inserted. Only the total is read from the application, so
        /// an over-report is clamped rather than producing negative refunds.
        /// </summary>
        public FillSettlement Settle(long accepted)
        {
            // Accepted is clamped to 0..TotalInserted: a negative report keeps nothing and an
            // over-report keeps everything.
            var kept = new long[Withdrawals.Count];
            // Units are assigned to withdrawals in list order by the greedy allocation; e.g.
            // withdrawals 5 and 3 with accepted 6 would keep 5 and 1.
            GreedyAllocation.Allocate(
                Math.Max(0, Math.Min(accepted, TotalInserted)),
                Withdrawals.Count,
                amount: i => Withdrawals[i].Amount,
                assign: (i, units) => kept[i] = units);

            var inserted = new List<Withdrawal>();
            var refunded = new List<Withdrawal>();
            for (var i = 0; i < Withdrawals.Count; i++)
            {
                var withdrawal = Withdrawals[i];
                // A withdrawal may appear in both lists when only part of it was kept; one kept
                // entirely shows only under Inserted.
                if (kept[i] > 0)
                    inserted.Add(withdrawal with { Amount = kept[i] });
                if (kept[i] < withdrawal.Amount)
                    refunded.Add(withdrawal with { Amount = withdrawal.Amount - kept[i] });
            }
            return new FillSettlement(inserted, refunded);
        }
    }

    public sealed class FillSettlement
    {
        internal FillSettlement(
            IReadOnlyList<Withdrawal> inserted,
            IReadOnlyList<Withdrawal> refunded)
        {
            Inserted = inserted;
            Refunded = refunded;
        }

        /// <summary>The portion the application accepted, to drain from the source store.</summary>
        public IReadOnlyList<Withdrawal> Inserted { get; }

        /// <summary>The portion to return to the source store untouched.</summary>
        public IReadOnlyList<Withdrawal> Refunded { get; }
    }
}
