using System;
using System.Collections.Generic;
using System.Linq;

namespace ChestNetwork.Telemetry
{
	/// How long something waited between the first time it was blocked and the time it went through.
	/// Keys are compared as the caller's objects compare, so an array is one key by reference. Times
	/// are seconds on the `Stopwatch` clock.
	public sealed class PendingWait
	{
		readonly double _window;
		readonly Dictionary<object, double> _blockedAt = new Dictionary<object, double>();

		/// A block older than the window no longer describes the wait of a commit.
		public PendingWait(TimeSpan window) => _window = window.TotalSeconds;

		/// A key blocked again keeps the time it was first blocked.
		public void Blocked(object key, double now)
		{
			lock (_blockedAt)
			{
				// Stale blocks go here, so keys that never commit do not pile up.
				foreach (var stale in _blockedAt.Where(e => now - e.Value > _window).Select(e => e.Key).ToList())
					_blockedAt.Remove(stale);
				if (!_blockedAt.ContainsKey(key)) _blockedAt.Add(key, now);
			}
		}

		/// The wait in whole milliseconds, once: null when the key was not blocked within the window.
		public long? Committed(object key, double now)
		{
			lock (_blockedAt)
			{
				if (!_blockedAt.TryGetValue(key, out var since)) return null;
				_blockedAt.Remove(key);
				var waited = now - since;
				return waited > _window ? (long?)null : (long)Math.Round(Math.Max(0, waited) * 1000);
			}
		}
	}
}
