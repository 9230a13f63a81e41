using System;
using System.Diagnostics;

namespace ChestNetwork.Telemetry
{
	/// Two clocks and when to use each. `UnixNanos` is what an export is labelled with and what a
	/// batch spans. Durations of one interval — how long a collection or a transport post took —
	/// use `Stopwatch`, whose epoch is arbitrary but which does not jump with the wall clock.
	public static class Clock
	{
		public static long UnixNanos()
		{
			// A DateTime tick is 100 ns, so multiplying by 100 gives nanoseconds since 1970 in
			// UTC.
			return (DateTime.UtcNow.Ticks - DateTime.UnixEpoch.Ticks) * 100;
		}

		public static long Timestamp()
		{
			return Stopwatch.GetTimestamp();
		}

		/// Seconds on the `Stopwatch` clock.
		public static double Seconds()
		{
			return Seconds(Stopwatch.GetTimestamp(), Stopwatch.Frequency);
		}

		public static long MicrosecondsSince(long timestamp)
		{
			return Microseconds(Stopwatch.GetTimestamp() - timestamp, Stopwatch.Frequency);
		}

		internal static long Microseconds(long ticks, long frequency)
		{
			// Scaling by a per-tick factor keeps the multiply from overflowing on long spans. For
			// example, at a frequency of 10,000,000, 15,000 ticks are 1,500 µs.
			return (long)(ticks * (1_000_000d / frequency));
		}

		internal static double Seconds(long ticks, long frequency)
		{
			return (double)ticks / frequency;
		}
	}
}
