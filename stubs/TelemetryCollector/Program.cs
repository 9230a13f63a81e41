// Stands in for the telemetry collector the mod posts to, which can't be had here: an HTTP
// listener on loopback that answers 204 to each POST of an OTLP JSON metrics batch and prints
// it, a line per series. Start: dotnet run --project stubs/TelemetryCollector [-- PORT | PREFIX]
// (default http://127.0.0.1:4318/, the address the mod posts to when nothing overrides it).
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

var prefix = args.Length == 0 ? "http://127.0.0.1:4318/"
	: int.TryParse(args[0], out var port) ? $"http://127.0.0.1:{port}/"
	: args[0].EndsWith('/') ? args[0] : args[0] + "/";

using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; listener.Stop(); };
Console.WriteLine($"Collector listening on {prefix} (Ctrl+C to stop).");

while (listener.IsListening)
{
	HttpListenerContext context;
	try { context = listener.GetContext(); }
	catch (Exception) when (!listener.IsListening) { break; }

	using var response = context.Response;
	if (context.Request.HttpMethod != "POST")
	{
		response.StatusCode = 405;
		continue;
	}
	// Only JSON bodies are read, at any path; an OTLP collector also takes protobuf and takes
	// metrics at /v1/metrics, while here a protobuf body fails to parse and gets 400.
	using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
	var body = reader.ReadToEnd();
	try
	{
		Print(context.Request, JsonDocument.Parse(body).RootElement);
		// An OTLP/HTTP receiver answers success with 200 and a response body; this stub sends 204
		// and no body.
		response.StatusCode = 204;
	}
	catch (Exception e) when (e is JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
	{
		Console.WriteLine($"Refused a body of {body.Length} chars from {context.Request.UserAgent}: {e.Message}");
		response.StatusCode = 400;
	}
}

static void Print(HttpListenerRequest request, JsonElement root)
{
	foreach (var resourceMetrics in root.GetProperty("resourceMetrics").EnumerateArray())
	{
		var resource = Attributes(resourceMetrics.GetProperty("resource").GetProperty("attributes"));
		foreach (var scopeMetrics in resourceMetrics.GetProperty("scopeMetrics").EnumerateArray())
		{
			var scope = scopeMetrics.GetProperty("scope");
			var metrics = scopeMetrics.GetProperty("metrics");
			var first = metrics.GetArrayLength() > 0 ? metrics[0] : default;
			var span = first.ValueKind == JsonValueKind.Object ? Span(Points(first).FirstOrDefault()) : "empty";
			Console.WriteLine($"--- batch from {request.UserAgent} at {request.Url?.AbsolutePath}: scope {scope.GetProperty("name")} {scope.GetProperty("version")}, {span}");
			Console.WriteLine($"    resource {resource}");
			foreach (var metric in metrics.EnumerateArray())
				foreach (var point in Points(metric))
					Console.WriteLine($"    {metric.GetProperty("name")}{{{Attributes(point.GetProperty("attributes"))}}} {Value(metric, point)} {metric.GetProperty("unit")}");
		}
	}
}

static IEnumerable<JsonElement> Points(JsonElement metric)
{
	foreach (var kind in new[] { "sum", "gauge", "histogram" })
		if (metric.TryGetProperty(kind, out var data))
			return data.GetProperty("dataPoints").EnumerateArray().ToList();
	return [];
}

static string Value(JsonElement metric, JsonElement point)
{
	if (metric.TryGetProperty("sum", out _)) return "sum " + point.GetProperty("asInt").GetString();
	if (metric.TryGetProperty("gauge", out _)) return "gauge " + point.GetProperty("asInt").GetString();
	var bounds = point.GetProperty("explicitBounds").EnumerateArray().Select(b => "<=" + b.GetRawText()).Append("+inf").ToList();
	var counts = point.GetProperty("bucketCounts").EnumerateArray().Select(c => c.GetString()).ToList();
	var buckets = string.Join(" ", counts.Select((c, i) => (c, i)).Where(b => b.c != "0").Select(b => bounds[b.i] + ":" + b.c));
	return $"histogram count={point.GetProperty("count").GetString()} sum={point.GetProperty("sum").GetRawText()} [{buckets}]";
}

// Only string attribute values are read; any other kind throws KeyNotFoundException, so the whole
// batch is refused with 400.
static string Attributes(JsonElement attributes)
	=> string.Join(",", attributes.EnumerateArray().Select(a => a.GetProperty("key").GetString() + "=" + a.GetProperty("value").GetProperty("stringValue").GetString()));

static string Span(JsonElement point)
	=> point.ValueKind != JsonValueKind.Object ? "no points"
		: Time(point.GetProperty("startTimeUnixNano")) + " .. " + Time(point.GetProperty("timeUnixNano"));

static string Time(JsonElement nanos)
	=> DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(nanos.GetString()!, CultureInfo.InvariantCulture) / 1_000_000).ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
