using System;
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core.Multiplayer;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Net;
using ChestNetwork.Plugin.Telemetry;
using ChestNetwork.Telemetry;
using UnityEngine;

namespace ChestNetwork.Plugin.Ownership;

/// <summary>
/// Which client owns an object's data changes the server's broadcast mode --
/// to the point that a client who does not hold it cannot even compare it (see
/// <see cref="OwnershipTracker"/>). The client therefore has to ask for the
/// data once, then hold onto it while it is in use.
/// </summary>
internal static class OwnershipCoordinator
{
    /// <summary>
    /// Both sides register and invoke this per-object RPC under the same name, so the string must
    /// match across versions.
    /// </summary>
    public const string RequestRpc = "ChestNetwork_RequestOwnership";
    private const string ResponseRpc = "ChestNetwork_OwnershipResponse";

    /// <summary>
    /// Seconds on the Time.time clock. These are handed to the tracker, which applies them to each
    /// object id.
    /// </summary>
    private const double RequestTimeout = 3.0;
    private const double RetryDelay = 4.0;
    /// <summary>
    /// A reservation made at Now = 10.0 counts until 12.0 and is pruned on the first tick at or
    /// after 12.0.
    /// </summary>
    private const double ReservationDuration = 2.0;
    /// <summary>
    /// Only pruning and unanswered-request reporting are throttled to this interval. Granted
    /// objects are checked on every Tick.
    /// </summary>
    private const double TickInterval = 0.25;
    private const double DataTimeout = 10.0;

    private static readonly OwnershipTracker Tracker = new(RequestTimeout, RetryDelay, DataTimeout);
    // Read on the client (what this client has just granted away) and on the
    // server (a local arrival draws it back). Never rewritten server-side from
    // a response, so concurrent arrivals cannot leak stale reservations.
    private static readonly Dictionary<string, double> ReservedUntil = new();
    /// <summary>
    /// Keyed by the ZDO uid string. Entries for dead views are dropped only by PruneUnloaded.
    /// </summary>
    private static readonly Dictionary<string, Shared> Registered = new();
    private static readonly Dictionary<string, long> GrantedBy = new();
    /// <summary>
    /// Keyed by Unity instance id, so calling RegisterMachine twice on one component does not
    /// register its RPC handlers twice.
    /// </summary>
    private static readonly HashSet<int> RegisteredViews = new();
    private static double s_nextTick;
    /// <summary>
    /// NaN never equals Time.time, so the very first SettleExpiredGrants call always runs.
    /// </summary>
    private static double s_settledAt = double.NaN;

    /// <summary>
    /// Time.time does not change within a frame, which is what lets SettleExpiredGrants run at most
    /// once per frame.
    /// </summary>
    private static double Now => Time.time;

    /// <summary>
    /// This id is the key in every dictionary here and in the tracker. The view must still have a
    /// ZDO.
    /// </summary>
    public static string IdOf(ZNetView view) => view.GetZDO().m_uid.ToString();

    // ------------------------------------------------------------ server side

    /// <summary>
    /// <paramref name="isInUse"/> is consulted at the moment of the request, not
    /// when the object is loaded: its container is opened only afterwards.
    /// </summary>
    public static void RegisterMachine(ZNetView view, Func<bool>? isInUse = null)
    {
        // Returns without effect for a destroyed view, a view without a ZDO, or a component
        // already registered.
        if (view == null || view.GetZDO() == null || !RegisteredViews.Add(view.GetInstanceID())) return;

        // With no in-use check supplied, the object never counts as in use.
        var shared = new Shared(view, isInUse ?? (() => false));
        // A later registration for the same uid, such as a reloaded view, replaces the earlier
        // entry.
        Registered[IdOf(view)] = shared;
        view.Register<long>(RequestRpc, (sender, playerId) => OnRequest(shared, sender, playerId));
        view.Register<bool, uint>(ResponseRpc,
            (sender, granted, revision) => OnResponse(shared, sender, granted, revision));
    }

