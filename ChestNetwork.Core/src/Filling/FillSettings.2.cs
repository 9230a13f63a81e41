/*
 * Holds the options the fill planners read, as an immutable record whose init setters check their
 * values whenever an instance is built or copied with a with expression, so an out-of-range
 * reserve or per-action limit fails at creation rather than during planning.
 */
using System;
using System.Collections.Generic;

namespace ChestNetwork.Core.Filling
{
    public sealed record FillSettings
    {
        public static FillSettings Default { get; } = new();

        private readonly int _minimumReserve;
        private readonly int? _maxPerAction;

        public InventoryUse InventoryUse { get; init; }

        /// <summary>
        /// Zero or more, so a planner can subtract it from a stock total and clamp at zero without
        /// first checking its sign.
        /// </summary>
        public int MinimumReserve
        {
            get => _minimumReserve;
            init
            {
                if (value < 0)
                    throw new ArgumentOutOfRangeException(nameof(MinimumReserve), value, "Must be zero or more.");
                _minimumReserve = value;
            }
        }

        public ReserveScope ReserveScope { get; init; }

        public int? MaxPerAction
        {
            get => _maxPerAction;
            init
            {
                // The pattern <= 0 never matches null, so null passes as no limit and only zero or
                // negative values throw.
                if (value is <= 0)
                    throw new ArgumentOutOfRangeException(nameof(MaxPerAction), value, "Must be positive, or null for no limit.");
                _maxPerAction = value;
            }
        }

        /// <summary>
        /// Left null by Default; MachineFillPlanner treats null as an empty set.
        /// </summary>
        public IReadOnlyCollection<string> ForbiddenItems { get; init; }
    }
}
