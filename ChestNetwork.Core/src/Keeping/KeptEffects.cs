using System;
using System.Collections.Generic;
using System.Linq;

namespace ChestNetwork.Core.Keeping;

/// <summary>
/// Deadlines for effect instances raised by kept chests, bounded by time. An id
/// leaves the set once its deadline passes or it no longer exists.
/// </summary>
public sealed class KeptEffects
{
	/// <summary>Added to an effect's own timeout.</summary>
	public const double Grace = 1.0;
	/// <summary>Lifetime used when the effect carries no usable timeout of its own.</summary>
	public const double DefaultLifetime = 5;
	/// <summary>Upper bound on a lifetime derived from an effect's own timeout.</summary>
	public const double MaxLifetime = 30;

	/// <summary>
	/// Pending deadlines. Sorted, so every alive-set query answers in id order with
	/// no sort of its own.
	/// </summary>
	private readonly SortedDictionary<ObjectId, double> _deadlines = [];

	public int Count => _deadlines.Count;

	public static bool ShouldKeep(
		bool keptChest, bool network, bool persistent, bool serverOwns) =>
		keptChest && network && !persistent && serverOwns;

	/// <summary>
	/// The lifetime for an effect from its own timeout: that timeout plus the grace,
	/// capped at <see cref="MaxLifetime"/>, or <see cref="DefaultLifetime"/> when there
	/// is no timeout or it is not finite or negative.
	/// </summary>
	public static double LifetimeOf(double? ownTimeout) =>
		ownTimeout is { } seconds && !double.IsNaN(seconds) && !double.IsInfinity(seconds) &&
			seconds >= 0
			? Math.Min(seconds + Grace, MaxLifetime)
			: DefaultLifetime;

	/// <summary>
	/// No-op for a lifetime that is not positive; re-registering an id keeps its
	/// earlier deadline.
	/// </summary>
	public bool Keep(ObjectId id, double now, double lifetime)
	{
		// !(lifetime > 0) also rejects NaN. An existing deadline is kept, so repeated calls cannot
		// extend it.
		if (!(lifetime > 0) || _deadlines.ContainsKey(id))
			return false;
		_deadlines[id] = now + lifetime;
		return true;
	}

	/// <summary>
	/// Id-ordered ids still before their deadline and still existing; all others
	/// leave the set.
	/// </summary>
	public List<ObjectId> Alive(double now, Func<ObjectId, bool> exists)
	{
		List<ObjectId> alive = [];
		// The copy lets ids be removed while iterating; a SortedDictionary throws if it is changed
		// during enumeration.
		foreach (var (id, deadline) in _deadlines.ToList())
		{
			// The deadline is exclusive. exists is called only for ids still before their
			// deadline.
			if (now < deadline && exists(id))
				alive.Add(id);
			else
				_deadlines.Remove(id);
		}
		return alive;
	}

	public void Clear() => _deadlines.Clear();
}