    /// <summary>
    /// A transaction takes the full set locked and committed together, or not at
    /// all. Granting ownership of one object because it is loaded does not
    /// satisfy that: another player may be taking those bars out of a second
    /// generator at that moment, and what we see of their chest is what they are
    /// carrying. Requesting it answers another question -- whether it is free --
    /// and grabs it even though nothing here wants it. That is the trap this
    /// replaces.
    ///
    /// A set counts as owned once the request has been answered and its data
    /// has arrived, so the importer knows exactly what will be committed back.
    /// </summary>
    public static bool IsCommittable(ZNetView view)
    {
        // Expired grants are settled first, so a grant past its deadline cannot make the object
        // look committable.
        SettleExpiredGrants();
        return view != null
            && view.IsValid()
            && view.IsOwner()
            && Tracker.IsUsableWhenOwned(IdOf(view), Now);
    }

    public static bool IsUnavailable(ZNetView view) =>
        Tracker.StateOf(IdOf(view), Now) == OwnershipState.Unavailable;

    public static bool IsUnavailable(string id) => Tracker.StateOf(id, Now) == OwnershipState.Unavailable;

    /// <summary>Before our own modification: reload the inventory from the object's current data.</summary>
    public static bool PrepareForCommit(Container container)
    {
        if (!IsCommittable(container.m_nview)) return false;
        container.Load();
        return true;
    }

    /// <summary>
    /// Keeps a set this client has just given up off its own collider. Until the
    /// server answers, the client still "exists" the machines locally, and would
    /// open their containers holding nothing. Answered up front too: this object
    /// is likely not loaded where the next arrival is being served.
    /// </summary>
    public static void Reserve(IEnumerable<string> ids)
    {
        // Calling this again moves the deadline to two seconds from the latest call.
        foreach (var Id in ids) ReservedUntil[Id] = Now + ReservationDuration;
    }

    // --------------------------------------------------------- client request

    /// <param name="view">A machine (<see cref="MachineJournal"/> is the client's eyes there) or a chest in multiplayer.</param>
    public static void RequestOwnership(ZNetView view, Player player)
    {
        // Nothing to request for an invalid view or one this client already owns.
        if (view == null || !view.IsValid()) return;
        if (view.IsOwner()) return;

        // The server deliberately takes neither ownership nor the broadcast of
        // anything it has not loaded -- that would tie far-away data to the
        // server being here. Claiming here is what makes the hand-back go
        // straight to the next player instead of passing through the server
        // first, when the engine had picked one before the server could object.
        if (!view.GetZDO().HasOwner())
        {
            // An ownerless ZDO is claimed directly, with no RPC and no tracker entry.
            view.ClaimOwnership();
            ModTelemetry.Record(0, (metrics, _) => metrics.OwnershipRequests.Add(1, "claimed"));
            ChestNetworkPlugin.Log.LogInfo($"Ownership claimed (no owner): {Describe(view)}.");
            return;
        }

        // When the tracker declines (for example, a request for this id is already under way or
        // cooling down), nothing is sent.
        if (!Tracker.TryBeginRequest(IdOf(view), Now)) return;

        // The player id travels only for the server's log lines. Ownership goes to the RPC sender.
        view.InvokeRPC(RequestRpc, player.GetPlayerID());
        ModTelemetry.OwnershipRequested(IdOf(view));
        ChestNetworkPlugin.Log.LogInfo($"Ownership requested: {Describe(view)}, owner {view.GetZDO().GetOwner()}.");
    }

    // -------------------------------------------------------------- both sides

    public static void Tick()
    {
        // Also the client's check that ownership of the objects reserved for a
        // transaction is actually OBTAINED before it commits them: not something
        // it asks for, so the 0.25 s cadence would answer too late.
        if (!NetworkSession.FeaturesEnabled) return;

        // Runs before the throttle, so a grant whose data has arrived becomes usable in the same
        // frame.
        SyncGrantedObjects();
        if (Now < s_nextTick) return;
        s_nextTick = Now + TickInterval;

        PruneReservations();
        ReportUnanswered();
    }

    /// <summary>What this client itself has just written. Re-open that menu and
    /// the window still shows what it held -- not yet what was saved.</summary>
    private static bool CraftRunning() =>
        InventoryGui.instance != null && InventoryGui.instance.m_craftTimer >= 0f;

