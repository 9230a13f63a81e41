using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core;
using ChestNetwork.Core.Credit;
using ChestNetwork.Core.Filling;
using ChestNetwork.Plugin.Keeping;
using ChestNetwork.Plugin.Net;
using ChestNetwork.Plugin.Telemetry;
using HarmonyLib;
using UnityEngine;

namespace ChestNetwork.Plugin.Serving;

/// <summary>
/// Keeps fuelled machines topped up from the station network's chests.
///
/// <para>Machines near any peer are scanned, their fuel level watched, and the ones the
/// watch reports ready are refuelled: by the host itself when it owns the machine,
/// otherwise once the owner has handed the machine over, after which it is given back.
/// </para>
/// </summary>
internal static class ServerRefuel
{
    /// <summary>
    /// A scan runs at most once a second and a fuel read every half second. At most 8 hand-overs
    /// are awaited at once, each for up to 3 seconds. At most 2 asks start per frame.
    /// </summary>
    private const float ScanInterval = 1f;
    private const float WatchInterval = 0.5f;
    private const double HandOverTimeout = 3d;
    private const int MaxAwaited = 8;
    private const int AsksPerFrame = 2;

    private static readonly FuelWatch Watch = new();
    private static readonly RefuelQueue Queue = new();
    private static readonly RefuelHandOvers HandOvers = new(HandOverTimeout, MaxAwaited);
    private static float s_nextScan;
    private static float s_nextWatch;
    private static readonly List<ZDOID> Machines = new();
    /// <summary>
    /// Holds the exception type and message, so a repeating refuel failure is logged only once.
    /// </summary>
    private static readonly HashSet<string> Errors = new();

    /// <summary>Refuels done this session, for the diagnostic log.</summary>
    internal static int Done { get; private set; }

    /// <summary>Hand-overs not answered in time this session.</summary>
    internal static int Missed { get; private set; }

    /// <summary>While the network is kept and auto-refuel is enabled.</summary>
    private static bool IsOn => ChestKeeper.Keeps && NetworkSession.Config.AutoRefuel;

    /// <summary>
    /// One pass: expired hand-overs counted as missed, arrivals served, the machines scanned
    /// once a second, their fuel read every half second, and a few queued machines asked for
    /// per frame.
    /// </summary>
    public static void Tick()
    {
        if (!IsOn)
        {
            // Cleared only when something is held, so an idle, switched-off tick does nothing.
            // Done and Missed survive this.
            if (Machines.Count > 0 || Queue.Count > 0 || HandOvers.Count > 0)
            {
                Reset();
            }

            return;
        }

        foreach (string id in HandOvers.Expire(Time.time))
        {
            Missed++;
            ModTelemetry.Credit("server", "refuel_unanswered", 0);
            ChestNetworkPlugin.Log.LogInfo(
                $"Refuel of machine {id}: not handed over within {HandOverTimeout} s, missed.");
        }

        Arrivals();

        if (Time.time >= s_nextScan)
        {
            // The next deadline is set from now, not from the old deadline, so a late frame brings
            // no catch-up scans.
            s_nextScan = Time.time + ScanInterval;
            Scan();
        }

        if (Time.time >= s_nextWatch)
        {
            s_nextWatch = Time.time + WatchInterval;
            Look();
        }

        int asksLeft = AsksPerFrame;
        // Only asks that started something use up the per-frame allowance. Ids with nothing to do
        // are dropped from the queue without counting.
        while (asksLeft > 0 && HandOvers.HasRoom && Queue.TryDequeue(out string id))
        {
            if (Ask(id))
            {
                asksLeft--;
            }
        }
    }

