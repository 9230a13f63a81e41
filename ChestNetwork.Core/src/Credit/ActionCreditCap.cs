using System;

namespace ChestNetwork.Core.Credit
{
    /// <summary>
    /// The per-player cap on credit out at once, as a function of the network's stock: half of it,
    /// rounded up, <b>floored</b> at <see cref="Minimum"/> and held at or under
    /// <see cref="Maximum"/> (but never under <see cref="Minimum"/>).
    /// </summary>
    public sealed record ActionCreditCap(int Minimum = 50, int Maximum = 1000)
    {
        /// <summary>
        /// If Maximum is below Minimum, Minimum wins. For example, stock 3000 gives 1000 and stock
        /// 41 gives 50.
        /// </summary>
        public long Of(long networkStock) =>
            Math.Min(
                Math.Max((Math.Max(0L, networkStock) + 1) / 2, Math.Max(0, Minimum)),
                Math.Max(Math.Max(0, Minimum), Maximum));
    }
}