    /// <summary>
    /// Whether this client is about to move something itself. If it is, the
    /// server's answer stopped mattering: refusing only costs a transaction's
    /// worth of retries. Placing an object is committed the
    /// moment it is built, so a busy client could take it away from the server
    /// again before the dwell elapsed.
    /// </summary>
    private static bool UsesSoon()
    {
        if (NetworkTransaction.IsWaiting) return true;
        var player = Player.m_localPlayer;
        return player != null && (player.InPlaceMode() || CraftRunning());
    }

    // ------------------------------------------------------------ server side

    private static void OnRequest(Shared shared, long sender, long playerId)
    {
        var view = shared.View;
        if (view == null || !view.IsValid()) return;

        SettleExpiredGrants();
        var id = IdOf(view);
        // An absent entry leaves reservedUntil at 0, which is never later than Time.time, so the
        // object is not reserved.
        ReservedUntil.TryGetValue(id, out var reservedUntil);

        // A client still deciding what it wants cannot be served at once: it
        // would take the intact set and stop there, with a fee on top.
        // The next tick hands it over after a breath -- long enough for a
        // shelf's accept-or-refuse decision, far less than a second.
        var decision = OwnershipGrantPolicy.Decide(
            view.IsOwner(),
            shared.IsInUse.Invoke() || Tracker.StateOf(id, Now) == OwnershipState.AwaitingData || EngagedForTheServer(sender, view),
            true,
            reservedUntil,
            Now
            , UsesSoon());

        ModTelemetry.Record(decision, (metrics, served) =>
            metrics.OwnershipServed.Add(1, ChestNetworkMetrics.Label(served)));

        // Every refusal sends revision 0. The client ignores the revision on refusal.
        if (decision != GrantDecision.Grant)
        {
            view.InvokeRPC(sender, ResponseRpc, false, 0u);
            ChestNetworkPlugin.Log.LogInfo($"Ownership of {Describe(view)} refused to player {playerId}: {decision}.");
            return;
        }

        var zdo = view.GetZDO();
        // Send first, then hand over -- ZDOMan's method order.
        ZDOMan.instance.ForceSendZDO(sender, zdo.m_uid);
        // Ownership goes to the RPC sender, not to playerId.
        zdo.SetOwner(sender);

        // This side no longer owns the object, so its own tracking and reservation for it end
        // here.
        Forget(id);
        ReservedUntil.Remove(id);
        // The client keeps the grant open until its copy of the ZDO reaches this revision (see
        // SyncGrantedObjects).
        view.InvokeRPC(sender, ResponseRpc, true, zdo.DataRevision);

        // The handover changes who is broadcast -- see GrantDecision's whole point.
        ChestNetworkPlugin.Log.LogInfo(
            $"Ownership of {Describe(view)} handed to player {playerId} (data revision {zdo.DataRevision}).");
        NetworkContext.Invalidate();
    }

    /// <summary>
    /// Whether the asker is this machine's peer with a transaction on it. Not a
    /// tick from the user: the file is being relayed, and stopping the relay
    /// would break it where an ordinary close does not.
    /// </summary>
    private static bool EngagedForTheServer(long sender, ZNetView view)
    {
        // With no ZNet instance or no server peer, the asker is never treated as engaged.
        var peer = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
        return peer != null && peer.m_uid == sender && NetworkTransaction.Engaged.Contains(view);
    }

    // ------------------------------------------------------------ client side

    private static void OnResponse(Shared shared, long sender, bool granted, uint revision)
    {
        if (shared.View == null || !shared.View.IsValid()) return;

        var id = IdOf(shared.View);
        if (granted)
        {
            // The granting peer is stored below so that SettleExpired can hand the object back to
            // it if the data never arrives.
            Tracker.OnGranted(id, revision, Now);
            // Only the machines' handover to this player vanishes here -- the
            // chests' layout was committed separately (ItemsChangedPatches.
            // LocalClose) and the server does not know it. Dropping that owner
            // too would hand the area straight to the next request.
            GrantedBy[id] = sender;
            ModTelemetry.Record(0, (metrics, _) => metrics.OwnershipRequests.Add(1, "granted"));
            ChestNetworkPlugin.Log.LogInfo($"Ownership of {Describe(shared.View)} granted, awaiting data revision {revision}.");
        }
        else
        {
            Tracker.OnDenied(id, Now);
            // The transaction gives the object up here exactly as the server
            // abandons it, so this side's own dwell has to stop with it.
            ModTelemetry.OwnershipAbandoned(id);
            ModTelemetry.Record(0, (metrics, _) => metrics.OwnershipRequests.Add(1, "refused"));
            ChestNetworkPlugin.Log.LogInfo($"Ownership of {Describe(shared.View)} refused.");
        }

        NetworkContext.Invalidate();
    }

