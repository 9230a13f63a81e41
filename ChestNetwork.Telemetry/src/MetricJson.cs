/*
 * Turns one collected MetricBatch into the UTF-8 body of an OTLP/JSON metrics export by appending
 * to a single StringBuilder in document order. Write opens the fixed resource and scope wrapper,
 * Metric writes each instrument with its points, and Attributes, Integer and Text write the leaf
 * values. Each helper only appends its own element, so the caller writes the commas between
 * siblings. All points share the batch's start and end times.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ChestNetwork.Telemetry
{
	/// A batch in OTLP's JSON form of an export request: one resource, one scope, a metric per
	/// instrument. Counters are monotonic sums and histograms carry explicit bounds, both with delta
	/// temporality (1), since every collection drains what it reports. 64-bit integers are written
	/// as strings, as OTLP's JSON mapping has them.
	internal static class MetricJson
	{
		/// <summary>
		/// Everything opened here is closed in one step at the end, so each append in between must
		/// leave its own brackets balanced. A batch with no metrics still gives a valid body with
		/// an empty metrics array.
		/// </summary>
		public static byte[] Write(MetricBatch batch, IReadOnlyList<KeyValuePair<string, string>> resource, string scope, string scopeVersion)
		{
			var json = new StringBuilder(1024);
			json.Append("{\"resourceMetrics\":[{\"resource\":{\"attributes\":");
			Attributes(json, resource);
			json.Append("},\"scopeMetrics\":[{\"scope\":{\"name\":");
			Text(json, scope);
			json.Append(",\"version\":");
			Text(json, scopeVersion);
			json.Append("},\"metrics\":[");
			for (var i = 0; i < batch.Metrics.Count; i++)
			{
				if (i > 0) json.Append(',');
				Metric(json, batch.Metrics[i], batch.StartUnixNanos, batch.EndUnixNanos);
			}
			// Closes the metrics array, the scope entry, scopeMetrics, the resource entry,
			// resourceMetrics and the root object, in that order.
			json.Append("]}]}]}");
			return Encoding.UTF8.GetBytes(json.ToString());
		}

		static void Metric(StringBuilder json, MetricData data, long start, long end)
		{
			var instrument = data.Instrument;
			json.Append("{\"name\":");
			Text(json, instrument.Name);
			json.Append(",\"unit\":");
			Text(json, instrument.Unit);
			json.Append(",\"description\":");
			Text(json, instrument.Description);
			// Any kind other than Counter or Gauge is written as a histogram. A gauge carries no
			// temporality field.
			switch (instrument.Kind)
			{
				case MetricKind.Counter: json.Append(",\"sum\":{\"aggregationTemporality\":1,\"isMonotonic\":true,"); break;
				case MetricKind.Gauge: json.Append(",\"gauge\":{"); break;
				default: json.Append(",\"histogram\":{\"aggregationTemporality\":1,"); break;
			}
			json.Append("\"dataPoints\":[");
			for (var i = 0; i < data.Points.Count; i++)
			{
				var point = data.Points[i];
				json.Append(i > 0 ? ",{\"attributes\":" : "{\"attributes\":");
				Attributes(json, point.Attributes);
				json.Append(",\"startTimeUnixNano\":");
				Integer(json, start);
				json.Append(",\"timeUnixNano\":");
				Integer(json, end);
				// Only histograms carry count, sum and buckets. Counters and gauges write their
				// single Value through Integer as a quoted asInt.
				if (instrument.Kind == MetricKind.Histogram)
				{
					json.Append(",\"count\":");
					Integer(json, point.Count);
					// Invariant culture keeps a decimal point, so 2.5 never becomes 2,5 under a
					// comma locale.
					json.Append(",\"sum\":").Append(point.Sum.ToString(CultureInfo.InvariantCulture));
					json.Append(",\"bucketCounts\":[");
					// Bucket counts come from the point but bounds come from the instrument, so
					// all points of one instrument share one set of bounds.
					for (var b = 0; b < point.BucketCounts.Count; b++)
					{
						if (b > 0) json.Append(',');
						Integer(json, point.BucketCounts[b]);
					}
					json.Append("],\"explicitBounds\":[");
					for (var b = 0; b < instrument.Bounds.Count; b++)
						json.Append(b > 0 ? "," : "").Append(instrument.Bounds[b].ToString(CultureInfo.InvariantCulture));
					json.Append(']');
				}
				else
				{
					json.Append(",\"asInt\":");
					Integer(json, point.Value);
				}
				json.Append('}');
			}
			json.Append("]}}");
		}

		static void Attributes(StringBuilder json, IReadOnlyList<KeyValuePair<string, string>> attributes)
		{
			json.Append('[');
			// A null list is written as an empty array, the same as an empty list.
			for (var i = 0; i < (attributes?.Count ?? 0); i++)
			{
				json.Append(i > 0 ? ",{\"key\":" : "{\"key\":");
				Text(json, attributes[i].Key);
				json.Append(",\"value\":{\"stringValue\":");
				Text(json, attributes[i].Value);
				json.Append("}}");
			}
			json.Append(']');
		}

		/// <summary>
		/// For example, 1500000000 is appended as the JSON string "1500000000", with its sign kept
		/// when it is negative.
		/// </summary>
		static void Integer(StringBuilder json, long value)
			=> json.Append('"').Append(value.ToString(CultureInfo.InvariantCulture)).Append('"');

		static void Text(StringBuilder json, string value)
		{
			json.Append('"');
			// A null string is written as an empty JSON string, not as null.
			foreach (var c in value ?? string.Empty)
			{
				if (c == '"' || c == '\\') json.Append('\\').Append(c);
				// Control characters, a newline among them, are the rest of what JSON refuses raw.
				else if (c < ' ') json.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
				else json.Append(c);
			}
			json.Append('"');
		}
	}
}
