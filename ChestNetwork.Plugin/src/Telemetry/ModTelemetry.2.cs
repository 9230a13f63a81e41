using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ChestNetwork.Telemetry;

namespace ChestNetwork.Plugin.Telemetry
{
    /// <summary>
    /// The game-side telemetry wiring. The model and the exporter know nothing of the game, so
    /// the game and BepInEx versions, the role and the player count reach them from this class
    /// as strings.
    /// </summary>
    internal static class ModTelemetry
    {
        private const string ScopeName = "chestnetwork";

        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan ShutdownWait = TimeSpan.FromSeconds(2);

        private static volatile ChestNetworkMetrics s_metrics;
        private static TelemetryExporter s_exporter;
        private static volatile IReadOnlyList<KeyValuePair<string, string>> s_resource = Array.Empty<KeyValuePair<string, string>>();
        private static string s_session;
        private static bool s_failed;

        // What was requested, when, until the grant answers or the request is abandoned.
        private static readonly Dictionary<string, long> RequestedAt = new Dictionary<string, long>();
        private static readonly PendingWait ConsumptionWait = new PendingWait(TimeSpan.FromSeconds(60));

        public static bool IsOn => s_metrics != null;

        /// <summary>
        /// The one way a call site reaches the instruments. Null while telemetry is off, and any
        /// failure turns it off for good, because a broken instrument is no reason for the call
        /// it was instrumenting to fail too.
        /// </summary>
        public static void Record<TState>(TState state, Action<ChestNetworkMetrics, TState> record)
        {
            // The field is read once into a local so that a Stop on another thread between the
            // check and the call cannot leave a null to be invoked.
            ChestNetworkMetrics metrics = s_metrics;
            if (metrics == null)
            {
                return;
            }

            try
            {
                record(metrics, state);
            }
            catch (Exception)
            {
                // Fail sets the failed flag, so Apply will not start collection again until the
                // process restarts.
                Fail();
            }
        }

        public static void OwnershipRequested(string id) =>
            Record(id, (metrics, requested) =>
            {
                metrics.OwnershipRequests.Add(1, "sent");
                // The map is cleared rather than trimmed once it holds 256 entries, so a grant for
                // a request made before the clear records no duration.
                if (RequestedAt.Count >= 256)
                {
                    RequestedAt.Clear();
                }

                // A second request for the same id overwrites the first, so the duration measured
                // runs from the latest request.
                RequestedAt[requested] = Clock.Timestamp();
            });

        public static void OwnershipAcquired(string id, string kind) =>
            Record((id, kind), (metrics, acquired) =>
            {
                // A grant with no recorded request, such as one never requested here or cleared
                // since, records nothing.
                if (RequestedAt.TryGetValue(acquired.id, out long issued))
                {
                    RequestedAt.Remove(acquired.id);
                    // The microseconds are divided by 1000 with integer division, so 1999
                    // microseconds records as 1 millisecond.
                    metrics.OwnershipAcquire.Record(Clock.MicrosecondsSince(issued) / 1000L, acquired.kind);
                }
            });

        public static void ConsumptionBlocked(object requirements) =>
            Record(requirements, (_, blocked) => ConsumptionWait.Blocked(blocked, Clock.Seconds()));

        public static void RecordConsumptionWait(ChestNetworkMetrics metrics, object requirements, string flow)
        {
            // A null requirements object records no wait at all, and no wait is recorded either
            // when Committed returns null.
            long? waited = requirements != null ? ConsumptionWait.Committed(requirements, Clock.Seconds()) : (long?)null;
            if (waited is long value)
            {
                metrics.ActionWait.Record(value, flow);
            }
        }

        public static void OwnershipAbandoned(string id) =>
            Record(id, (_, abandoned) => RequestedAt.Remove(abandoned));

        /// <summary>
        /// Turns the collection on or off as the setting changes. Turning it off drops what was
        /// not sent yet, turning it on also records every setting, so what the world was
        /// configured with is known rather than only what someone changed since.
        /// </summary>
        public static void Apply(bool enabled, ConfigFile config)
        {
            // Once a failure has set the flag, turning the setting on again falls through to
            // RecordSettings, which returns at once because the metrics are null.
            if (enabled && s_exporter == null && !s_failed)
            {
                Start(config);
            }
            else if (!enabled && s_exporter != null)
            {
                Stop(TimeSpan.Zero, sendLast: false);
            }
            else
            {
                // This branch also runs when the setting stays on, so each config change records
                // every setting again.
                RecordSettings(config);
            }
        }

