using System;
using System.Collections.Generic;

namespace ChestNetwork.Core.Keeping;

public enum WearVerdict
{
	Apply,
	NotNear,
	NotReporter,
	TooSoon,
	Owned,
}

/// <summary>
/// Who reports each kept chest's wear, per server: the first sender keeps the
/// seat while it is near the chest, and another near sender takes over once it
/// is not.
/// </summary>
public sealed class WearReporters
{
	/// <summary>At most two accepted reports a second per chest.</summary>
	public const double MinInterval = 0.5;

	private readonly Dictionary<ObjectId, (long Sender, double At)> _chests = new();

	public int Count => _chests.Count;

	/// <summary>Zero when the chest has no reporter.</summary>
	public long ReporterOf(ObjectId chest) =>
		_chests.TryGetValue(chest, out var entry) ? entry.Sender : 0;

	public WearVerdict Accept(ObjectId chest, long sender, double now, Func<long, bool> near)
	{
		if (near == null)
			throw new ArgumentNullException(nameof(near));
		// The sender must be near before it can hold or take the seat.
		if (!near(sender))
			return WearVerdict.NotNear;
		var known = _chests.TryGetValue(chest, out var entry);
		// Another sender takes over only once the current reporter is not near.
		if (known && entry.Sender != sender && near(entry.Sender))
			return WearVerdict.NotReporter;
		if (known && now - entry.At < MinInterval)
		{
			// A report that comes too soon still takes the seat but keeps the old time. Example:
			// accepted at 10.0, a report at 10.3 is too soon, and one at 10.5 is accepted.
			_chests[chest] = (sender, entry.At);
			return WearVerdict.TooSoon;
		}
		_chests[chest] = (sender, now);
		return WearVerdict.Apply;
	}

	public void Forget(ObjectId chest) => _chests.Remove(chest);

	public void Clear() => _chests.Clear();
}
