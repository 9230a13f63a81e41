namespace ChestNetwork.Core.Filling;

/// <summary>
/// Fuel accounting kept as a pure function: a unit counts as consumed when the fuel level's
/// ceiling drops.
/// </summary>
public static class FuelConsumption
{
	/// <summary>
	/// True when <paramref name="after"/> has crossed a whole unit boundary below
	/// <paramref name="before"/>. Non-finite values never count as a burned unit.
	/// </summary>
	public static bool UnitBurned(double before, double after) =>
		IsFinite(before)
		&& IsFinite(after)
		&& Math.Ceiling(after) < Math.Ceiling(before);

	/// <summary>
	/// Example for UnitBurned: 3.2 to 2.9 drops the ceiling from 4 to 3 and counts as burned, but
	/// 3.6 to 3.1 does not.
	/// </summary>
	private static bool IsFinite(double value) =>
		!double.IsNaN(value) && !double.IsInfinity(value);
}