        public static void Shutdown()
        {
            if (s_exporter != null)
            {
                Stop(ShutdownWait, sendLast: true);
            }
        }

        /// <summary>
        /// A period does not span a change of role: the exporter cuts the period and the
        /// resource is computed again.
        /// </summary>
        public static void OnRoleChange()
        {
            TelemetryExporter exporter = s_exporter;
            if (exporter == null)
            {
                return;
            }

            // The period is cut before the resource is rebuilt, so a closed period is never sent
            // with the new role.
            exporter.Cut();
            RefreshResource();
        }

        /// <summary>
        /// After a world is loaded the role may have changed and the other mods' patches are in
        /// place, so both are recorded again.
        /// </summary>
        public static void OnWorldLoaded()
        {
            if (s_exporter != null)
            {
                OnRoleChange();
                RecordSharedPatches();
            }
        }

        /// <summary>
        /// Recomputes the resource. It reads game state, so it is called on the main thread and
        /// the exporter reads the stored copy.
        /// </summary>
        public static void RefreshResource()
        {
            if (s_exporter == null)
            {
                return;
            }

            try
            {
                // The list is built in full and then assigned as a whole, so the exporter reads
                // either the old resource or the new one and never a half-built one.
                s_resource = BuildResource();
            }
            catch (Exception)
            {
                Fail();
            }
        }

        private static IReadOnlyList<KeyValuePair<string, string>> BuildResource()
        {
            List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>
            {
                Pair("service.name", ScopeName),
                Pair("service.version", "0.7.3"),
                Pair("service.instance.id", s_session ?? ""),
                Pair("telemetry.schema", "1"),
                Pair("game.version", Version.CurrentVersion.ToString()),
                Pair("bepinex.version", typeof(BaseUnityPlugin).Assembly.GetName().Version?.ToString() ?? "unknown"),
                Pair("os.type", OsType()),
                Pair("game.language", Localization.instance?.GetSelectedLanguage() ?? "unknown")
            };
            pairs.Add(Pair("role", Role()));
            pairs.Add(Pair("players.bucket", Players()));
            // The config counts as coming from the server only on a client whose server runs the
            // mod.
            pairs.Add(Pair("config.source",
                Net.NetworkSession.IsClient && Net.NetworkSession.ServerState == Net.NetworkSession.ServerModState.Present
                    ? "server" : "local"));
            // BepInEx itself is one of the loaded plugins, and counting it would make the smallest
            // possible installation a one mod installation.
            pairs.Add(Pair("mods.count_bucket", Buckets.Mods(Chainloader.PluginInfos.Count - 1)));
            return pairs.AsReadOnly();
        }

        private static void RecordSettings(ConfigFile config)
        {
            ChestNetworkMetrics metrics = s_metrics;
            if (metrics == null)
            {
                return;
            }

            try
            {
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in config)
                {
                    if (ChestNetworkMetrics.TrySetting(pair.Key.Section, pair.Key.Key, pair.Value.BoxedValue, "Telemetry", out string name, out string value))
                    {
                        metrics.Settings.Set(1, name, value);
                    }
                }
            }
            catch (Exception)
            {
                Fail();
            }
        }

        /// <summary>
        /// What else patches the methods this mod patches, counted per method.
        /// </summary>
        private static void RecordSharedPatches()
        {
            ChestNetworkMetrics metrics = s_metrics;
            if (metrics == null)
            {
                return;
            }

            try
            {
                // Creating a Harmony instance with this id patches nothing; it is only used to
                // list the methods patched under that id.
                foreach (System.Reflection.MethodBase method in new HarmonyLib.Harmony("teldavik.chestnetwork").GetPatchedMethods())
                {
                    HarmonyLib.Patches patches = HarmonyLib.Harmony.GetPatchInfo(method);
                    // A null patch info counts as zero other owners.
                    int others = patches == null ? 0 : System.Linq.Enumerable.Count(patches.Owners, owner => owner != "teldavik.chestnetwork");
                    // A method without a declaring type is named with a leading dot.
                    metrics.SharedPatches.Set(1, method.DeclaringType?.Name + "." + method.Name, Buckets.Others(others));
                }
            }
            catch (Exception)
            {
                Fail();
            }
        }

