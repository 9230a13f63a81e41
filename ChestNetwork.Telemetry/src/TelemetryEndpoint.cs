using System;
using System.Globalization;

namespace ChestNetwork.Telemetry
{
	/// Where and how often the exporter posts. The caller reads CHESTNETWORK_TELEMETRY_ENDPOINT and
	/// CHESTNETWORK_TELEMETRY_INTERVAL and passes what it found; unset or unusable means the default.
	public static class TelemetryEndpoint
	{
		/// A collector on this machine: without an override, nothing leaves it.
		public static readonly Uri Default = new Uri("http://127.0.0.1:4318/v1/metrics");

		public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(60);

		/// An absolute http or https URL.
		public static Uri Resolve(string? configured)
			=> Uri.TryCreate(configured?.Trim(), UriKind.Absolute, out var uri)
				&& (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) ? uri : Default;

		/// Seconds, a dot for decimals: above zero and at most a day.
		public static TimeSpan Interval(string? configured)
			=> double.TryParse(configured?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
				&& seconds > 0 && seconds <= 86400 ? TimeSpan.FromSeconds(seconds) : DefaultInterval;
	}
}