    /// <summary>
    /// A grant carries the revision to hold out for; the broadcast of the data
    /// it accompanies can arrive before the response does. Checked every tick
    /// rather than only when something arrives: otherwise a key change followed
    /// by nothing would wait out the whole timeout for data already here.
    /// </summary>
    private static void SyncGrantedObjects()
    {
        SettleExpiredGrants();

        foreach (var id in Tracker.AwaitingData())
        {
            // A grant whose view has gone can never be confirmed, so it is dropped instead of left
            // to time out.
            if (!Registered.TryGetValue(id, out var shared) || shared.View == null || !shared.View.IsValid())
            {
                Forget(id);
                continue;
            }

            var view = shared.View;
            // The data revision is compared only once ownership has actually reached this client.
            if (!view.IsOwner()) continue;

            var revision = view.GetZDO().DataRevision;
            // The tracker decides whether this revision satisfies the grant. When it does, the
            // object becomes usable.
            if (Tracker.OnDataRevision(id, revision))
                MarkSynced(shared, id, $"data received (revision {revision})");
        }

        PruneUnloaded();
    }

    /// <summary>
    /// Runs on both sides, before anything else reads the ownership state: the
    /// client's own checks would otherwise answer from a grant that is nine
    /// seconds past its deadline.
    /// </summary>
    private static void SettleExpiredGrants()
    {
        // At most once per frame, however many callers reach this.
        if (Now == s_settledAt) return;
        s_settledAt = Now;

        foreach (var expired in Tracker.TakeExpired(Now))
            SettleExpired(expired);
    }

    /// <remarks>
    /// Deliberately not "re-request quietly": a refusal is what kept feeding the
    /// client who was disputing the same set, and a silent re-request
    /// names no client any longer. The set is given back to the server's own
    /// management -- which is what the player who owns it may be relying on --
    /// and a disputed set goes back to its last recognised state.
    /// </remarks>
    private static void SettleExpired(ExpiredGrant expired)
    {
        var id = expired.ContainerId;
        Registered.TryGetValue(id, out var shared);
        // grantedBy stays 0 when no grant was recorded. The entry is removed in every outcome.
        GrantedBy.TryGetValue(id, out var grantedBy);
        GrantedBy.Remove(id);

        var view = shared?.View;
        var valid = view != null && view.IsValid();
        var owned = valid && view!.IsOwner();
        // An object this client does not own is judged as holding revision 0.
        var held = owned ? view!.GetZDO().DataRevision : 0;
        var label = valid ? Describe(view!) : id;

        var outcome = ExpiredGrantPolicy.Decide(owned, held, expired.GrantedRevision);
        ModTelemetry.Record(outcome, (metrics, settled) =>
            metrics.DataTimeouts.Add(1, ChestNetworkMetrics.Label(settled)));

        // Only a set whose data did arrive is acquired (below); every other
        // settlement ends its dwell here.
        if (outcome != ExpiredGrantAction.Use) ModTelemetry.OwnershipAbandoned(id);

        switch (outcome)
        {
            case ExpiredGrantAction.Use:
                // The data was there, and the handback's broadcast reaches this
                // client like any other owner's -- a timeout only stops meaning
                // anything once the answer to the request has been WAITED for,
                // not merely once the mode says the request is unnecessary. The
                // set has to be usable: it is what the wait is actually for.
                MarkSynced(shared!, id, $"data received at the timeout (revision {held})");
                break;

            // Handed back, not left disputed: the set is this client's, and
            // marking it unavailable would keep the client's own menu resolving
            // the client's own data. The request's cooldown stands.
            case ExpiredGrantAction.HandBack:
                // Ownership returns to the peer that granted it.
                view!.GetZDO().SetOwner(grantedBy);
                Tracker.OnDenied(id, Now);
                ChestNetworkPlugin.Log.LogWarning(
                    $"Ownership of {label}: data revision {expired.GrantedRevision} not received after {DataTimeout} s " +
                    $"(local revision {held}); handed back to {grantedBy}, not used.");
                NetworkContext.Invalidate();
                break;

            // Nothing to restore: the handover happens only on arrival of the
            // data, so it was never made. Disputed: another player owns it,
            // usable again once a broadcast arrives.
            default:
                ChestNetworkPlugin.Log.LogWarning(
                    $"Ownership of {label}: not received after {DataTimeout} s (data revision {expired.GrantedRevision}); no longer awaited.");
                break;
        }
    }

