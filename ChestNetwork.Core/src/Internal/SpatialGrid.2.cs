using System;
using System.Collections.Generic;

namespace ChestNetwork.Core.Internal
{
    /// <summary>
    /// Buckets station indices by the grid cell of their center so a lookup inspects the few
    /// cells around the searched point instead of every station. The cell size is the widest
    /// station range, which bounds how many cells a range search can reach.
    /// </summary>
    internal sealed class SpatialGrid
    {
        /// <summary>
        /// Clamping cell indices to a billion keeps the cast to int defined for huge or infinite
        /// coordinates; far-off points collapse into the edge cells rather than overflowing.
        /// </summary>
        private const double MaxCellIndex = 1e9;
        private readonly double _cellSize;
        private readonly Dictionary<long, List<int>> _cells = new Dictionary<long, List<int>>();

        public SpatialGrid(double[] x, double[] z, double cellSize)
        {
            _cellSize = cellSize;
            for (var i = 0; i < x.Length; i++)
            {
                // Each station lands in exactly one cell, the one holding its center; reach across
                // cells is handled by widening the query instead.
                var key = Key(CellOf(x[i]), CellOf(z[i]));
                if (!_cells.TryGetValue(key, out var bucket))
                {
                    bucket = new List<int>();
                    _cells.Add(key, bucket);
                }
                bucket.Add(i);
            }
        }

        /// <summary>Fills <paramref name="candidates"/> with the indices in cells the range could touch.</summary>
        public void Query(double x, double z, double radius, List<int> candidates)
        {
            candidates.Clear();
            // With the cell size equal to the widest range, a radius of that range spans at most
            // three cells per axis, nine in all.
            var minX = CellOf(x - radius);
            var maxX = CellOf(x + radius);
            var minZ = CellOf(z - radius);
            var maxZ = CellOf(z + radius);
            // Results are a superset: callers must still test the exact distance, and a station
            // appears once because each sits in one cell.
            for (var cx = minX; cx <= maxX; cx++)
                for (var cz = minZ; cz <= maxZ; cz++)
                    if (_cells.TryGetValue(Key(cx, cz), out var bucket))
                        candidates.AddRange(bucket);
        }

        private int CellOf(double coordinate)
        {
            // Floor rather than truncation, so -0.5 with cell size 10 maps to cell -1, not 0,
            // keeping cells uniform across the origin.
            var cell = Math.Floor(coordinate / _cellSize);
            return (int)Math.Max(-MaxCellIndex, Math.Min(MaxCellIndex, cell));
        }

        // Cell indices are 32-bit by construction, so packing the pair into a long cannot collide.
        private static long Key(int cx, int cz) => ((long)cx << 32) | (uint)cz;
    }
}
