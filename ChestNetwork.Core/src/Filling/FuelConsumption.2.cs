using System;

namespace ChestNetwork.Core.Filling
{
    /// <summary>
    /// Decides whether a machine burned a unit of fuel between two readings of its fuel level.
    /// </summary>
    public static class FuelConsumption
    {
        /// <summary>
        /// True only when a <strong>whole unit</strong> was burned between two readings —
        /// strictly fewer rounded-up units than before. A drop within one unit, such as
        /// <c>0.5 → 0.4</c>, is not a burn, because <c>ceil</c> rounding requires at least a
        /// whole unit to have gone. Equal or larger readings, and non-finite readings, are
        /// never burns.
        /// </summary>
        public static bool UnitBurned(double before, double after)
            => IsFinite(before) && IsFinite(after) && Math.Ceiling(after) < Math.Ceiling(before);

        /// <summary>
        /// Non-finite readings are excluded because comparisons with NaN are always false and
        /// infinities would make any finite drop a burn.
        /// </summary>
        private static bool IsFinite(double value)
            => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