    /// <summary>
    /// Every machine with fuel in the near zones around each peer's reference position, and
    /// the host's own unless it is dedicated. A machine with another owner is kept all the
    /// same: it is asked for by hand-over.
    /// </summary>
    private static void Scan()
    {
        // Peers' zones can overlap, so each machine is listed once.
        var seen = new HashSet<ZDOID>();
        var scratch = new List<ZDO>();
        var sim = ZNet.instance.GetSyncedSimulationDistance();

        Machines.Clear();
        var references = ZNet.instance.GetPeers().Select(peer => peer.GetRefPos());
        // A dedicated host scans only around its peers; otherwise its own reference position comes
        // first.
        var positions = ZNet.instance.IsDedicated()
            ? references
            : references.Prepend(ZNet.instance.GetReferencePosition());
        foreach (var reference in positions)
        {
            scratch.Clear();
            ZDOMan.instance.FindSectorObjects(
                ZoneSystem.GetZone(reference),
                new SimulationDistance(sim.NearSimulationDistance, 0, sim.IsClassic),
                scratch, null!);
            foreach (var zdo in scratch)
            {
                if (ZdoPieces.FuelOf(zdo) is not null && seen.Add(zdo.m_uid))
                {
                    Machines.Add(zdo.m_uid);
                }
            }
        }

        // Ordered by user ID, then ID, so the watch and queue see machines in a stable order from
        // scan to scan.
        Machines.Sort((a, b) => a.UserID == b.UserID ? a.ID.CompareTo(b.ID) : a.UserID.CompareTo(b.UserID));
        // Watch state for machines no longer found is dropped.
        Watch.KeepOnly(Machines.Select(id => id.ToString()));
    }

    /// <summary>Reads every machine's fuel level and queues the ones the watch reports ready.</summary>
    private static void Look()
    {
        foreach (var id in Machines)
        {
            var zdo = ZDOMan.instance.GetZDO(id);
            if (zdo is not null && Watch.Observe(id.ToString(), zdo.GetFloat(ZDOVars.s_fuel, 0)))
            {
                Queue.Enqueue(id.ToString());
            }
        }
    }

    /// <summary>
    /// True only when a refuel ran or a hand-over was requested.
    /// </summary>
    private static bool Ask(string id)
    {
        var zdoId = ServerChests.ParseId(id);
        var zdo = zdoId is { } known ? ZDOMan.instance.GetZDO(known) : null;
        var fuel = zdo is not null ? ZdoPieces.FuelOf(zdo) : null;
        long owner = zdo?.GetOwner() ?? 0;
        bool ours = owner == ZDOMan.GetSessionID();
        // A peer is only looked up for a machine owned by another session. An unowned machine,
        // with owner 0, has none.
        var peer = owner != 0 && !ours ? ZNet.instance.GetPeer(owner) : null;
        var route = zdo is not null && fuel is not null
            ? RefuelRoutes.Of(ours, ZNet.instance.IsDedicated(), peer is not null)
            : RefuelRoute.Nothing;
        // The host route plans for the local player; otherwise the planning player is the owning
        // peer's, or 0 when no peer is found.
        long holder = route == RefuelRoute.Host ? CreditPlayer.Local().PlayerId
            : peer is not null ? peer.m_playerID : 0;

        // Planned before asking, so no owner is asked to hand over a machine the chests cannot
        // fill. Refuel plans again, since the chests may have changed meanwhile.
        if (route == RefuelRoute.Nothing || Plan(zdo!, fuel!, holder).Plan.TotalInserted < 1)
        {
            return false;
        }

        if (route == RefuelRoute.Host)
        {
            Refuel(id, zdo!, holder, null);
        }
        else
        {
            // The owner is asked to hand the machine over; the refuel runs when it arrives.
            HandOvers.Ask(id, owner, Time.time);
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, zdo!.m_uid, "ChestNetwork_RequestOwnership", 0L);
        }

