using System;
using System.Collections.Generic;

namespace ChestNetwork.Core.Internal
{
    /// <summary>
    /// A network's stations laid out for tight range loops: the membership test visits every
    /// station per candidate, so the hot loop reads parallel arrays instead of chasing the
    /// <see cref="StationSnapshot"/> records the planners expose.
    /// </summary>
    internal sealed class StationArrays
    {
        public StationArrays(IReadOnlyList<StationSnapshot> stations)
        {
            // All four arrays share one index, the station's position in the list passed in.
            var count = stations.Count;
            X = new double[count];
            Y = new double[count];
            Z = new double[count];
            Ranges = new double[count];
            for (var i = 0; i < count; i++)
            {
                var station = stations[i];
                X[i] = station.Position.X;
                Y[i] = station.Position.Y;
                Z[i] = station.Position.Z;
                Ranges[i] = station.Range;
                // MaxRange starts at zero, so an empty network or one with only non-positive
                // ranges yields zero here.
                MaxRange = Math.Max(MaxRange, Ranges[i]);
            }
        }

        /// <summary>Station centers on each axis.</summary>
        public double[] X { get; }
        public double[] Y { get; }
        public double[] Z { get; }
        /// <summary>Range reach of each station.</summary>
        public double[] Ranges { get; }
        /// <summary>The widest range, used as the spatial grid's cell size.</summary>
        public double MaxRange { get; }
    }
}