    /// <summary>
    /// Leaving an object, whatever the reason, is reported AFTER the departure
    /// callback that might have restarted it: running long is pressure, not
    /// disruption.
    /// </summary>
    private static void MarkSynced(Shared shared, string id, string detail)
    {
        ChestNetworkPlugin.Log.LogInfo($"Ownership of {Describe(shared.View)}: {detail}.");
        // Once the data is here there is nothing to hand back, so the granting peer is forgotten.
        GrantedBy.Remove(id);
        ModTelemetry.OwnershipAcquired(id, "machine");
        // A set that is not in use leaves at once, which would put this
        // client's own state straight back; but this client has only just had
        // its say -- as ContainerClose ducking it already pushes it to.
        ReservedUntil[id] = Now + ReservationDuration;

        NetworkContext.Invalidate();
    }

    /// <summary>
    /// A request ignored by the server is otherwise invisible: nothing is
    /// deferred, so neither the transaction's own timeout nor any grant's
    /// carries a signal.
    /// </summary>
    private static void ReportUnanswered()
    {
        // With telemetry off, unanswered requests are left in the tracker rather than taken out.
        if (!ModTelemetry.IsOn) return;

        foreach (var id in Tracker.TakeUnanswered(Now))
        {
            ModTelemetry.Record(0, (metrics, _) => metrics.OwnershipRequests.Add(1, "unanswered"));
            ChestNetworkPlugin.Log.LogInfo($"Ownership request for {id} unanswered after {RequestTimeout} s.");
        }
    }

    private static void Forget(string id)
    {
        Tracker.Forget(id);
        GrantedBy.Remove(id);
        // The main exit from TakenAway: a grant the server will never answer, a
        // handover the data could not confirm, a set dropped for cause.
        ModTelemetry.OwnershipAbandoned(id);
    }

    private static string Describe(ZNetView view) => $"{view.name} {IdOf(view)}";

    // ---------------------------------------------------------- housekeeping

    private static void PruneReservations()
    {
        // Keys are copied with ToList, because a Dictionary cannot be changed while it is being
        // enumerated.
        foreach (var id in ReservedUntil.Where(entry => entry.Value <= Now).Select(entry => entry.Key).ToList())
            ReservedUntil.Remove(id);
    }

    private static void PruneUnloaded()
    {
        // Runs only when 256 or more objects are registered, and only on every 300th frame (about
        // every 5 s at 60 fps).
        if (Registered.Count < 256 || Time.frameCount % 300 != 0) return;

        // ZNetView is a MonoBehaviour: a destroyed one compares equal to null,
        // and one still alive may have lost its ZDO, so both are checked.
        foreach (var id in Registered.Where(entry => entry.Value.View == null || !entry.Value.View.IsValid())
                                     .Select(entry => entry.Key).ToList())
            Registered.Remove(id);
    }

    /// <summary>
    /// The RPC closures capture this instance, so the handlers and the Registered entry share the
    /// same view and in-use check.
    /// </summary>
    private sealed class Shared
    {
        public Shared(ZNetView view, Func<bool> isInUse)
        {
            View = view;
            IsInUse = isInUse;
        }

        public ZNetView View { get; }
        public Func<bool> IsInUse { get; }
    }
}
