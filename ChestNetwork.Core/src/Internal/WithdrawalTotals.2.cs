/*
 * Sums withdrawal amounts, either over all withdrawals or only over those whose item id equals a
 * given id.
 */
using System;
using System.Collections.Generic;

namespace ChestNetwork.Core.Internal
{
    /// <summary>Named accessors for the fold every withdrawal-backed plan performs twice.</summary>
    internal static class WithdrawalTotals
    {
        /// <summary>
        /// An empty list gives 0.
        /// </summary>
        public static long Total(IReadOnlyList<Withdrawal> withdrawals)
        {
            var total = 0L;
            foreach (var withdrawal in withdrawals)
                total += withdrawal.Amount;
            return total;
        }

        public static long TotalFor(IReadOnlyList<Withdrawal> withdrawals, string itemId)
        {
            var total = 0L;
            foreach (var withdrawal in withdrawals)
                if (string.Equals(withdrawal.ItemId, itemId, StringComparison.Ordinal))
                    total += withdrawal.Amount;
            return total;
        }
    }
}
