using System.Numerics;

namespace ChestNetwork.Core.Internal;

/// <summary>
/// Distance comparisons. Ranges are compared in squared form to avoid a square root per
/// container.
/// </summary>
internal static class Geometry
{
	/// <summary>
	/// Both points are widened to double before subtracting, so this overload matches the double
	/// one for the same coordinates.
	/// </summary>
	public static double DistanceSquared(Vector3 a, Vector3 b) => DistanceSquared(
	          a.X, a.Y, a.Z, (double)b.X, (double)b.Y, (double)b.Z);

	public static double DistanceSquared(
	          double ax, double ay, double az,
	          double bx, double by, double bz)
	{
		double dx = ax - bx, dy = ay - by, dz = az - bz;
		return dx * dx + dy * dy + dz * dz;
	}

	/// <summary>
	/// Decides whether a container lies within <paramref name="radius"/> of a work station.
	/// <paramref name="distanceSquared"/> is compared against the squared range using the
	/// inclusive or exclusive containment rule.
	/// </summary>
	public static bool IsWithin(double distanceSquared, double radius, bool inclusive)
	{
		// Example: radius 5 gives a limit of 25. A squared distance of exactly 25 counts as within
		// only when inclusive.
		double limit = radius * radius;
		return inclusive ? distanceSquared <= limit : distanceSquared < limit;
	}
}