        return true;
    }

    /// <summary>
    /// Draws the planned fuel from the station network and adds it to the machine, handing
    /// the machine back to <paramref name="giveBackTo"/> afterwards when it was handed over.
    /// Null is the host's own refuel of a machine it owns.
    /// </summary>
    private static void Refuel(string id, ZDO zdo, long playerId, long? giveBackTo)
    {
        var fuel = ZdoPieces.FuelOf(zdo);
        if (fuel is null)
        {
            return;
        }

        try
        {
            // The level is read before drawing, so the added fuel is computed from it.
            float level = zdo.GetFloat(ZDOVars.s_fuel, 0);
            var (plan, network) = Plan(zdo, fuel, playerId);
            long moved = plan.TotalInserted > 0 ? CreditServer.Take(network, plan.Withdrawals).Values.Sum() : 0;
            if (moved > 0)
            {
                float newLevel = (float)fuel.Rule.Added(level, moved);
                zdo.Set(ZDOVars.s_fuel, newLevel);
                // The watch is given the new level so it does not report the machine ready again
                // at once.
                Watch.Observe(id, newLevel);
                Done++;
                ModTelemetry.Credit("server", "refuel", moved);
                ChestNetworkPlugin.Log.LogInfo(
                    $"Refuel of {fuel.Name} {id}: +{moved} {fuel.FuelItem}"
                    + $" ({level:0.##} -> {newLevel:0.##}), {(giveBackTo is null ? "the host's own" : $"handed back to peer {giveBackTo}")}.");
            }
        }
        catch (System.Exception e)
        {
            if (Errors.Add(e.GetType().Name + ": " + e.Message))
            {
                ChestNetworkPlugin.Log.LogError($"Refuel of machine {id} failed: {e}");
            }
        }
        finally
        {
            // Ownership goes back even if nothing moved or the refuel threw.
            if (giveBackTo is { } owner)
            {
                zdo.SetOwner(owner);
            }
        }
    }

    /// <summary>What the machine wants next, planned against the chests near it that are not being opened.</summary>
    private static (FillPlan Plan, ServerNetwork Network) Plan(
        ZDO zdo, ZdoPieces.FuelPrefab fuel, long playerId)
    {
        var config = NetworkSession.Config;
        var network = ServerSnapshots.Network(zdo.GetPosition(), playerId);
        // Chests being opened are skipped, and each chest's reserve is held back from what may be
        // drawn.
        var chests = network.Chests
            .Where(chest => !CreditServer.IsOpening(chest.Id))
            .Select(chest => chest with
            {
                Items = ChestReserve.Usable(chest.Items, config.ChestReserve),
            })
            .ToList();
        var settings = config.AutoRefuelSettings with { InventoryUse = InventoryUse.First };
        // Room is taken from the current fuel level, and only the machine's own fuel item is
        // allowed.
        var plan = new MachineFillPlanner(config, settings, false).Plan(
            fuel.Rule.Room(zdo.GetFloat(ZDOVars.s_fuel, 0)),
            [fuel.FuelItem],
            [], chests);
        return (plan, network);
    }

    private static void Reset()
    {
        Machines.Clear();
        Queue.Clear();
        HandOvers.Clear();
        Watch.Clear();
    }

    /// <summary>Cleared whenever a new network session starts.</summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
    private static class ResetOnNewSession
    {
        private static void Postfix()
        {
            Reset();
            // The counters reset only here, not in Reset, so switching refuel off keeps them for
            // the session.
            Done = 0;
            Missed = 0;
        }
    }

    /// <summary>
    /// A hand-over may complete when ZDO data arrives, so arrivals are checked then rather
    /// than at the next tick.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.RPC_ZDOData))]
    private static class ArrivalPatch
    {
        private static void Postfix()
        {
            if (HandOvers.Count > 0 && IsOn)
            {
                Arrivals();
            }
        }
    }

    /// <summary>Refuels the machines whose hand-over has arrived.</summary>
    private static void Arrivals()
    {
        if (HandOvers.Count == 0)
        {
            return;
        }

        // Iterated over a copy, so HandOvers can change while the loop runs.
        foreach (string id in HandOvers.Awaited.ToList())
        {
            var zdoId = ServerChests.ParseId(id);
            var zdo = zdoId is { } known ? ZDOMan.instance.GetZDO(known) : null;
            // Served only once this session owns the ZDO and the hand-over is still awaited.
            if (zdo is null || zdo.GetOwner() != ZDOMan.GetSessionID() || !HandOvers.Arrived(id, out long owner))
            {
                continue;
            }

            // The id from Arrived is the owner's session id. It finds the peer and is where the
            // machine is handed back, while chests are planned for the peer's player ID. If that
            // peer is gone, nothing is refuelled.
            var peer = ZNet.instance.GetPeer(owner);
            if (peer is not null)
            {
                Refuel(id, zdo, peer.m_playerID, owner);
            }
        }
    }
}

/// <summary>What the server plans against: the station network and the chests near the holder's position.</summary>
internal sealed class ServerNetwork
{
    public ServerNetwork(StationNetwork network, IReadOnlyList<ContainerSnapshot> chests)
    {
        Network = network;
        Chests = chests;
    }

    public StationNetwork Network { get; }

    public IReadOnlyList<ContainerSnapshot> Chests { get; }
}
