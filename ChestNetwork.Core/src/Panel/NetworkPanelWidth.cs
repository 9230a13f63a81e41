using System;

namespace ChestNetwork.Core.Panel;

public static class NetworkPanelWidth
{
    // The normal columns plus as many whole cells as the spare space holds; a cell's space includes its
    // slot spacing.
    public static int Columns(int normalColumns, double spareSpace, double cellSpace)
    {
        var normal = Math.Max(1, normalColumns);
        var extra = Math.Floor(spareSpace / cellSpace);
        // !(extra >= 1) also rejects NaN. With normal 8, spare 130 and cell 60, the result is 10.
        return cellSpace <= 0 || !(extra >= 1) ? normal : (int)Math.Min(normal + extra, int.MaxValue);
    }
}
