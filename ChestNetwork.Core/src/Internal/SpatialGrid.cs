namespace ChestNetwork.Core.Internal;

/// <summary>
/// Uniform grid over container positions (X, Z plane), so a range query only looks at nearby
/// cells instead of checking every container.
/// </summary>
internal sealed class SpatialGrid
{
    /// <summary>Headroom below both <see cref="int.MinValue"/> and <see cref="int.MaxValue"/>.</summary>
    private const double MaxCellIndex = 1_000_000_000;

    private readonly double _cellSize;
    private readonly Dictionary<long, List<int>> _cells = [];

    public SpatialGrid(double[] x, double[] z, double cellSize)
    {
        _cellSize = cellSize;
        for (int i = 0; i < x.Length; i++)
        {
            // Buckets hold indices into the x and z arrays.
            long key = Key(CellOf(x[i]), CellOf(z[i]));
            if (!_cells.TryGetValue(key, out List<int>? bucket))
            {
                bucket = [];
                _cells.Add(key, bucket);
            }
            bucket.Add(i);
        }
    }

    /// <summary>
    /// Collects into <paramref name="candidates"/> every index that may lie within
    /// <paramref name="radius"/> of the point. Callers must still check exact distance: the
    /// grid is a coarse superset, not an answer.
    /// </summary>
    public void Query(double x, double z, double radius, List<int> candidates)
    {
        // Cleared first so a reused list carries nothing over from an earlier query.
        candidates.Clear();
        // Only X and Z are bucketed and height is ignored, hence the exact check. Example: cell
        // size 10, x 25, radius 8 scans cells 1 to 3.
        int minX = CellOf(x - radius), maxX = CellOf(x + radius);
        int minZ = CellOf(z - radius), maxZ = CellOf(z + radius);
        for (int cx = minX; cx <= maxX; cx++)
        for (int cz = minZ; cz <= maxZ; cz++)
        {
            if (_cells.TryGetValue(Key(cx, cz), out List<int>? bucket))
                candidates.AddRange(bucket);
        }
    }

    private int CellOf(double coordinate)
    {
        double cell = Math.Floor(coordinate / _cellSize);
        // Clamping to ±1e9 keeps the int cast from overflowing on far or infinite coordinates.
        return (int)Math.Max(-MaxCellIndex, Math.Min(MaxCellIndex, cell));
    }

    /// <summary>
    /// cz goes through uint so a negative value can't sign-extend over cx in the high half.
    /// Example: cx 1, cz -1 gives 0x00000001FFFFFFFF.
    /// </summary>
    private static long Key(int cx, int cz) => ((long)cx << 32) | (uint)cz;
}
