/*
 * Copies each station's position and range into parallel arrays that share one index, so distance
 * loops can read plain doubles. It also records the largest range seen.
 */
namespace ChestNetwork.Core.Internal;

/// <summary>
/// Structure-of-arrays view of station geometry for tight, cache-friendly distance loops.
/// </summary>
internal sealed class StationArrays
{
    public StationArrays(IReadOnlyList<StationSnapshot> stations)
    {
        int count = stations.Count;
        X = new double[count];
        Y = new double[count];
        Z = new double[count];
        Ranges = new double[count];
        for (int i = 0; i < count; i++)
        {
            StationSnapshot s = stations[i];
            X[i] = s.Position.X;
            Y[i] = s.Position.Y;
            Z[i] = s.Position.Z;
            Ranges[i] = s.Range;
            // MaxRange starts at zero, so it stays zero when there are no stations or every range
            // is zero or negative.
            MaxRange = Math.Max(MaxRange, Ranges[i]);
        }
    }

    public double[] X { get; }
    public double[] Y { get; }
    public double[] Z { get; }
    public double[] Ranges { get; }
    public double MaxRange { get; }
}
