/*
 * Checks the telemetry path from recording to delivery: ChestNetworkMetrics records into a
 * MetricSet, a TelemetryExporter collects batches on its interval or on Cut and Stop, and an
 * ITransport posts the JSON. Listener runs a real HttpListener on loopback for HttpTransport,
 * while Scripted answers from a function the test gives and counts its calls so retries and slow
 * posts can be checked. Series flattens a batch's data points into one-line strings to keep
 * expectations short. Endpoint, interval and PendingWait rules are covered by small direct tests
 * at the end.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ChestNetwork.Telemetry;

namespace ChestNetwork.Telemetry.Tests;

public sealed class TelemetryTests
{
	/// <summary>
	/// Upper bound on every wait for a batch, so a broken exporter fails a test instead of hanging
	/// it.
	/// </summary>
	static readonly TimeSpan Bounded = TimeSpan.FromSeconds(10);

	/// A collector on a free loopback port that answers `status` and keeps each body.
	sealed class Listener : IDisposable
	{
		readonly HttpListener _listener = new();
		public readonly BlockingCollection<byte[]> Bodies = new();
		public Uri Url { get; }

		/// <summary>
		/// The listener starts before the constructor returns, so a post sent right after
		/// construction is accepted.
		/// </summary>
		public Listener(int status = 204)
		{
			// Binding port 0 lets the OS pick a free port; the probe is stopped so HttpListener
			// can take that port.
			var port = FreePort();
			_listener.Prefixes.Add($"http://127.0.0.1:{port}/");
			_listener.Start();
			Url = new Uri($"http://127.0.0.1:{port}/v1/metrics");
			// Serves requests on a background task until Dispose closes the listener; the
			// exception GetContext then throws is swallowed and the loop ends because IsListening
			// is false.
			Task.Run(() =>
			{
				while (_listener.IsListening)
				{
					try
					{
						var context = _listener.GetContext();
						using var body = new MemoryStream();
						context.Request.InputStream.CopyTo(body);
						// The body is added before the response is closed, so it is already queued
						// by the time the sender's call returns.
						Bodies.Add(body.ToArray());
						context.Response.StatusCode = status;
						context.Response.Close();
					}
					catch (Exception) { }
				}
			});
		}

		/// <summary>
		/// Takes the next received body in arrival order, failing the test if none arrives within
		/// Bounded.
		/// </summary>
		public JsonElement Next()
		{
			Assert.True(Bodies.TryTake(out var body, Bounded), "No batch reached the listener.");
			return JsonDocument.Parse(body).RootElement;
		}

		public void Dispose() => _listener.Close();
	}

	/// Answers from a script and keeps each body; `delay` stands for a slow collector.
	sealed class Scripted(Func<int, bool> answer, int delay = 0) : ITransport
	{
		public readonly List<byte[]> Bodies = new();
		/// <summary>
		/// Incremented atomically so each Send sees a distinct 1-based call number even when calls
		/// overlap.
		/// </summary>
		public int Calls;

		public bool Send(byte[] body)
		{
			Thread.Sleep(delay);
			var sent = answer(Interlocked.Increment(ref Calls));
			// Only accepted bodies are kept; the lock guards the list against concurrent sends.
			if (sent) lock (Bodies) Bodies.Add(body);
			return sent;
		}
	}

	static int FreePort()
	{
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		var port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		return port;
	}

	/// <summary>
	/// Builds a metric set capped at 64 series, the metrics over it and an exporter with scope
	/// chestnetwork 1.0.2, then attaches the two; attempts defaults to 3 tries per batch.
	/// </summary>
	static (ChestNetworkMetrics Metrics, TelemetryExporter Exporter) Exporter(ITransport transport, TimeSpan interval,
		int attempts = 3, Func<IReadOnlyList<KeyValuePair<string, string>>>? resource = null)
	{
		var set = new MetricSet(Clock.UnixNanos(), 64);
		var metrics = new ChestNetworkMetrics(set);
		var exporter = new TelemetryExporter(set, resource ?? (() => [new("service.name", "chestnetwork")]),
			"chestnetwork", "1.0.2", transport, Clock.UnixNanos, interval, attempts);
		metrics.Attach(exporter);
		return (metrics, exporter);
	}

	static HttpTransport Http(Uri url) => new(url, TimeSpan.FromSeconds(5), "ChestNetwork/test");

	/// Every series of the named metric, as `key=value,...:value`; a histogram's value is its count,
	/// sum and buckets.
	static List<string> Series(JsonElement body, string name)
	{
		var metric = body.GetProperty("resourceMetrics")[0].GetProperty("scopeMetrics")[0].GetProperty("metrics")
			.EnumerateArray().FirstOrDefault(m => m.GetProperty("name").GetString() == name);
		// FirstOrDefault yields a default element of kind Undefined when no metric has that name,
		// which maps to an empty list.
		if (metric.ValueKind != JsonValueKind.Object) return [];
		// A metric carries one of sum, gauge or histogram; GetProperty throws if it has none.
		var data = metric.TryGetProperty("sum", out var sum) ? sum : metric.TryGetProperty("gauge", out var gauge) ? gauge : metric.GetProperty("histogram");
		// Example: a histogram point with attribute flow=craft, count 1, sum 120 and ten buckets
		// becomes flow=craft:1/120/0 0 1 0 0 0 0 0 0 0. Counts and asInt are read as strings, as
		// OTLP JSON encodes 64-bit integers that way.
		return data.GetProperty("dataPoints").EnumerateArray().Select(point =>
			string.Join(",", point.GetProperty("attributes").EnumerateArray().Select(a =>
				a.GetProperty("key").GetString() + "=" + a.GetProperty("value").GetProperty("stringValue").GetString()))
			+ ":" + (point.TryGetProperty("asInt", out var value) ? value.GetString()
				: $"{point.GetProperty("count").GetString()}/{point.GetProperty("sum").GetRawText()}/"
					+ string.Join(" ", point.GetProperty("bucketCounts").EnumerateArray().Select(c => c.GetString())))).ToList();
	}

	static List<string> Series(byte[] body, string name) => Series(JsonDocument.Parse(body).RootElement, name);

	[Fact]
	public void RecordedValuesReachTheCollectorAsJson()
	{
		using var listener = new Listener();
		var (metrics, exporter) = Exporter(Http(listener.Url), TimeSpan.FromMilliseconds(100));
		try
		{
			metrics.Actions.Add(3, "craft", "commit", "ok");
			metrics.ActionWait.Record(120, "craft");
			// The quote, backslash and newline check that attribute values round-trip through the
			// JSON escaping.
			metrics.Settings.Set(1, "display.format", "say \"{0}\"\\\n");
			metrics.Credits.Add(1, "server", "granted");
			exporter.Start();

			var body = listener.Next();
			var resourceMetrics = body.GetProperty("resourceMetrics")[0];
			Assert.Equal("chestnetwork", resourceMetrics.GetProperty("resource").GetProperty("attributes")[0].GetProperty("value").GetProperty("stringValue").GetString());
			Assert.Equal("1.0.2", resourceMetrics.GetProperty("scopeMetrics")[0].GetProperty("scope").GetProperty("version").GetString());
			Assert.Equal(["flow=craft,stage=commit,outcome=ok:3"], Series(body, "chestnetwork.action"));
			// 120 lies past the bounds 50 and 100: the third of ten buckets.
			Assert.Equal(["flow=craft:1/120/0 0 1 0 0 0 0 0 0 0"], Series(body, "chestnetwork.action.wait"));
			Assert.Equal(["key=display.format,value=say \"{0}\"\\\n:1"], Series(body, "chestnetwork.config.setting"));
			Assert.Equal(["side=server,result=granted:1"], Series(body, "chestnetwork.credit"));
			// The heartbeat series has no attributes, so only the colon and value remain.
			Assert.Equal([":1"], Series(body, "chestnetwork.session.heartbeat"));

			// The export that carried them is counted in the next batch.
			Assert.Equal(["result=sent:1"], Series(listener.Next(), "chestnetwork.telemetry.export"));
		}
		finally { exporter.Abandon(); }
	}

	[Theory]
	[InlineData(200, true)]
	[InlineData(302, false)]
	public void TransportIsTrueOnlyOn2xx(int status, bool sent)
	{
		using var listener = new Listener(status);
		Assert.Equal(sent, Http(listener.Url).Send(Encoding.UTF8.GetBytes("{}")));
		// One body whatever the status: a 302 is neither followed nor retried by this single Send.
		Assert.Single(listener.Bodies);
	}

	[Fact]
	public void TransportIsFalseWhenNothingListens()
		=> Assert.False(Http(new Uri($"http://127.0.0.1:{FreePort()}/v1/metrics")).Send(Encoding.UTF8.GetBytes("{}")));

	[Fact]
	public void SeriesPastTheCapLandInTheOverflowSeries()
	{
		// A cap of 2 series: smelter and kiln take the slots, forge goes to the overflow series,
		// and the second smelter add joins its existing series, giving smelter 3.
		var set = new MetricSet(0, 2);
		var metrics = new ChestNetworkMetrics(set);
		metrics.Fills.Add(1, "smelter", "ore", "filled");
		metrics.Fills.Add(1, "kiln", "wood", "filled");
		metrics.Fills.Add(5, "forge", "coal", "filled");
		metrics.Fills.Add(2, "smelter", "ore", "filled");

		var points = set.Collect(1).Metrics.Single(m => m.Instrument == metrics.Fills).Points;
		Assert.Equal(["kiln:1", "overflow:5", "smelter:3"],
			points.Select(p => p.Attributes[0].Value + ":" + p.Value).OrderBy(s => s, StringComparer.Ordinal));
		// Every attribute of the overflow point carries MetricSet.Overflow, not just the first.
		Assert.All(points.Single(p => p.Value == 5).Attributes, a => Assert.Equal(MetricSet.Overflow, a.Value));
	}

	[Fact]
	public void StopSendsWhatRemains()
	{
		using var listener = new Listener();
		// The hour-long interval means only Stop can send this batch.
		var (metrics, exporter) = Exporter(Http(listener.Url), TimeSpan.FromHours(1));
		exporter.Start();
		metrics.Actions.Add(7, "fill", "commit", "ok");
		exporter.Stop(Bounded);

		// TimeSpan.Zero requires the body to be there already, so Stop must wait for the send to
		// finish.
		Assert.True(listener.Bodies.TryTake(out var body, TimeSpan.Zero), "Stop returned before the batch was sent.");
		Assert.Equal(["flow=fill,stage=commit,outcome=ok:7"], Series(body!, "chestnetwork.action"));
	}

	[Fact]
	public void AbandonDropsWhatRemains()
	{
		using var listener = new Listener();
		var (metrics, exporter) = Exporter(Http(listener.Url), TimeSpan.FromHours(1));
		exporter.Start();
		metrics.Actions.Add(7, "fill", "commit", "ok");
		exporter.Abandon();
		// Stop after Abandon must still send nothing; the half-second wait gives a stray send time
		// to show up.
		exporter.Stop(TimeSpan.FromSeconds(1));

		Assert.False(listener.Bodies.TryTake(out _, TimeSpan.FromMilliseconds(500)));
	}

	[Fact]
	public void CutSendsWhatWasRecordedWithTheResourceOfItsInterval()
	{
		var role = "solo";
		var transport = new Scripted(_ => true);
		// The resource is a function read per batch, so changing role after Cut relabels only
		// later data.
		var (metrics, exporter) = Exporter(transport, TimeSpan.FromHours(1), resource: () => [new("role", role)]);
		metrics.Actions.Add(1, "craft", "commit", "ok");
		exporter.Cut();
		role = "host";
		metrics.Actions.Add(2, "craft", "commit", "ok");
		exporter.Stop(Bounded);

		// Two bodies in order: Cut sent the first add under solo, Stop sent the second under host.
		Assert.Equal(["solo:flow=craft,stage=commit,outcome=ok:1", "host:flow=craft,stage=commit,outcome=ok:2"],
			transport.Bodies.Select(body => JsonDocument.Parse(body).RootElement.GetProperty("resourceMetrics")[0]
				.GetProperty("resource").GetProperty("attributes")[0].GetProperty("value").GetProperty("stringValue").GetString()
				+ ":" + Series(body, "chestnetwork.action").Single()));
	}

	[Theory]
	[InlineData(2, 3, true)]
	[InlineData(3, 3, false)]
	public void ARefusedBatchIsTriedAsManyTimesAsItsAttempts(int refusals, int attempts, bool delivered)
	{
		// The first refusals calls answer false and later ones true.
		var transport = new Scripted(call => call > refusals);
		var (metrics, exporter) = Exporter(transport, TimeSpan.FromHours(1), attempts);
		var results = new List<ExportResult>();
		exporter.AfterExport = results.Add;
		metrics.Actions.Add(1, "craft", "commit", "ok");
		exporter.Stop(Bounded);

		Assert.Equal(delivered, transport.Bodies.Count == 1);
		// Worked: 2 refusals with 3 attempts give 3 calls and Failed, Failed, Sent; 3 refusals
		// with 3 attempts give 3 calls, three Failed and no delivery.
		Assert.Equal(Math.Min(refusals + 1, attempts), transport.Calls);
		Assert.Equal(Enumerable.Repeat(ExportResult.Failed, Math.Min(refusals, attempts))
			.Concat(delivered ? [ExportResult.Sent] : []), results);
	}

	[Fact]
	public void StopGivesUpWhenItsWaitRunsOut()
	{
		// Each post takes a full second and is refused, far longer than Stop's 100 ms wait.
		var transport = new Scripted(_ => false, delay: 1000);
		var (metrics, exporter) = Exporter(transport, TimeSpan.FromHours(1), attempts: 3);
		var results = new BlockingCollection<ExportResult>();
		exporter.AfterExport = results.Add;
		metrics.Actions.Add(1, "craft", "commit", "ok");

		var clock = Stopwatch.StartNew();
		exporter.Stop(TimeSpan.FromMilliseconds(100));
		// The margin allows scheduling slack while staying well under the one-second post.
		Assert.True(clock.Elapsed < TimeSpan.FromMilliseconds(800), "Stop outlived its wait.");

		// The post under way ends; no other begins past the wait, and the batch is dropped.
		Assert.True(results.TryTake(out var first, Bounded));
		Assert.True(results.TryTake(out var last, Bounded));
		Assert.Equal((ExportResult.Failed, ExportResult.TimedOut), (first, last));
		Assert.Equal(1, transport.Calls);
	}

	[Fact]
	public void FaultsNeverReachTheCaller()
	{
		// Both the transport and the collect hook throw; the test passes only if Start, Cut, Stop
		// and Abandon all return normally.
		var transport = new Scripted(_ => throw new InvalidOperationException());
		var (metrics, exporter) = Exporter(transport, TimeSpan.FromMilliseconds(10));
		exporter.BeforeCollect = () => throw new InvalidOperationException();
		metrics.Actions.Add(1, "craft", "commit", "ok");
		exporter.Start();
		exporter.Cut();
		exporter.Stop(TimeSpan.FromMilliseconds(200));
		exporter.Abandon();
	}

	/// <summary>
	/// A null override, a non-HTTP scheme fall back to the loopback default; surrounding whitespace
	/// is trimmed.
	/// </summary>
	[Theory]
	[InlineData(null, "http://127.0.0.1:4318/v1/metrics")]
	[InlineData(" http://localhost:9000/v1/metrics ", "http://localhost:9000/v1/metrics")]
	[InlineData("ftp://localhost/metrics", "http://127.0.0.1:4318/v1/metrics")]
	public void EndpointIsTheOverrideOrTheLoopbackDefault(string? configured, string expected)
		=> Assert.Equal(new Uri(expected), TelemetryEndpoint.Resolve(configured));

	/// <summary>
	/// An unset or zero interval falls back to 60 seconds; otherwise the value is read as seconds.
	/// </summary>
	[Theory]
	[InlineData(null, 60)]
	[InlineData("2.5", 2.5)]
	[InlineData("0", 60)]
	public void IntervalIsTheOverrideInSecondsOrAMinute(string? configured, double seconds)
		=> Assert.Equal(TimeSpan.FromSeconds(seconds), TelemetryEndpoint.Interval(configured));

	[Fact]
	public void PendingWaitMeasuresFromTheFirstBlockWithinItsWindow()
	{
		// Times passed in are seconds and the result is milliseconds; a block older than the
		// 60-second window no longer counts.
		var wait = new PendingWait(TimeSpan.FromSeconds(60));
		object requirements = new object(), other = new object(), stale = new object();
		wait.Blocked(stale, 0);
		wait.Blocked(requirements, 100);
		wait.Blocked(requirements, 101);

		// Measured from the first block at 100, not the repeat at 101: 1.5 seconds is 1500.
		Assert.Equal(1500, wait.Committed(requirements, 101.5));
		// A commit uses up the wait, so a second commit for the same object gets null.
		Assert.Null(wait.Committed(requirements, 102));
		Assert.Null(wait.Committed(other, 102));
		// stale was blocked at 0, 102 seconds before this commit, which lies past the window.
		Assert.Null(wait.Committed(stale, 102));
	}
}
