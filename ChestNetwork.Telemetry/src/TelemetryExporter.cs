using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace ChestNetwork.Telemetry
{
	/// What one export came to, as `AfterExport` hears it.
	public enum ExportResult
	{
		/// The collector took the batch.
		Sent,
		/// The transport did not get it through. The batch is tried again at the next export until
		/// it has used its attempts.
		Failed,
		/// Stop's wait ran out before the batch could go; it is dropped.
		TimedOut
	}

	/// Collects the set on its own thread once per interval and posts each batch as JSON through the
	/// transport, so the game's thread never waits on the network. A batch the transport refuses
	/// stays queued, oldest first, until it has been tried `attempts` times. Nothing here throws into
	/// its caller: a fault ends the exports instead.
	public sealed class TelemetryExporter
	{
		readonly MetricSet _set;
		readonly Func<IReadOnlyList<KeyValuePair<string, string>>> _resource;
		readonly string _scope;
		readonly string _scopeVersion;
		readonly ITransport _transport;
		readonly Func<long> _unixNanos;
		readonly TimeSpan _interval;
		readonly int _attempts;

		readonly object _gate = new object();
		readonly List<Pending> _queue = new List<Pending>();
		readonly Stopwatch _clock = Stopwatch.StartNew();
		Thread _thread;
		bool _woken;
		bool _stopping;
		volatile bool _abandoned;
		TimeSpan _deadline;

		public TelemetryExporter(MetricSet set, Func<IReadOnlyList<KeyValuePair<string, string>>> resource, string scope,
			string scopeVersion, ITransport transport, Func<long> unixNanos, TimeSpan interval, int attempts)
		{
			_set = set ?? throw new ArgumentNullException(nameof(set));
			_resource = resource ?? throw new ArgumentNullException(nameof(resource));
			_scope = scope ?? string.Empty;
			_scopeVersion = scopeVersion ?? string.Empty;
			_transport = transport ?? throw new ArgumentNullException(nameof(transport));
			_unixNanos = unixNanos ?? throw new ArgumentNullException(nameof(unixNanos));
			if (interval <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(interval));
			if (attempts < 1) throw new ArgumentOutOfRangeException(nameof(attempts));
			_interval = interval;
			_attempts = attempts;
		}

		/// Runs before each collection, on the thread that collects.
		public Action BeforeCollect { get; set; }

		/// Runs after each post, on the exporter's thread, and for each batch Stop's wait left behind.
		public Action<ExportResult> AfterExport { get; set; }

		public void Start()
		{
			try
			{
				lock (_gate) if (_thread == null && !_stopping) StartThread();
			}
			catch (Exception) { }
		}

		/// Closes the interval now, with the resource as it stands, and has it sent at once: what was
		/// recorded until here is never reported under a resource set after it.
		public void Cut()
		{
			try
			{
				lock (_gate)
				{
					if (_stopping) return;
					Enqueue();
					_woken = true;
					Monitor.PulseAll(_gate);
				}
			}
			catch (Exception) { }
		}

		/// Collects what is left and waits at most `wait` while the queue is sent. Whatever is still
		/// queued when the wait runs out is dropped, and nothing is collected after.
		public void Stop(TimeSpan wait)
		{
			try
			{
				Thread thread;
				lock (_gate)
				{
					if (_stopping) return;
					_stopping = true;
					_deadline = _clock.Elapsed + wait;
					Enqueue();
					if (_thread == null) StartThread();
					thread = _thread;
					Monitor.PulseAll(_gate);
				}
				thread.Join(wait);
			}
			catch (Exception) { }
		}

		/// Stops without sending: what is queued or recorded since the last export is dropped.
		public void Abandon()
		{
			try
			{
				lock (_gate)
				{
					_abandoned = true;
					_stopping = true;
					_queue.Clear();
					Monitor.PulseAll(_gate);
				}
			}
			catch (Exception) { }
		}

		void StartThread()
		{
			// A background thread, so a post still hanging after Stop's wait never holds the game's exit.
			_thread = new Thread(Run) { IsBackground = true, Name = "ChestNetwork telemetry" };
			_thread.Start();
		}

		void Run()
		{
			try
			{
				var due = _clock.Elapsed + _interval;
				while (!_abandoned)
				{
					bool stopping;
					lock (_gate)
					{
						while (!_stopping && !_woken && _clock.Elapsed < due) Monitor.Wait(_gate, due - _clock.Elapsed);
						_woken = false;
						stopping = _stopping;
						if (!stopping && _clock.Elapsed >= due)
						{
							Enqueue();
							due = _clock.Elapsed + _interval;
						}
					}
					if (stopping) break;
					SendQueued();
				}
				// Each pass costs every batch an attempt, so this ends once the attempts are spent.
				while (!_abandoned && Queued > 0 && _clock.Elapsed < Deadline) SendQueued();
				int left;
				lock (_gate)
				{
					left = _queue.Count;
					_queue.Clear();
				}
				for (var i = 0; i < left && !_abandoned; i++) AfterExport?.Invoke(ExportResult.TimedOut);
			}
			catch (Exception) { }
		}

		int Queued
		{
			get { lock (_gate) return _queue.Count; }
		}

		/// Until Stop, none.
		TimeSpan Deadline
		{
			get { lock (_gate) return _stopping ? _deadline : TimeSpan.MaxValue; }
		}

		/// One attempt for each queued batch, oldest first, none begun past Stop's deadline.
		void SendQueued()
		{
			Pending[] pending;
			lock (_gate) pending = _queue.ToArray();
			foreach (var batch in pending)
			{
				if (_abandoned || _clock.Elapsed >= Deadline) return;
				var sent = _transport.Send(batch.Body);
				if (_abandoned) return;
				if (sent || ++batch.Attempts >= _attempts)
					lock (_gate) _queue.Remove(batch);
				AfterExport?.Invoke(sent ? ExportResult.Sent : ExportResult.Failed);
			}
		}

		/// Called under the gate. The body is written now, so it carries the resource of its interval.
		void Enqueue()
		{
			BeforeCollect?.Invoke();
			var batch = _set.Collect(_unixNanos());
			if (!batch.IsEmpty) _queue.Add(new Pending(MetricJson.Write(batch, _resource(), _scope, _scopeVersion)));
		}

		sealed class Pending
		{
			internal Pending(byte[] body) => Body = body;

			internal byte[] Body { get; }
			internal int Attempts;
		}
	}
}
