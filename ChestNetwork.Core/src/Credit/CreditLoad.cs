using System.Linq;

namespace ChestNetwork.Core.Credit
{
    /// <summary>
    /// The fulfilment load a <see cref="CreditLedger"/> carries: the units credits have already
    /// reserved across it, the units debts are owed, <see cref="SharePercent"/> — all live
    /// reservations as a share of the stock of the chests they touch — and
    /// <see cref="MaxSharePercent"/>, the busiest item's share (both ceiled, capped at 100,
    /// <c>0</c> when there is nothing live).
    /// </summary>
    public sealed record CreditLoad(long CreditUnits, int Credits, long DebtUnits, int Debts, int SharePercent, int MaxSharePercent)
    {
        /// <summary>
        /// Chests are deduplicated per item, so a chest touched by several credits or debts counts
        /// its stock once. Zero stock with anything reserved reads as 100 without dividing. For
        /// example, 3 reserved against 7 stocked gives ceil(42.86) = 43.
        /// </summary>
        public static CreditLoad Of(CreditLedger ledger)
        {
            var credits = ledger.Credits;
            var debts = ledger.Debts;

            // Credits count their Remaining units and debts their full Units, both pooled under
            // the same item key.
            var items = credits.Select(c => (Id: c.Item, Held: c.Remaining, Chests: c.Chests))
                .Concat(debts.Select(d => (Id: d.Item, Held: d.Units, Chests: d.Chests)))
                .GroupBy(t => t.Id)
                .Select(g => (
                    Reserved: g.Sum(t => t.Held),
                    Stock: g.SelectMany(t => t.Chests).Distinct(System.StringComparer.Ordinal).Sum(chest => ledger.StockOf(g.Key, chest))))
                .ToList();

            // DefaultIfEmpty makes an empty ledger read 0 instead of letting Max throw.
            return new CreditLoad(
                credits.Sum(c => c.Remaining),
                credits.Count,
                debts.Sum(d => d.Units),
                debts.Count,
                SharePercent: Share(items.Sum(r => r.Reserved), items.Sum(r => r.Stock)),
                MaxSharePercent: items.Select(r => Share(r.Reserved, r.Stock)).DefaultIfEmpty().Max());
        }

        /// <summary>Reserved ÷ stock, ceiled to a whole percent and capped at 100 (debts can exceed
        /// the stock, which no figure should admit); nothing reserved reads as 0.</summary>
        private static int Share(long reserved, long stock) =>
            reserved > 0 ? (reserved >= stock ? 100 : (int)System.Math.Ceiling(100.0 * reserved / stock)) : 0;
    }
}
