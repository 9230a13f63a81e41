/*
 * Coordinates ownership handover of registered containers and machines, keyed by ZDO uid string.
 * RequestOwnership claims an unowned object directly; otherwise it sends a rate-limited request
 * RPC to the current owner. The owner's OnRequest asks OwnershipGrantPolicy. On a grant it pushes
 * the ZDO to the requester, hands over ownership and replies with the data revision. The
 * requester's OnResponse records the grant in the tracker, and Tick then waits in
 * SyncGrantedObjects until that revision is local, reloading the object before IsCommittable turns
 * true. Grants whose data never arrives are settled after DataTimeout, and reservations shape how
 * soon a granted object can be lent on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core;
using ChestNetwork.Core.Multiplayer;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Consumption;
using ChestNetwork.Plugin.Net;
using ChestNetwork.Plugin.Patches;
using ChestNetwork.Plugin.Telemetry;
using ChestNetwork.Telemetry;

namespace ChestNetwork.Plugin.Ownership;

/// <summary>Valheim lets only one client at a time simulate each ZNetView/ZDO. When inventory changes, the owner saves and Valheim distributes it.</summary>
///
/// <remarks>
/// Valheim only lets one client simulate each ZDO. A client must not modify an object it does not
/// own, so ChestNetwork mutates nothing until the current owner grants ownership and the granted
/// data revision arrives locally.
/// </remarks>
internal static class OwnershipCoordinator
{
    private const string RequestRpc = "ChestNetwork_RequestOwnership";
    private const string ResponseRpc = "ChestNetwork_OwnershipResponse";
    /// <summary>
    /// All durations are seconds of Unity's Time.time, which Now returns.
    /// </summary>
    private const double RequestTimeout = 3;
    private const double RetryDelay = 4;
    private const double ReservationDuration = 2;
    private const double IntentInterval = 0.25;
    public const double HeldRetryDelay = 2.25;
    /// <summary>Upper bound on the wait for data already ordered by the server; after this, the grant is withdrawn locally.</summary>
    private const double DataTimeout = 10;
    /// <summary>
    /// Per-object request, grant and awaited-revision state, built with the three timeouts above.
    /// </summary>
    private static readonly OwnershipTracker Tracker = new(RequestTimeout, RetryDelay, DataTimeout);

    private static double Now => UnityEngine.Time.time;

    /// <summary>
    /// Expiry time per object id; OnRequest passes it to the grant policy together with Now.
    /// </summary>
    private static readonly Dictionary<string, double> ReservedUntil = [];
    /// <summary>
    /// Only the player reservations made by Reserve, kept apart so Release can restore a player's
    /// expiry after a background order lets go.
    /// </summary>
    private static readonly Dictionary<string, double> ActionReservedUntil = [];
    /// <summary>
    /// Ids whose pending request came from the background lane; Release frees only these.
    /// </summary>
    private static readonly HashSet<string> BackgroundRequested = [];
    private static readonly Dictionary<string, Shared> Registered = [];
    /// <summary>
    /// Who handed each grant over, so an expired grant can be returned to that owner.
    /// </summary>
    private static readonly Dictionary<string, long> GrantedBy = [];
    /// <summary>
    /// Unity instance ids, so each view is registered and its RPCs bound at most once.
    /// </summary>
    private static readonly HashSet<int> RegisteredViews = [];
    /// <summary>
    /// NaN never equals Now, so the first SettleExpiredGrants call always runs.
    /// </summary>
    private static double s_nextIntentTick, s_settledAt = double.NaN;

    public static string IdOf(ZNetView view) => view.GetZDO().m_uid.ToString();

    public static void RegisterContainer(Container container)
    {
        // A container counts as in use while open here or shown in the inventory GUI. Access
        // follows privacy rules, and Load reloads the inventory once granted data arrives.
        Register(container.m_nview, "container",
            () => GameSnapshots.IsInUseHere(container)
                || (InventoryGui.instance != null && InventoryGui.instance.m_currentContainer == container),
            playerId => GameSnapshots.HasPrivacyAccess(container, playerId), container.Load);
    }

    /// <summary>A piece without privacy checks: anyone may request it, and it counts as in use only when isInUse says so.</summary>
    public static void RegisterMachine(ZNetView view, Func<bool> isInUse = null)
        => Register(view, "machine", isInUse ?? (() => false), _ => true, null);

    /// <summary>An object can be drawn on a client before its owner arrives, so nobody may modify it while it's unowned.</summary>
    public static bool IsCommittable(ZNetView view)
    {
        SettleExpiredGrants();
        // Owning the ZDO is not enough; the tracker must also consider the id usable, so a grant
        // still awaiting its data revision does not count.
        return view != null && view.IsValid() && view.IsOwner() && Tracker.IsUsableWhenOwned(IdOf(view), Now);
    }

    /// <summary>Before our own modification: reload the inventory from the object's current data.</summary>
    public static bool PrepareForCommit(Container container)
    {
        if (!IsCommittable(container.m_nview)) return false;
        // Reloading replaces any older local inventory with the ZDO's data, so the change applies
        // over the latest revision.
        container.Load();
        return true;
    }

    public static bool IsUnavailable(ZNetView view) => IsUnavailable(IdOf(view));

    public static bool IsUnavailable(string id)
        => Tracker.StateOf(id, Now) == OwnershipState.NoCoordinator;

    /// <summary>Keep the background bot from starting a move on an object that a player is about to take.</summary>
    public static void Reserve(IEnumerable<string> ids)
    {
        foreach (string id in ids)
        {
            // Both expiries move together; with Now at 100, each becomes 102.
            ReservedUntil[id] = ActionReservedUntil[id] = Now + ReservationDuration;
        }
    }

    /// <summary>An order with nothing to deliver frees what it had only for itself; another's survives.</summary>
    public static void Release(IEnumerable<string> ids)
    {
        foreach (string id in ids)
        {
            // Ids the background lane never requested, or that a player request took over, are
            // left alone.
            if (!BackgroundRequested.Remove(id)) continue;

            // A live player reservation survives: with the player's expiry at 105 and Now at 104,
            // ReservedUntil goes back to 105 instead of being dropped.
            if (ActionReservedUntil.TryGetValue(id, out double until) && until > Now)
            {
                ReservedUntil[id] = until;
            }
            else
            {
                ReservedUntil.Remove(id);
            }
        }
    }

    /// <summary>A transaction already under way doesn't wait for the background bot's request.</summary>
    public static void RequestOwnership(ZNetView view, Player player, ActionLane lane, double? retryDelay = null)
    {
        if (view == null || !view.IsValid()) return;
        // A player request takes over the object, so a later background Release must not free its
        // reservation.
        if (lane == ActionLane.Player) BackgroundRequested.Remove(IdOf(view));

        if (view.IsOwner()) return;

        // Nobody owns the object: take it directly.
        if (!view.GetZDO().HasOwner())
        {
            // A direct claim bypasses the tracker, so no grant or data wait follows.
            view.ClaimOwnership();
            ModTelemetry.Record(0, (metrics, _) => metrics.OwnershipRequests.Add(1, "claimed"));
            ChestNetworkPlugin.Log.LogInfo($"Ownership claimed (no owner): {Describe(view)}.");
            return;
        }

        // The tracker decides whether a request may go out now, using the caller's retry delay or
        // its own. A false result sends nothing.
        if (retryDelay.HasValue
            ? Tracker.TryBeginRequest(IdOf(view), Now, retryDelay.Value)
            : Tracker.TryBeginRequest(IdOf(view), Now))
        {
            if (lane == ActionLane.Background) BackgroundRequested.Add(IdOf(view));
            // The local player's ID goes with the request so the owner can check access against
            // it.
            view.InvokeRPC(RequestRpc, player.GetPlayerID());
            ModTelemetry.OwnershipRequested(IdOf(view));
            ChestNetworkPlugin.Log.LogInfo(
                $"Ownership requested: {Describe(view)}, owner {view.GetZDO().GetOwner()}.");
        }
    }

    public static void Tick()
    {
        // Nothing runs while features are off, for example on a client whose server lacks a
        // compatible plugin.
        if (!NetworkSession.FeaturesEnabled) return;

        // Data arrival is checked on every call, but the work below runs at most every 0.25 s; a
        // tick at 10.1 defers the next one to 10.35.
        SyncGrantedObjects();
        if (Now < s_nextIntentTick) return;
        s_nextIntentTick = Now + IntentInterval;

        PruneReservations();
        ReportUnanswered();

        Player player = Player.m_localPlayer;
        if (player != null) PrepareIntent(player);
    }

    private static void Register(
        ZNetView view, string kind, Func<bool> isInUse, Func<long, bool> hasAccess, Action onSynced)
    {
        // Views without a ZDO, and views already registered, are skipped so RPC handlers are never
        // bound twice.
        if (view == null || view.GetZDO() == null || !RegisteredViews.Add(view.GetInstanceID()))
        {
            return;
        }

        var shared = new Shared(view, kind, isInUse, hasAccess, onSynced);
        Registered[IdOf(view)] = shared;
        // The handlers capture this Shared, so each message is matched to its own view.
        view.Register<long>(RequestRpc, (sender, playerId) => OnRequest(shared, sender, playerId));
        view.Register<bool, uint>(ResponseRpc,
            (sender, granted, revision) => OnResponse(shared, sender, granted, revision));
    }

    /// <summary>
    /// Bundles what the RPC handlers need per object: the view, a kind label for telemetry, and the
    /// in-use, access and after-sync callbacks.
    /// </summary>
    private sealed class Shared(
        ZNetView view, string kind, Func<bool> isInUse, Func<long, bool> hasAccess, Action onSynced)
    {
        public ZNetView View { get; } = view;
        public string Kind { get; } = kind;
        public Func<bool> IsInUse { get; } = isInUse;
        public Func<long, bool> HasAccess { get; } = hasAccess;
        public Action OnSynced { get; } = onSynced;
    }

    /// <summary>Anticipates the transaction from the player's intent, before any click commits.</summary>
    private static void PrepareIntent(Player player)
    {
        IReadOnlyList<Requirement> needs = ActionIntent.Current(player);
        if (needs.Count <= 0) return;

        // The flag is true while the player is placing or a craft timer runs.
        new ConsumeAction(player, needs).Anticipate(player.InPlaceMode() || CraftRunning());
    }

    /// <summary>
    /// A negative craft timer means no craft is counting down.
    /// </summary>
    private static bool CraftRunning() => InventoryGui.instance != null && InventoryGui.instance.m_craftTimer >= 0;

    /// <summary>A crafting or building action is imminent: a grant then can't end up withdrawn for nothing.</summary>
    private static bool UsesSoon()
    {
        if (NetworkTransaction.IsWaiting(ActionLane.Player) || NetworkTransaction.IsWaiting(ActionLane.Background))
        {
            return true;
        }

        Player player = Player.m_localPlayer;
        return player != null && (player.InPlaceMode() || CraftRunning());
    }

    /// <summary>Lend it only from an open container and only to someone with access: otherwise any client could keep inventories.</summary>
    private static void OnRequest(Shared shared, long sender, long playerId)
    {
        ZNetView view = shared.View;
        // A request can arrive after the view was destroyed.
        if (view == null || !view.IsValid()) return;

        // Expired grants are resolved first so the policy sees current tracker state.
        SettleExpiredGrants();

        string id = IdOf(view);
        ReservedUntil.TryGetValue(id, out double until);
        GrantDecision decision = OwnershipGrantPolicy.Decide(
            view.IsOwner(),
            shared.IsInUse() || Tracker.StateOf(id, Now) == OwnershipState.Ready,
            shared.HasAccess(playerId),
            until,
            Now,
            UsesSoon(),
            CraftHoldPatch.HeldNeeds(id),
            Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0,
            playerId);

        ModTelemetry.Record(decision,
            (metrics, served) => metrics.OwnershipServed.Add(1, ChestNetworkMetrics.Label(served)));

        if (decision != GrantDecision.Grant)
        {
            // A refusal carries revision 0, and OnResponse does not read the revision on that
            // path.
            view.InvokeRPC(sender, ResponseRpc, false, 0u);
            ChestNetworkPlugin.Log.LogInfo(
                $"Ownership of {Describe(view)} refused to player {playerId}: {decision}.");
            return;
        }

        ZDO zdo = view.GetZDO();
        // The ZDO is pushed to the requester before ownership changes, so the data it will wait
        // for is already on its way.
        ZDOMan.instance.ForceSendZDO(sender, zdo.m_uid);
        zdo.SetOwner(sender);
        // Having given the object away, this side drops its grant, reservation and background
        // state for the id.
        Forget(id);
        ReservedUntil.Remove(id);
        ActionReservedUntil.Remove(id);
        BackgroundRequested.Remove(id);

        // The revision tells the client whether the data it has locally is the version it'll be modified over.
        view.InvokeRPC(sender, ResponseRpc, true, zdo.DataRevision);

        ChestNetworkPlugin.Log.LogInfo(
            $"Ownership of {Describe(view)} handed to player {playerId} (data revision {zdo.DataRevision}).");
        NetworkContext.Invalidate();
    }

    private static void OnResponse(Shared shared, long sender, bool granted, uint revision)
    {
        if (shared.View == null || !shared.View.IsValid()) return;

        string id = IdOf(shared.View);
        if (granted)
        {
            // A grant only starts the wait for this revision; nothing may be modified until
            // SyncGrantedObjects sees it locally.
            Tracker.OnGranted(id, revision, Now);
            // The granter is kept so SettleExpired can hand ownership back to it.
            GrantedBy[id] = sender;
            ModTelemetry.Record(0, (metrics, _) => metrics.OwnershipRequests.Add(1, "granted"));
            ChestNetworkPlugin.Log.LogInfo(
                $"Ownership of {Describe(shared.View)} granted, awaiting data revision {revision}.");
        }
        else
        {
            Tracker.OnDenied(id, Now);
            ModTelemetry.OwnershipAbandoned(id);
            ModTelemetry.Record(0, (metrics, _) => metrics.OwnershipRequests.Add(1, "refused"));
            ChestNetworkPlugin.Log.LogInfo($"Ownership of {Describe(shared.View)} refused.");
        }

        NetworkContext.Invalidate();
    }

    /// <summary>Enables ownership-only actions once the granted inventory has arrived.</summary>
    private static void SyncGrantedObjects()
    {
        SettleExpiredGrants();

        foreach (string id in Tracker.AwaitingData())
        {
            // Ids whose view vanished stop being awaited.
            if (!Registered.TryGetValue(id, out Shared shared) || shared.View == null || !shared.View.IsValid())
            {
                Forget(id);
                continue;
            }

            ZNetView view = shared.View;
            // The ownership change may not have arrived yet, so the id stays awaited.
            if (!view.IsOwner()) continue;

            uint data = view.GetZDO().DataRevision;
            // The granted revision must have arrived locally before any change is applied to it.
            if (Tracker.OnDataRevision(id, data))
            {
                MarkSynced(shared, id, $"data received (revision {data})");
            }
        }

        PruneUnloaded();
    }

    /// <summary>The finite wait ends in success, explicit abandonment or explicit re-evaluation: not forever.</summary>
    private static void SettleExpiredGrants()
    {
        // Time.time is constant within a frame, so repeated calls in one frame settle only once.
        if (Now == s_settledAt) return;

        s_settledAt = Now;
        foreach (ExpiredGrant expired in Tracker.TakeExpired(Now))
        {
            SettleExpired(expired);
        }
    }

    private static void SettleExpired(ExpiredGrant expired)
    {
        string id = expired.ContainerId;
        Registered.TryGetValue(id, out Shared shared);
        // The granter is read and removed before any branch runs.
        GrantedBy.TryGetValue(id, out long grantedBy);
        GrantedBy.Remove(id);

        ZNetView view = shared?.View;
        bool viewValid = view != null && view.IsValid();
        bool owner = viewValid && view.IsOwner();
        // When this side is not the owner, the local revision is reported as 0.
        uint localRevision = owner ? view.GetZDO().DataRevision : 0u;
        string description = viewValid ? Describe(view) : id;
        ExpiredGrantAction action =
            ExpiredGrantPolicy.Decide(owner, localRevision, expired.GrantedRevision);

        ModTelemetry.Record(action,
            (metrics, decided) => metrics.DataTimeouts.Add(1, ChestNetworkMetrics.Label(decided)));
        if (action != ExpiredGrantAction.MarkSynced) ModTelemetry.OwnershipAbandoned(id);

        switch (action)
        {
            case ExpiredGrantAction.MarkSynced:
                MarkSynced(shared, id, $"data received at the timeout (revision {localRevision})");
                break;

            case ExpiredGrantAction.ReturnOwnership:
                // Local state is older than the server's. Applying a modification to it could erase
                // items transferred in the missing version, so the grant is withdrawn instead.
                view.GetZDO().SetOwner(grantedBy);
                Tracker.OnDenied(id, Now);
                ChestNetworkPlugin.Log.LogWarning(
                    $"Ownership of {description}: data revision {expired.GrantedRevision} not received after " +
                    $"{DataTimeout} s (local revision {localRevision}); handed back to {grantedBy}, not used.");
                NetworkContext.Invalidate();
                break;

            default:
                ChestNetworkPlugin.Log.LogWarning(
                    $"Ownership of {description}: not received after {DataTimeout} s (data revision " +
                    $"{expired.GrantedRevision}); no longer awaited.");
                break;
        }
    }

    private static void MarkSynced(Shared shared, string id, string detail)
    {
        ChestNetworkPlugin.Log.LogInfo($"Ownership of {Describe(shared.View)}: {detail}.");
        GrantedBy.Remove(id);
        ModTelemetry.OwnershipAcquired(id, shared.Kind);
        // Containers reload their inventory from the granted data here; machines register no
        // callback.
        shared.OnSynced?.Invoke();
        // A fresh grant is reserved for 2 s, and OnRequest passes that expiry to the grant policy;
        // synced at 50, the object is reserved until 52.
        ReservedUntil[id] = Now + ReservationDuration;
        NetworkContext.Invalidate();
    }

    private static void ReportUnanswered()
    {
        // Without telemetry, unanswered requests are neither taken from the tracker nor reported.
        if (!ModTelemetry.IsOn) return;

        foreach (string id in Tracker.TakeUnanswered(Now))
        {
            ModTelemetry.Record(0, (metrics, _) => metrics.OwnershipRequests.Add(1, "unanswered"));
            ChestNetworkPlugin.Log.LogInfo(
                $"Ownership request for {id} unanswered after {RequestTimeout} s.");
        }
    }

    private static void Forget(string id)
    {
        Tracker.Forget(id);
        GrantedBy.Remove(id);
        ModTelemetry.OwnershipAbandoned(id);
    }

    private static string Describe(ZNetView view) => $"{view.name} {IdOf(view)}";

    private static void PruneReservations()
    {
        // Keys are copied with ToList because removing from a dictionary while enumerating it
        // throws.
        foreach (string id in ReservedUntil.Where(entry => entry.Value <= Now).Select(entry => entry.Key).ToList())
        {
            ReservedUntil.Remove(id);
        }

        foreach (string id in ActionReservedUntil.Where(entry => entry.Value <= Now)
                     .Select(entry => entry.Key).ToList())
        {
            ActionReservedUntil.Remove(id);
        }
    }

    private static void PruneUnloaded()
    {
        // Pruning waits until 256 objects are registered, and then runs on one frame in 300.
        if (Registered.Count < 256 || UnityEngine.Time.frameCount % 300 != 0) return;

        // Destroyed Unity objects compare equal to null, so their entries go together with any
        // background flag.
        foreach (string id in Registered.Where(entry => entry.Value.View == null || !entry.Value.View.IsValid())
                     .Select(entry => entry.Key).ToList())
        {
            Registered.Remove(id);
            BackgroundRequested.Remove(id);
        }
    }
}
