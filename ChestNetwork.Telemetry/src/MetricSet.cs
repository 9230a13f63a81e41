using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace ChestNetwork.Telemetry
{
	/// The instruments of one game: what can be counted or observed, declared up front so that
	/// every series of every instrument is known before the first point leaves the machine.
	/// Record from any thread; enabled by default, safe to disable once.
	public sealed class MetricSet
	{
		public const string Overflow = "overflow";
		public const string None = "none";

		readonly List<Instrument> _instruments = new List<Instrument>();
		readonly HashSet<string> _names = new HashSet<string>(StringComparer.Ordinal);
		long _lastCollect;
		volatile bool _disabled;

		public MetricSet(long startUnixNanos, int maxSeriesPerInstrument = 64)
		{
			if (maxSeriesPerInstrument < 1) throw new ArgumentOutOfRangeException(nameof(maxSeriesPerInstrument));
			_lastCollect = startUnixNanos;
			MaxSeriesPerInstrument = maxSeriesPerInstrument;
		}

		/// Distinct label combinations an instrument may hold. Past it, a point goes to `overflow`.
		public int MaxSeriesPerInstrument { get; }

		public bool IsEnabled => !_disabled;

		/// Stops recording for good, so a faulting instrument never reaches the game's thread again.
		public void Disable() => _disabled = true;

		public Counter AddCounter(string name, string unit, string description, params string[] keys)
			=> Add(new Counter(this, name, unit, description, keys));

		public Histogram AddHistogram(string name, string unit, string description, long[] bounds, params string[] keys)
			=> Add(new Histogram(this, name, unit, description, bounds, keys));

		public Gauge AddGauge(string name, string unit, string description, params string[] keys)
			=> Add(new Gauge(this, name, unit, description, keys));

		/// The points gathered since the previous collection, stamped as one interval that ends now —
		/// so the caller takes the clock.
		public MetricBatch Collect(long nowUnixNanos)
		{
			var data = new List<MetricData>();
			// A disabled set still returns a batch and still moves the interval start, so the next
			// batch never claims the time it was off.
			if (!_disabled)
			{
				Instrument[] snapshot;
				lock (_instruments) snapshot = _instruments.ToArray();
				foreach (var instrument in snapshot)
				{
					var points = instrument.Drain();
					if (points.Count > 0) data.Add(new MetricData(instrument, points));
				}
			}
			// Exchange hands back the previous end as this start, so consecutive batches share
			// their boundaries without a gap or overlap.
			return new MetricBatch(System.Threading.Interlocked.Exchange(ref _lastCollect, nowUnixNanos), nowUnixNanos, data);
		}

		T Add<T>(T instrument) where T : Instrument
		{
			lock (_instruments)
			{
				// A name may be registered only once per set; a second registration throws, even
				// when the kind differs.
				if (!_names.Add(instrument.Name))
					throw new ArgumentException("Instrument " + instrument.Name + " already exists.", nameof(instrument));
				_instruments.Add(instrument);
			}
			return instrument;
		}
	}

	/// Which combination of labels a point carries; a missing label is `none`.
	internal readonly struct Labels : IEquatable<Labels>
	{
		public Labels(string a, string b, string c)
		{
			A = a ?? "none";
			B = b ?? "none";
			C = c ?? "none";
		}

		public string A { get; }
		public string B { get; }
		public string C { get; }

		public string this[int index] => index == 0 ? A : index == 1 ? B : C;

		public bool Equals(Labels other)
			=> string.Equals(A, other.A, StringComparison.Ordinal)
				&& string.Equals(B, other.B, StringComparison.Ordinal)
				&& string.Equals(C, other.C, StringComparison.Ordinal);

		public override bool Equals(object obj) => obj is Labels other && Equals(other);

		public override int GetHashCode()
			=> (StringComparer.Ordinal.GetHashCode(A) * 397
				^ StringComparer.Ordinal.GetHashCode(B)) * 397
				^ StringComparer.Ordinal.GetHashCode(C);

		/// <summary>
		/// All three slots say overflow. Attributes reads only as many slots as the instrument has
		/// keys, so instruments with fewer keys still fit.
		/// </summary>
		public static Labels Overflow { get; } = new Labels(MetricSet.Overflow, MetricSet.Overflow, MetricSet.Overflow);
	}

	/// The cells of one instrument, one per label combination, and how they are written and drained.
	public abstract class Instrument<TCell> : Instrument where TCell : class
	{
		readonly ConcurrentDictionary<Labels, TCell> _cells = new ConcurrentDictionary<Labels, TCell>();
		readonly Func<Labels, TCell> _create;

		private protected Instrument(MetricSet owner, string name, string unit, string description, string[] keys, Func<TCell> create)
			: base(owner, name, unit, description, keys)
			=> _create = _ => create();

		/// Clamps the point to overflow when the instrument is full: losing one series of many beats
		/// inventing a series the collector cannot take, or rejecting a whole batch that holds real
		/// ones. Past the cap an existing series is still found this way, since TryGetValue is first.
		private protected void Update<TValue>(string a, string b, string c, TValue value, Action<TCell, TValue> update)
		{
			if (!Owner.IsEnabled) return;
			try
			{
				var labels = new Labels(a, b, c);
				if (!_cells.TryGetValue(labels, out var cell))
				{
					// Every label combination past the cap shares the one overflow cell.
					if (_cells.Count >= Owner.MaxSeriesPerInstrument) labels = Labels.Overflow;
					cell = _cells.GetOrAdd(labels, _create);
				}
				update(cell, value);
			}
			catch (Exception)
			{
				// A fault in recording must never reach the game's thread: recording stops instead.
				Owner.Disable();
			}
		}

		/// <summary>
		/// Runs an arbitrary action inside Update, so a throw can test that recording disables
		/// itself.
		/// </summary>
		internal void UpdateForTest(Action update) => Update<Action>(null, null, null, update, (_, action) => action());

		internal sealed override System.Collections.Generic.List<DataPoint> Drain()
		{
			var points = new System.Collections.Generic.List<DataPoint>();
			foreach (var entry in _cells)
			{
				var point = Drain(Attributes(entry.Key), entry.Value);
				if (point != null) points.Add(point);
			}
			// ConcurrentDictionary makes no claim to an enumeration order
			points.Sort(DataPoint.CompareAttributes);
			return points;
		}

		/// Resets what this series accumulated and says what it had, or `null` if there is nothing to say.
		private protected abstract DataPoint Drain(KeyValuePair<string, string>[] attributes, TCell cell);
	}

	/// What every instrument has: a name, a unit, a description and up to three attribute keys.
	public abstract class Instrument
	{
		private protected Instrument(MetricSet owner, string name, string unit, string description, string[] keys)
		{
			if (string.IsNullOrEmpty(name)) throw new ArgumentException("An instrument needs a name.", nameof(name));
			// Three is the size of Labels. More keys would have no slot to carry them.
			if (keys == null || keys.Length > 3) throw new ArgumentException("An instrument has at most three attributes.", nameof(keys));
			Owner = owner;
			Name = name;
			Unit = unit ?? string.Empty;
			Description = description ?? string.Empty;
			Keys = keys;
		}

		public string Name { get; }
		public string Unit { get; }
		public string Description { get; }
		public IReadOnlyList<string> Keys { get; }
		public abstract MetricKind Kind { get; }

		/// The upper bound of each histogram bucket — one more bucket holds values above the last.
		/// Only the histogram has them; the others return an empty list.
		public virtual IReadOnlyList<long> Bounds => Array.Empty<long>();

		private protected MetricSet Owner { get; }

		private protected KeyValuePair<string, string>[] Attributes(Labels labels)
		{
			var attributes = new KeyValuePair<string, string>[Keys.Count];
			for (var i = 0; i < attributes.Length; i++) attributes[i] = new KeyValuePair<string, string>(Keys[i], labels[i]);
			return attributes;
		}

		internal abstract List<DataPoint> Drain();
	}

	public sealed class Counter : Instrument<Counter.Cell>
	{
		/// One delegate for every counter, so Add does not allocate.
		static readonly Action<Cell, long> Increment = (cell, value) => System.Threading.Interlocked.Add(ref cell.Value, value);

		internal Counter(MetricSet owner, string name, string unit, string description, string[] keys)
			: base(owner, name, unit, description, keys, () => new Cell()) { }

		public override MetricKind Kind => MetricKind.Counter;

		public void Add(long value, string a = null, string b = null, string c = null)
		{
			// Zero and negative increments are ignored
			if (value > 0) Update(a, b, c, value, Increment);
		}

		// Write-off, not snapshot: an increment that lands between reading the value and a plain
		// reset would otherwise be lost rather than reported in the next interval.
		private protected override DataPoint Drain(KeyValuePair<string, string>[] attributes, Cell cell)
		{
			var delta = System.Threading.Interlocked.Exchange(ref cell.Value, 0);
			return delta == 0 ? null : DataPoint.Of(attributes, delta);
		}

		public sealed class Cell
		{
			internal long Value;
		}
	}

	/// The last value set on a series, reported for each collection in which it was set.
	public sealed class Gauge : Instrument<Gauge.Cell>
	{
		static readonly Action<Cell, long> Assign = (cell, value) =>
		{
			// Value is written before IsSet. Drain clears IsSet first and reads Value after, so a
			// flagged cell always has a value from this write or a later one.
			System.Threading.Interlocked.Exchange(ref cell.Value, value);
			System.Threading.Interlocked.Exchange(ref cell.IsSet, 1);
		};

		internal Gauge(MetricSet owner, string name, string unit, string description, string[] keys)
			: base(owner, name, unit, description, keys, () => new Cell()) { }

		public override MetricKind Kind => MetricKind.Gauge;

		public void Set(long value, string a = null, string b = null, string c = null)
			=> Update(a, b, c, value, Assign);

		private protected override DataPoint Drain(KeyValuePair<string, string>[] attributes, Cell cell)
			=> System.Threading.Interlocked.Exchange(ref cell.IsSet, 0) == 1
				? DataPoint.Of(attributes, System.Threading.Interlocked.Read(ref cell.Value))
				: null;

		public sealed class Cell
		{
			internal long Value;
			internal int IsSet;
		}
	}

	/// Bucketed rather than summarized: the backend owns quantiles.
	public sealed class Histogram : Instrument<Histogram.Cell>
	{
		readonly long[] _bounds;
		readonly Action<Cell, long> _record;

		internal Histogram(MetricSet owner, string name, string unit, string description, long[] bounds, string[] keys)
			: base(owner, name, unit, description, keys, () => new Cell(bounds.Length + 1))
		{
			for (var i = 1; i < bounds.Length; i++)
				if (bounds[i] <= bounds[i - 1]) throw new ArgumentException("Histogram bounds must be strictly increasing.", nameof(bounds));
			// Bounds are copied after validation, so a caller mutating its array later cannot
			// shift the buckets.
			_bounds = (long[])bounds.Clone();
			_record = (cell, value) =>
			{
				System.Threading.Interlocked.Increment(ref cell.Buckets[BucketOf(value)]);
				System.Threading.Interlocked.Add(ref cell.Sum, value);
			};
		}

		public override MetricKind Kind => MetricKind.Histogram;
		public override IReadOnlyList<long> Bounds => _bounds;

		public void Record(long value, string a = null, string b = null, string c = null)
			=> Update(a, b, c, value, _record);

		internal int BucketOf(long value)
		{
			// Bounds are inclusive upper limits. With {50, 100}, the value 50 goes to bucket 0, 51
			// to bucket 1 and 101 to bucket 2.
			for (var i = 0; i < _bounds.Length; i++) if (value <= _bounds[i]) return i;
			return _bounds.Length;
		}

		// Write-off, as in Counter: a reading recorded between sampling and reset is reported next
		// time rather than erased, so the counts and sum of an interval can differ by one record.
		private protected override DataPoint Drain(KeyValuePair<string, string>[] attributes, Cell cell)
		{
			var buckets = new long[cell.Buckets.Length];
			long count = 0;
			for (var i = 0; i < buckets.Length; i++)
			{
				buckets[i] = System.Threading.Interlocked.Exchange(ref cell.Buckets[i], 0);
				// Count is the sum of the drained buckets, not a separate counter, so it always
				// matches BucketCounts.
				count += buckets[i];
			}
			var sum = System.Threading.Interlocked.Exchange(ref cell.Sum, 0);
			return count == 0 ? null : DataPoint.OfHistogram(attributes, count, sum, buckets);
		}

		public sealed class Cell
		{
			internal readonly long[] Buckets;
			internal long Sum;

			internal Cell(int buckets) => Buckets = new long[buckets];
		}
	}

	/// The points of one instrument gathered by one collection.
	public sealed class MetricData
	{
		internal MetricData(Instrument instrument, IReadOnlyList<DataPoint> points)
		{
			Instrument = instrument;
			Points = points;
		}

		public Instrument Instrument { get; }
		public IReadOnlyList<DataPoint> Points { get; }
	}

	/// One series over one interval, in the units every instrument shares. `Count`/`Sum` carry a
	/// histogram point; `BucketCounts` have one more entry than its instrument's bounds.
	public sealed class DataPoint
	{
		DataPoint(KeyValuePair<string, string>[] attributes, long value, long count, long sum, long[] bucketCounts)
		{
			Attributes = attributes;
			Value = value;
			Count = count;
			Sum = sum;
			BucketCounts = bucketCounts;
		}

		public IReadOnlyList<KeyValuePair<string, string>> Attributes { get; }
		public long Value { get; }
		public long Count { get; }
		public long Sum { get; }
		public IReadOnlyList<long> BucketCounts { get; }

		internal static DataPoint Of(KeyValuePair<string, string>[] attributes, long value)
			=> new DataPoint(attributes, value, 0, 0, Array.Empty<long>());

		internal static DataPoint OfHistogram(KeyValuePair<string, string>[] attributes, long count, long sum, long[] buckets)
			=> new DataPoint(attributes, 0, count, sum, buckets);

		internal static int CompareAttributes(DataPoint x, DataPoint y)
		{
			for (var i = 0; i < x.Attributes.Count && i < y.Attributes.Count; i++)
			{
				// Ordinal comparison on values in key order. Points of one instrument share keys,
				// so only values can differ.
				var comparison = String.CompareOrdinal(x.Attributes[i].Value, y.Attributes[i].Value);
				if (comparison != 0) return comparison;
			}
			return 0;
		}
	}

	/// The one kind both the reader and the serializer branch on.
	public enum MetricKind
	{
		Counter,
		Gauge,
		Histogram
	}

	/// Everything recorded between two exports, and the interval it spans. A series with nothing in
	/// it is absent rather than present-as-zero. Nothing in it is mutated after construction.
	public sealed class MetricBatch
	{
		internal MetricBatch(long startUnixNanos, long endUnixNanos, IReadOnlyList<MetricData> metrics)
		{
			StartUnixNanos = startUnixNanos;
			EndUnixNanos = endUnixNanos;
			Metrics = metrics;
		}

		public long StartUnixNanos { get; }
		public long EndUnixNanos { get; }
		public IReadOnlyList<MetricData> Metrics { get; }
		public bool IsEmpty => Metrics.Count == 0;
	}

	/// Coarse ranges for counts, so a label made of one stays bounded.
	public static class Buckets
	{
		public static string Players(int count) => Range(count, 0, 1, 3, 5, 10);
		public static string Mods(int count) => Range(count, 0, 5, 15, 30, 60);
		/// <summary>
		/// Each bound here is one value wide, so the labels are "0", "1", "2" and "3+".
		/// </summary>
		public static string Others(int count) => Range(count, 0, 1, 2);

		public static string Range(int value, params int[] upperBounds)
		{
			var lower = 0;
			foreach (var upper in upperBounds)
			{
				// Ranges start just past the previous bound: Players(2) is "2-3", Players(0) is
				// "0", Players(11) is "11+". A negative value falls in the first bound.
				if (value <= upper) return lower == upper ? upper.ToString(System.Globalization.CultureInfo.InvariantCulture) : lower.ToString(System.Globalization.CultureInfo.InvariantCulture) + "-" + upper.ToString(System.Globalization.CultureInfo.InvariantCulture);
				lower = upper + 1;
			}
			return lower.ToString(System.Globalization.CultureInfo.InvariantCulture) + "+";
		}
	}
}
