using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace ChestNetwork.Telemetry
{
	/// Everything the mod reports about itself.
	///
	/// The convention, so a backend can draw without knowing the mod:
	///
	///  - every instrument is prefixed `chestnetwork.`, stable, renamed only with a version bump;
	///  - a service ticks `chestnetwork.session.heartbeat` once per export — the number of running
	///    copies, active or not, with no label;
	///  - activity is a rate of counters, `chestnetwork.action` with `flow`, `stage` and `outcome`;
	///  - broken builds are counters too, `chestnetwork.validation.failed` with a stable `issue`;
	///  - configuration is a gauge of value 1, every in-use label of which is a complete, standalone
	///    fact: a setting's `key` and its `value`;
	///  - an exception is a counter with its component and type.
	///
	/// And three families:
	///
	///  - operations: `chestnetwork.consume.*`, `chestnetwork.fill`, `chestnetwork.fill_all.*`,
	///    `chestnetwork.store.*`, `chestnetwork.armor.*`, `chestnetwork.ownership.*`,
	///    `chestnetwork.item_return` — who acted, what it cost, how it was served, and what came
	///    back when an insertion failed — and `chestnetwork.credit.*`, what the server lent from its
	///    chests and what it still owes;
	///  - compatibility: `chestnetwork.mods.shared_patches` per game method, and
	///    `chestnetwork.handshake` for version checks by side and result;
	///  - time: `chestnetwork.action.wait` for how long an action waits before it commits, and
	///    `chestnetwork.network.resolve`, `network.stations`, `network.containers` for what it
	///    costs to see the network it acts on.
	public sealed class ChestNetworkMetrics
	{

		/// Every machine of the base game the mod reports by name. One whose prefab resolves to none
		/// of them is reported as `other`.
		static readonly HashSet<string> VanillaMachines = new HashSet<string>(StringComparer.Ordinal)
		{
			"smelter", "charcoal_kiln", "blastfurnace",
			"eitrrefinery", "windmill", "piece_spinningwheel", "piece_oven",
			"fire_pit", "fire_pit_iron", "hearth", "bonfire", "piece_bathtub",
			"piece_groundtorch", "piece_groundtorch_wood", "piece_groundtorch_green",
			"piece_groundtorch_blue", "piece_groundtorch_mist", "piece_walltorch",
			"piece_brazierceiling01", "piece_brazierfloor01", "piece_brazierfloor02",
			"piece_jackoturnip", "piece_dvergr_lantern", "piece_dvergr_lantern_pole", "candle_resin",
		};

		public const string Prefix = "chestnetwork.";

		/// Bump it when the shape of the report changes — the way a rename works — rather than
		/// guessing from field presence.
		public const string Schema = "1";

		/// The set every instrument below registers into.
		public MetricSet Set { get; }

		public Counter Heartbeat { get; }

		/// One per export, by result. Counted on the next collection, since the batch that would
		/// describe a failure is the one that could not leave.
		public Counter Exports { get; }

		public Counter Actions { get; }
		public Histogram ActionWait { get; }
		public Histogram ContainersTouched { get; }
		public Histogram ItemsMoved { get; }
		public Counter ValidationFailures { get; }

		public Counter ConsumedUnits { get; }
		public Counter ConsumeSources { get; }
		public Counter VanillaFallbacks { get; }
		public Counter Fills { get; }
		public Histogram FillAllMachines { get; }
		public Counter StoredUnits { get; }
		public Histogram ArmorSlotsFilled { get; }
		public Counter OwnershipRequests { get; }
		public Counter OwnershipServed { get; }
		public Histogram OwnershipAcquire { get; }
		public Counter DataTimeouts { get; }
		public Counter ItemReturns { get; }
		public Counter Handshakes { get; }

		public Counter Credits { get; }
		public Counter CreditUnits { get; }
		public Histogram CreditOpenWait { get; }
		public Histogram CreditReserved { get; }
		public Histogram CreditOpen { get; }
		public Histogram CreditShare { get; }
		public Histogram CreditHeld { get; }

		public Histogram ResolveTime { get; }
		public Histogram Stations { get; }
		public Histogram Containers { get; }
		public Counter Exceptions { get; }
		public Gauge Settings { get; }
		public Gauge SharedPatches { get; }

		public ChestNetworkMetrics(MetricSet set)
		{
			Set = set ?? throw new ArgumentNullException(nameof(set));

			// No keys: the session count is one series.
			Heartbeat = set.AddCounter(Prefix + "session.heartbeat", "{export}",
				"One per export of a running game: active sessions.");
			Exports = set.AddCounter(Prefix + "telemetry.export", "{request}",
				"Telemetry requests by result.", "result");

			Actions = set.AddCounter(Prefix + "action", "{action}",
				"Network actions by flow, stage and outcome.", "flow", "stage", "outcome");
			ActionWait = set.AddHistogram(Prefix + "action.wait", "ms",
				"Delay between the start of an action and its commit.",
				new long[] { 50, 100, 250, 500, 1000, 2000, 3500, 5000, 10000 }, "flow");
			ContainersTouched = set.AddHistogram(Prefix + "action.containers_touched", "{container}",
				"Containers changed by a committed action.",
				new long[] { 0, 1, 2, 3, 5, 8, 13, 21, 34 }, "flow");
			ItemsMoved = set.AddHistogram(Prefix + "action.items_moved", "{item}",
				"Units moved by a committed action.",
				new long[] { 0, 1, 5, 10, 25, 50, 100, 250, 500, 1000 }, "flow");
			ValidationFailures = set.AddCounter(Prefix + "validation.failed", "{validation}",
				"Plans failing their revalidation, by first issue.", "flow", "stage", "issue");

			ConsumedUnits = set.AddCounter(Prefix + "consume.units", "{item}",
				"Units consumed, by origin.", "flow", "origin");
			ConsumeSources = set.AddCounter(Prefix + "consume.source", "{action}",
				"Consumptions served by the inventory alone or with the network.", "flow", "source");
			VanillaFallbacks = set.AddCounter(Prefix + "consume.vanilla_fallback", "{action}",
				"Consumptions left to vanilla, by plan status.", "flow", "reason");
			Fills = set.AddCounter(Prefix + "fill", "{action}",
				"Machine fills by machine, slot and status.", "machine", "slot", "status");
			FillAllMachines = set.AddHistogram(Prefix + "fill_all.machines", "{machine}",
				"Machines of one Shift + A: filled, left short by the chests, skipped because another player held them.",
				new long[] { 0, 1, 2, 3, 5, 10, 20, 50, 100 }, "result");
			StoredUnits = set.AddCounter(Prefix + "store.units", "{item}",
				"Quick stack units: stored, left for lack of room, held nowhere.", "result");
			ArmorSlotsFilled = set.AddHistogram(Prefix + "armor.slots_filled", "{slot}",
				"Armor stand slots dressed by one action.",
				new long[] { 0, 1, 2, 3, 4 });
			OwnershipRequests = set.AddCounter(Prefix + "ownership.request", "{request}",
				"Ownership requests sent, claimed, granted, refused, unanswered.", "result");
			OwnershipServed = set.AddCounter(Prefix + "ownership.served", "{request}",
				"Ownership requests answered as owner, by decision.", "decision");
			OwnershipAcquire = set.AddHistogram(Prefix + "ownership.acquire", "ms",
				"Delay between an ownership request and the data received.",
				new long[] { 25, 50, 100, 250, 500, 1000, 2000, 3000, 5000, 10000 }, "kind");
			DataTimeouts = set.AddCounter(Prefix + "ownership.data_timeout", "{grant}",
				"Grants whose data never arrived, by action taken.", "action");
			ItemReturns = set.AddCounter(Prefix + "item_return", "{item}",
				"Units given back after a refused insertion, by destination.", "destination");
			Handshakes = set.AddCounter(Prefix + "handshake", "{connection}",
				"Version checks, by side and result.", "side", "result");

			Credits = set.AddCounter(Prefix + "credit", "{event}",
				"Credit and debt events, by side and result.", "side", "result");
			CreditUnits = set.AddCounter(Prefix + "credit.units", "{item}",
				"Units of the credit and debt events, by side and result.", "side", "result");
			CreditOpenWait = set.AddHistogram(Prefix + "credit.open_wait", "ms",
				"Delay before a chest held for a credit was opened, by how the wait ended.",
				new long[] { 0, 100, 250, 500, 1000, 2000, 3500, 5000, 10000, 30000, 60000 }, "result");
			CreditReserved = set.AddHistogram(Prefix + "credit.reserved", "{item}",
				"Units reserved by live credits and owed by debts.",
				new long[] { 0, 1, 5, 10, 25, 50, 100, 250, 500, 1000, 5000 }, "kind");
			CreditOpen = set.AddHistogram(Prefix + "credit.open", "{credit}",
				"Live credits and debts.",
				new long[] { 0, 1, 2, 3, 5, 10, 20, 50, 100 }, "kind");
			CreditShare = set.AddHistogram(Prefix + "credit.share", "%",
				"Reserved share of the chests' stock: all items, and the busiest one.",
				new long[] { 0, 1, 5, 10, 25, 50, 75, 90, 99, 100 }, "kind");
			CreditHeld = set.AddHistogram(Prefix + "credit.held", "ms",
				"Time a credit stayed live.",
				new long[] { 100, 500, 1000, 2000, 5000, 10000, 30000, 60000, 300000, 900000 });

			ResolveTime = set.AddHistogram(Prefix + "network.resolve", "us",
				"Capture of the network view of an action.",
				new long[] { 50, 100, 250, 500, 1000, 2000, 5000, 10000, 20000 }, "view");
			Stations = set.AddHistogram(Prefix + "network.stations", "{station}",
				"Stations in the network of an action.",
				new long[] { 0, 1, 2, 3, 5, 10, 20, 50, 100, 500 });
			Containers = set.AddHistogram(Prefix + "network.containers", "{container}",
				"Containers eligible for an action, and loaded in total.",
				new long[] { 0, 1, 2, 5, 10, 20, 50, 100, 200, 500, 2000 }, "kind");

			Exceptions = set.AddCounter(Prefix + "exception", "{exception}",
				"Exceptions caught by the mod, by component and type.", "component", "type");

			Settings = set.AddGauge(Prefix + "config.setting", "1",
				"Settings in use (booleans and choices only).", "key", "value");

			SharedPatches = set.AddGauge(Prefix + "mods.shared_patches", "1",
				"Other mods patching each game method the mod patches.", "method", "others");
		}

		/// Counts a heartbeat before each collection, and every export by its result.
		public void Attach(TelemetryExporter exporter)
		{
			// These assignments replace any handlers already on the exporter; attaching a second
			// metrics object replaces the first.
			exporter.BeforeCollect = () => Heartbeat.Add(1);
			// The export result goes through Label, so an enum member such as `TimedOut` becomes
			// `timed_out`.
			exporter.AfterExport = r => Exports.Add(1, Label(r));
		}

		/// The machine, as the graph is keyed. Anything outside the vanilla set is `other`, which
		/// keeps the column bounded.
		public static string Machine(string prefab)
		{
			// Lower-casing first means "Smelter" and "smelter" land in one series; a null prefab
			// is `other`, never an exception.
			var key = prefab?.ToLowerInvariant();
			return key != null && VanillaMachines.Contains(key) ? key : "other";
		}

		/// The exception's type name — but only of one from the base library. A type from any other
		/// assembly is reported as `other`.
		public static string ExceptionType(Exception exception)
		{
			// A null exception gets its own `none` value rather than being counted with `other`.
			if (exception == null) return "none";
			var type = exception.GetType();
			// Limiting names to the base library keeps `type` bounded: a mod can define any number
			// of exception types.
			return IsLibrary(type.Assembly.GetName().Name) ? type.Name : "other";
		}

		internal static bool IsLibrary(string assembly)
		{
			// Ordinal prefix match: "System.Net.Http" counts, "SystemX" does not; a null name is
			// not library.
			return assembly == "mscorlib" || assembly == "System" || (assembly?.StartsWith("System.", StringComparison.Ordinal) ?? false);
		}

		/// Whether this world is played alone, hosted, served, joined or only browsed.
		public static string Role(bool inWorld, bool dedicated, bool server, bool openServer)
		{
			// The checks run in this order on purpose: a dedicated server is never `host`, and a
			// server that is not open is `solo`.
			if (!inWorld) return "menu";
			if (dedicated) return "dedicated";
			if (!server) return "client";
			return openServer ? "host" : "solo";
		}

		/// One in-use setting, as the exporter reports it: `section.key` and its value. Only booleans
		/// and enumeration values are reported, and none from the excluded section.
		public static bool TrySetting(string section, string key, object value, string excludedSection, out string setting, out string label)
		{
			// Both outputs are filled even when the method returns false, so callers must check
			// the result before using them.
			setting = Label(section) + "." + Label(key);
			// Booleans become lowercase "true"/"false" rather than passing through Label, which
			// would give "_true"/"_false".
			label = value is bool b ? (b ? "true" : "false") : Label(value);
			// Numbers and strings are refused because their values are unbounded and would fill
			// the series cap.
			return section != excludedSection && (value is bool || value is Enum);
		}

		/// `BackgroundAttempts` becomes `background_attempts`; a space or a hyphen becomes an underscore.
		public static string Label(object value)
		{
			// Null becomes "none", the same value Labels uses for a missing label.
			var text = value?.ToString() ?? "none";

			var safe = new StringBuilder(text.Length + 4);
			for (var i = 0; i < text.Length; i++)
			{
				var c = text[i];
				if (char.IsUpper(c))
				{
					// An underscore goes before an upper-case letter unless it is the first
					// character or follows an underscore: "My_Key" gives "my_key", not "my__key".
					// A run of capitals splits letter by letter: "HTTPPort" gives "h_t_t_p_port".
					if (i > 0 && safe[safe.Length - 1] != '_') safe.Append('_');
					safe.Append(char.ToLowerInvariant(c));
				}
				else safe.Append(c == '-' || c == ' ' ? '_' : c);
			}
			return safe.ToString();
		}
	}
}
