namespace ChestNetwork.Core.Internal;

/// <summary>
/// Totals over a withdrawal list.
/// </summary>
internal static class WithdrawalTotals
{
    /// <summary>All units across every withdrawal.</summary>
    public static long Total(IReadOnlyList<Withdrawal> withdrawals)
    {
        long total = 0;
        // An empty list totals 0.
        foreach (Withdrawal withdrawal in withdrawals)
            total += withdrawal.Amount;
        return total;
    }

    /// <summary>Units of one item, comparing ids with ordinal equality.</summary>
    public static long TotalFor(IReadOnlyList<Withdrawal> withdrawals, string itemId)
    {
        long total = 0;
        // The comparison is ordinal, so ids that differ only in case count as different items.
        foreach (Withdrawal withdrawal in withdrawals)
            if (string.Equals(withdrawal.ItemId, itemId, StringComparison.Ordinal))
                total += withdrawal.Amount;
        return total;
    }
}
