using System.Numerics;

namespace ChestNetwork.Core.Internal;

internal static class Geometry
{
    /// <summary>
    /// Squared three-dimensional distance. Squared so callers compare against a
    /// squared radius and skip the square root the hot path never needs.
    /// </summary>
    public static double DistanceSquared(Vector3 a, Vector3 b)
    {
        return DistanceSquared(a.X, a.Y, a.Z, b.X, b.Y, b.Z);
    }

    public static double DistanceSquared(double ax, double ay, double az, double bx, double by, double bz)
    {
        double dx = ax - bx;
        double dy = ay - by;
        double dz = az - bz;
        return (dx * dx) + (dy * dy) + (dz * dz);
    }

    /// <summary>Whether an already-squared distance falls inside a radius.</summary>
    public static bool IsWithin(double distanceSquared, double radius, bool inclusive)
    {
        // The radius is squared here, so a negative radius acts like its absolute value.
        double limit = radius * radius;
        // Example: radius 2 gives a limit of 4, so a squared distance of exactly 4 counts only
        // when inclusive.
        return inclusive ? distanceSquared <= limit : distanceSquared < limit;
    }
}
