using System;

namespace ChestNetwork.Core.Credit
{
    /// <summary>
    /// The rules lent credit follows — what a request may reserve, how much may be out at once,
    /// and what lapses it. Pure so they are tested without the game; the credit itself lives in
    /// <see cref="CreditLedger"/> on the network.
    /// </summary>
    public sealed record CreditPolicy(int UsesPerCredit = 3, double IdleSeconds = 5)
    {
        /// <summary>Three uses per credit, lapsing after five idle seconds.</summary>
        public static CreditPolicy Default { get; } = new(3, 5);

        /// <summary>The units a request reserves: <paramref name="perUse"/> times the uses
        /// (<see cref="UsesPerCredit"/> unless given), saturating at <see cref="long.MaxValue"/>;
        /// 0 when either is below one.</summary>
        public long Request(long perUse, int? uses = null)
        {
            // Only null falls back to UsesPerCredit; an explicit 0 yields 0.
            int count = uses ?? UsesPerCredit;
            if (perUse < 1 || count < 1)
            {
                return 0;
            }
            // Dividing first avoids overflow in the multiply. For example, 10 per use × 3 gives
            // 30, while a perUse above long.MaxValue / 3 saturates.
            return perUse <= long.MaxValue / count ? perUse * count : long.MaxValue;
        }

        /// <summary>What may still be lent: half the network's stock, rounded up, less what is
        /// already held; never below 0.</summary>
        public long Cap(long networkStock, long held) =>
            Math.Max(0L, (Math.Max(0L, networkStock) + 1) / 2 - Math.Max(0L, held));

        /// <summary>Whether a credit last used at <paramref name="lastUse"/> has lapsed.</summary>
        public bool Expired(double lastUse, double now) => now - lastUse >= IdleSeconds;
    }
}
