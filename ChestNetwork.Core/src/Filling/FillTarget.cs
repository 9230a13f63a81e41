using System.Numerics;

namespace ChestNetwork.Core.Filling;

/// <summary>
/// A machine fuel slot that wants refilling. Each target keeps its own identity, slot, position and
/// remaining capacity.
/// </summary>
public sealed record FillTarget
{
	private readonly IReadOnlyList<string> _acceptedItems = [];

	/// <param name="machineId">The fuelled machine's network identity.</param>
	/// <param name="slot">The fuel slot index within that machine.</param>
	/// <param name="position">World position, for the proximity filter.</param>
	/// <param name="remainingCapacity">Fuel units the slot can still accept.</param>
	/// <param name="acceptedItems">Item ids this slot accepts. An empty or null set accepts nothing.</param>
	public FillTarget(string machineId, int slot, Vector3 position, double remainingCapacity, IEnumerable<string> acceptedItems)
	{
		MachineId = machineId;
		Slot = slot;
		Position = position;
		RemainingCapacity = remainingCapacity;
		// The accepted list is copied so later changes by the caller cannot alter equality or the
		// hash.
		AcceptedItems = acceptedItems?.ToArray() ?? [];
	}

	public string MachineId { get; init; } = null!;

	public int Slot { get; init; }

	public Vector3 Position { get; init; } = new(x: 0, y: 0, z: 0);

	public double RemainingCapacity { get; init; }

	/// <summary>
	/// Equality compares accepted ids in order, so the same ids in a different order are unequal.
	/// The hash uses only their count, which equal lists always share.
	/// </summary>
	public IReadOnlyList<string> AcceptedItems
	{
		get => _acceptedItems;
		// Init copies too, including on with-expressions, and null becomes an empty list that
		// accepts nothing.
		init => _acceptedItems = value?.ToArray() ?? [];
	}

	/// <summary>Value equality covering the accepted item list.</summary>
	public bool Equals(FillTarget? other) =>
		other is not null
		&& string.Equals(MachineId, other.MachineId, StringComparison.Ordinal)
		&& Slot == other.Slot
		&& Position.Equals(other.Position)
		&& RemainingCapacity.Equals(other.RemainingCapacity)
		&& _acceptedItems.SequenceEqual(other._acceptedItems, StringComparer.Ordinal);

	/// <summary>Hashes the same members the value equality covers, so host caches keyed by target agree with it.</summary>
	public override int GetHashCode() => HashCode.Combine(MachineId, Slot, Position, RemainingCapacity, _acceptedItems.Count);
}