        private static void Start(ConfigFile config)
        {
            try
            {
                // The session id is created once and kept across stops, so turning collection off
                // and on keeps the same instance id.
                if (s_session == null)
                {
                    s_session = SessionId.New();
                }

                MetricSet metricSet = new MetricSet(Clock.UnixNanos(), maxCustomAttributeSets: 64);
                ChestNetworkMetrics metrics = new ChestNetworkMetrics(metricSet);
                string configured = Environment.GetEnvironmentVariable("CHESTNETWORK_TELEMETRY_ENDPOINT");
                // When the variable is unset, Interval is given null.
                TimeSpan interval = TelemetryEndpoint.Interval(Environment.GetEnvironmentVariable("CHESTNETWORK_TELEMETRY_INTERVAL"));
                TelemetryExporter exporter = new TelemetryExporter(
                    metricSet,
                    () => s_resource,
                    ScopeName,
                    "0.7.3",
                    new HttpTransport(TelemetryEndpoint.Resolve(configured), RequestTimeout, "ChestNetwork/0.7.3"),
                    Clock.UnixNanos,
                    interval,
                    3);
                metrics.Attach(exporter);
                // The resource is set before the exporter is published, so the exporter's first
                // read never sees the empty list.
                s_resource = BuildResource();
                s_exporter = exporter;
                // The metrics are published last, after the exporter, because IsOn and Record
                // treat a non-null metrics field as the sign that collection is running.
                s_metrics = metrics;
                RecordSettings(config);
                // Recording the settings may have failed and stopped the exporter already.
                if (s_exporter != exporter)
                {
                    return;
                }

                // The exporter starts only after the settings are recorded, so the first period
                // already holds them.
                exporter.Start();
                if (!string.IsNullOrWhiteSpace(configured))
                {
                    ChestNetworkPlugin.Log.LogInfo($"Telemetry to {TelemetryEndpoint.Resolve(configured)} every {interval.TotalSeconds} s (development endpoint).");
                }
            }
            catch (Exception)
            {
                Fail();
            }
        }

        private static void Stop(TimeSpan wait, bool sendLast)
        {
            TelemetryExporter exporter = s_exporter;
            // Both fields are cleared before the exporter is stopped, so calls arriving during the
            // stop find collection off and record nothing.
            s_exporter = null;
            s_metrics = null;
            RequestedAt.Clear();
            try
            {
                if (sendLast)
                {
                    exporter?.Stop(wait);
                }
                else
                {
                    exporter?.Abandon();
                }
            }
            catch (Exception)
            {
            }
        }

        private static void Fail()
        {
            s_failed = true;
            Stop(TimeSpan.Zero, sendLast: false);
        }

        private static KeyValuePair<string, string> Pair(string key, string value) =>
            new KeyValuePair<string, string>(key, value);

        private static string Role()
        {
            ZNet net = ZNet.instance;
            bool known = net != null;
            return ChestNetworkMetrics.Role(known, known && net.IsDedicated(), known && net.IsServer(), ZNet.IsOpenServer());
        }

        /// <summary>
        /// The players on the server, ourselves included unless it is the headless one.
        /// </summary>
        private static string Players()
        {
            ZNet net = ZNet.instance;
            if (net == null)
            {
                return Buckets.Players(0);
            }

            // Only the server knows the peer count; a listen server adds one for its own player,
            // and a client reports unknown.
            return net.IsServer()
                ? Buckets.Players(net.GetPeerConnections() + (net.IsDedicated() ? 0 : 1))
                : "unknown";
        }

        private static string OsType() =>
            UnityEngine.SystemInfo.operatingSystemFamily switch
            {
                UnityEngine.OperatingSystemFamily.Windows => "windows",
                UnityEngine.OperatingSystemFamily.Linux => "linux",
                UnityEngine.OperatingSystemFamily.MacOSX => "macos",
                _ => "other"
            };
    }
}
