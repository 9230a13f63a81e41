/*
 * Records the plugin's metrics while telemetry is on. Every recording goes through Record, which
 * only runs while s_metrics is set, and s_metrics is set only between Start and Stop. Apply starts
 * or stops the exporter as the setting toggles, and any exception while recording, building the
 * resource or starting calls Fail; after that Apply no longer restarts telemetry. RequestedAt
 * pairs each ownership request with its later acquisition to time it. The exporter reads the
 * resource attributes through a delegate, so rebuilding them on a role change or world load takes
 * effect without replacing the exporter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ChestNetwork.Core.Credit;
using ChestNetwork.Plugin.Consumption;
using ChestNetwork.Plugin.Net;
using ChestNetwork.Telemetry;
using HarmonyLib;
using UnityEngine;

namespace ChestNetwork.Plugin.Telemetry;

internal static class ModTelemetry
{
    /// <summary>
    /// RequestTimeout bounds each HTTP export request, and ShutdownWait bounds the final send when
    /// the game shuts down.
    /// </summary>
    static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);
    static readonly TimeSpan ShutdownWait = TimeSpan.FromSeconds(2);
    const string ScopeName = "chestnetwork";

    /// <summary>
    /// Replaced as a whole, never mutated, so the exporter's delegate sees either the old list or
    /// the new one.
    /// </summary>
    static volatile IReadOnlyList<KeyValuePair<string, string>> s_resource
        = Array.Empty<KeyValuePair<string, string>>();

    // Non-null exactly while telemetry is on.
    static volatile ChestNetworkMetrics s_metrics;
    /// <summary>
    /// s_session outlives Stop so re-enabling keeps the same instance id, and s_failed makes Apply
    /// refuse to Start again.
    /// </summary>
    static TelemetryExporter s_exporter;
    static string s_session;
    static bool s_failed;

    /// <summary>
    /// Send timestamp per ownership request id, consumed by OwnershipAcquired or
    /// OwnershipAbandoned.
    /// </summary>
    static readonly Dictionary<string, long> RequestedAt = new();

    static readonly PendingWait ConsumptionWait = new(TimeSpan.FromSeconds(60));

    static CreditHolds s_holds = new();

    public static bool IsOn => s_metrics != null;

    /// <summary>
    /// Copies s_metrics to a local first, so a concurrent Stop that nulls the field cannot cause a
    /// null dereference mid-record. The state parameter lets callers pass static lambdas that
    /// capture nothing.
    /// </summary>
    public static void Record<TState>(TState state, Action<ChestNetworkMetrics, TState> record)
    {
        var metrics = s_metrics;
        if (metrics == null) return;
        try { record(metrics, state); }
        catch (Exception) { Fail(); }
    }

    // --- ownership -----------------------------------------------------------

    public static void OwnershipRequested(string id)
        => Record(id, static (metrics, requested) =>
        {
            metrics.OwnershipRequests.Add(1, "sent");
            // At 256 pending ids every entry is dropped, so acquisitions for those ids later
            // record nothing rather than letting the map grow without bound.
            if (RequestedAt.Count >= 256) RequestedAt.Clear();
            RequestedAt[requested] = Clock.Timestamp();
        });

    public static void OwnershipAcquired(string id, string kind)
        => Record((id, kind), static (metrics, acquired) =>
        {
            // An acquire with no recorded send (cleared, abandoned, or sent while telemetry was
            // off) is ignored. Removing the entry stops a repeated acquire from recording twice.
            // Integer division truncates: 12,700 µs records as 12 ms.
            if (!RequestedAt.TryGetValue(acquired.id, out var requested)) return;
            RequestedAt.Remove(acquired.id);
            metrics.OwnershipAcquire.Record(Clock.MicrosecondsSince(requested) / 1000, acquired.kind);
        });

    // --- round completion ----------------------------------------------------

    public static void ConsumptionBlocked(object requirements)
        => Record(requirements, static (_, blocked)
            => ConsumptionWait.Blocked(blocked, Clock.Seconds()));

    /// <summary>
    /// Takes metrics explicitly because it is meant to run inside another Record callback. A null
    /// requirements value or a null wait records nothing.
    /// </summary>
    public static void RecordConsumptionWait(ChestNetworkMetrics metrics, object requirements, string flow)
    {
        var waited = requirements == null ? null : ConsumptionWait.Committed(requirements, Clock.Seconds());
        if (waited != null)
            metrics.ActionWait.Record(waited.Value, flow);
    }

    // --- credit --------------------------------------------------------------

    public static void Credit(string side, string result, long units = 0)
        => Record((side, result, units), static (metrics, c) =>
        {
            metrics.Credits.Add(1, c.side, c.result);
            if (c.units > 0) metrics.CreditUnits.Add(c.units, c.side, c.result);
        });

    /// <summary>
    /// Negative durations clamp to 0. Math.Round rounds half to even, so 2.5 ms records as 2.
    /// </summary>
    public static void CreditOpenWait(string result, double milliseconds)
        => Record((result, milliseconds), static (metrics, w)
            => metrics.CreditOpenWait.Record((long)Math.Round(Math.Max(0, w.milliseconds)), w.result));

    public static void CreditSample(CreditLedger ledger)
        => Record(ledger, static (metrics, l) =>
        {
            var load = CreditLoad.Of(l);
            metrics.CreditReserved.Record(load.CreditUnits, "credit");
            metrics.CreditReserved.Record(load.DebtUnits, "debt");
            metrics.CreditOpen.Record(load.Credits, "credit");
            metrics.CreditOpen.Record(load.Debts, "debt");
            metrics.CreditShare.Record(load.SharePercent, "total");
            metrics.CreditShare.Record(load.MaxSharePercent, "max");
        });

    public static void CreditsChanged(CreditLedger ledger)
        => Record(ledger, static (metrics, l) =>
        {
            // Holds are tracked per ledger instance; when a different ledger arrives, the previous
            // holds are discarded rather than compared against unrelated credits.
            if (!ReferenceEquals(s_heldLedger, l))
            {
                s_heldLedger = l;
                s_holds = new CreditHolds();
            }
            // The cast truncates: a hold of 1.2347 s records as 1234 ms.
            foreach (var seconds in s_holds.Seen(l.Credits, Clock.Seconds()))
                metrics.CreditHeld.Record((long)(seconds * 1000));
        });

    static CreditLedger s_heldLedger;

    // --- attempt lifecycle ---------------------------------------------------

    // The app handlers run where the attempt is ended or discarded; forgetting
    // the send time there keeps a refused or dropped attempt from leaking into
    // a later grant.
    public static void OwnershipAbandoned(string id)
        => Record(id, static (_, abandoned) => RequestedAt.Remove(abandoned));

    // --- lifecycle -----------------------------------------------------------

    // Toggling Enabled calls this on each change. Disabling keeps the session
    // so re-enabling continues one timeline rather than opening another.
    public static void Apply(bool enabled, ConfigFile config)
    {
        // With an exporter already running, with telemetry failed, or with it already off, this
        // only refreshes settings. That is a no-op when s_metrics is null. Disabling abandons the
        // exporter without a final send.
        if (enabled && s_exporter == null && !s_failed) Start(config);
        else if (!enabled && s_exporter != null) Stop(TimeSpan.Zero, sendLast: false);
        else RecordSettings(config);
    }

    public static void Shutdown()
    {
        // Only a running exporter gets the final send, waiting up to ShutdownWait.
        if (s_exporter != null) Stop(ShutdownWait, sendLast: true);
    }

    // Role and player counts may change within one world session, so the
    // current observations are cut before the resource is refreshed.
    public static void OnRoleChange()
    {
        // Local copy so a concurrent Stop between the check and Cut cannot null it.
        var exporter = s_exporter;
        if (exporter == null) return;
        exporter.Cut();
        RefreshResource();
    }

    public static void OnWorldLoaded()
    {
        if (s_exporter == null) return;
        // Reuses the role-change path to cut and refresh, then records shared patches, which only
        // needs doing once the game's patches are in place.
        OnRoleChange();
        RecordSharedPatches();
    }

    // --- internals -----------------------------------------------------------

    public static void RefreshResource()
    {
        // Building can throw, because it touches game singletons; that disables telemetry rather
        // than leaving a stale resource behind.
        if (s_exporter == null) return;
        try { s_resource = BuildResource(); }
        catch (Exception) { Fail(); }
    }

    static IReadOnlyList<KeyValuePair<string, string>> BuildResource() => new List<KeyValuePair<string, string>>
    {
        // Session id doubles as service.instance.id: collectors group series
        // by it, and two clients may never share one.
        Pair("service.name", ScopeName),
        Pair("service.version", "1.0.2"),
        Pair("service.instance.id", s_session ?? string.Empty),
        Pair("telemetry.schema", "1"),
        Pair("game.version", Version.CurrentVersion.ToString()),
        Pair("bepinex.version", typeof(BepInEx.BaseUnityPlugin).Assembly.GetName().Version?.ToString() ?? "unknown"),
        Pair("os.type", OsType()),
        Pair("game.language", Localization.instance?.GetSelectedLanguage() ?? "unknown"),
        Pair("role", Role()),
        Pair("players.bucket", Players()),
        // "local" also covers the server's own single-player side, whose mod
        // set is whatever it is; only "server" says the values were adopted.
        Pair("config.source", NetworkSession.IsClient
            && NetworkSession.ServerState == NetworkSession.ServerModState.Present ? "server" : "local"),
        // Excludes ourselves.
        Pair("mods.count_bucket", Buckets.Mods(Chainloader.PluginInfos.Count - 1)),
    }.AsReadOnly();

    static void RecordSettings(ConfigFile config)
    {
        var metrics = s_metrics;
        if (metrics == null) return;
        try
        {
            foreach (var entry in config)
            {
                // Entries that cannot be boxed (custom value types without a
                // serializer) or probed carry nothing useful; skip rather
                // than invent a value.
                if (!ChestNetworkMetrics.TrySetting(
                    entry.Key.Section, entry.Key.Key, entry.Value.BoxedValue, Source.Local,
                    out var key, out var value)) continue;
                // Each setting is a gauge of value 1, labelled by its key and value.
                metrics.Settings.Set(1, key, value);
            }
        }
        catch (Exception) { Fail(); }
    }

    static void RecordSharedPatches()
    {
        var metrics = s_metrics;
        if (metrics == null) return;
        try
        {
            // Walks the methods this plugin's Harmony id patched and buckets how many other owners
            // also patch each one. A null DeclaringType yields a label starting with ".".
            foreach (var method in new Harmony(ChestNetworkPlugin.PluginGuid).GetPatchedMethods())
            {
                var info = Harmony.GetPatchInfo(method);
                var others = info?.Owners.Count(owner => owner != ChestNetworkPlugin.PluginGuid) ?? 0;
                metrics.SharedPatches.Set(1,
                    method.DeclaringType?.Name + "." + method.Name,
                    Buckets.Others(others));
            }
        }
        catch (Exception) { Fail(); }
    }

    /// <summary>
    /// Order matters: the resource is published before s_exporter and s_metrics, so the first
    /// export already has attributes. Settings are recorded before the exporter starts.
    /// </summary>
    static void Start(ConfigFile config)
    {
        try
        {
            // Kept across toggles so one game process reports one instance id.
            s_session ??= SessionId.New();
            var set = new MetricSet(Clock.UnixNanos(), 64);
            var metrics = new ChestNetworkMetrics(set);

            var configured = Environment.GetEnvironmentVariable("CHESTNETWORK_TELEMETRY_ENDPOINT");
            var interval = TelemetryEndpoint.Interval(
                Environment.GetEnvironmentVariable("CHESTNETWORK_TELEMETRY_INTERVAL"));
            var exporter = new TelemetryExporter(
                set, () => s_resource, ScopeName, "1.0.2",
                new HttpTransport(
                    TelemetryEndpoint.Resolve(configured),
                    RequestTimeout, "ChestNetwork/1.0.2"),
                Clock.UnixNanos, interval, 3);

            metrics.Attach(exporter);

            // Resource is built here directly because RefreshResource returns early until
            // s_exporter is set.
            s_resource = BuildResource();
            s_exporter = exporter;
            s_metrics = metrics;
            RecordSettings(config);

            // Another toggle, or a fault inside RecordSettings, can have won
            // the race while this enabled exporter was being assembled.
            if (ReferenceEquals(s_exporter, exporter)) exporter.Start();
            else return;

            // The endpoint is logged only when the environment variable overrides it.
            if (!string.IsNullOrWhiteSpace(configured))
                ChestNetworkPlugin.Log.LogInfo(
                    $"Telemetry to {TelemetryEndpoint.Resolve(configured)} every {interval.TotalSeconds} s (development endpoint).");
        }
        catch (Exception) { Fail(); }
    }

    static void Stop(TimeSpan wait, bool sendLast)
    {
        // The statics are nulled before the exporter is touched, so concurrent Record calls see
        // telemetry as off immediately. Clearing RequestedAt stops a request sent before a toggle
        // from timing against a grant after it.
        var exporter = s_exporter;
        s_exporter = null;
        s_metrics = null;
        RequestedAt.Clear();
        try
        {
            // Exceptions are swallowed here so that Fail, which calls Stop, cannot recurse into
            // itself.
            if (sendLast) exporter?.Stop(wait);
            else exporter?.Abandon();
        }
        catch (Exception) { }
    }

    // Disables rather than retrying so a broken SDK costs one failed attempt.
    static void Fail()
    {
        // Set before Stop so a concurrent Apply cannot restart the broken exporter.
        s_failed = true;
        Stop(TimeSpan.Zero, sendLast: false);
    }

    static KeyValuePair<string, string> Pair(string key, string value) => new(key, value);

    static string Role()
    {
        var znet = ZNet.instance;
        var present = znet != null;
        // The present guard keeps the ZNet calls off a null instance; ZNet.IsOpenServer is static
        // and needs no guard.
        return ChestNetworkMetrics.Role(present, present && znet.IsDedicated(), present && znet.IsServer(),
            ZNet.IsOpenServer());
    }

    // Only servers count; a listen server adds its own player, a dedicated
    // server counts its peers only.
    static string Players()
    {
        var znet = ZNet.instance;
        if (znet == null) return Buckets.Players(0);
        if (!znet.IsServer()) return "unknown";
        // A listen server with 3 peers buckets 4 players, and a dedicated server with 3 peers
        // buckets 3. Clients report "unknown", and with no ZNet instance the count is 0.
        return Buckets.Players(znet.GetPeerConnections() + (znet.IsDedicated() ? 0 : 1));
    }

    /// <summary>
    /// Families outside these three report "other".
    /// </summary>
    static string OsType() => UnityEngine.SystemInfo.operatingSystemFamily switch
    {
        OperatingSystemFamily.Windows => "windows",
        OperatingSystemFamily.Linux => "linux",
        OperatingSystemFamily.MacOSX => "macos",
        _ => "other",
    };
}
