using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core;
using ChestNetwork.Core.Credit;
using ChestNetwork.Plugin.Consumption;
using ChestNetwork.Plugin.Net;
using ChestNetwork.Plugin.Ownership;
using UnityEngine;

namespace ChestNetwork.Plugin.Adapters;

/// <summary>
/// The network and its viewable snapshots for one player, captured once and shared
/// by the Chests tab, the recipe column, the requirement drawer and fill, so Find,
/// Request and Fill always see the same containers. Never persisted.
/// </summary>
internal sealed class NetworkContext
{
    /// <summary>
    /// Two separate caches: the wide one lives for the configured refresh interval, the committable
    /// one for a single frame, because its stock may be spent and it claims ownership.
    /// </summary>
    private static NetworkContext s_wide;
    private static NetworkContext s_committable;

    /// <summary>
    /// Whether <see cref="Network"/> was captured against current truth. A committable
    /// capture reads through ownership, so consumers that mutate the network's
    /// snapshots know that it's safe. A wide capture's stock is a display estimate;
    /// finding and fill must treat it as one.
    /// </summary>
    public bool IsCommittable { get; }

    private NetworkContext(Player player, StationNetwork network, float capturedAt, int frame,
        IReadOnlyList<ContainerSnapshot> selected, Dictionary<string, ContainerRegistry.Entry> entriesById,
        ResourceCount containerStock, bool committable, ActionCredit? credit = null)
    {
        Player = player;
        IsCommittable = committable;
        Credit = credit;
        Network = network;
        CapturedAt = capturedAt;
        Frame = frame;
        Selected = selected;
        EntriesById = entriesById;
        ContainerStock = containerStock;
    }

    /// <summary>A locked view is the committable one: what it holds may be spent.</summary>
    public bool IsLocked => IsCommittable;

    /// <summary>The action credit this view stands on; null for a view of the chests themselves.</summary>
    public ActionCredit? Credit { get; }

    public Player Player { get; }

    public StationNetwork Network { get; }

    /// <summary>Game time at which this context was captured.</summary>
    public float CapturedAt { get; }

    /// <summary>Frame at which this context was captured.</summary>
    public int Frame { get; }

    public IReadOnlyList<ContainerSnapshot> Selected { get; }

    public Dictionary<string, ContainerRegistry.Entry> EntriesById { get; }

    public ResourceCount ContainerStock { get; }

    /// <summary>
    /// The current wide network. Display and matching data: openability, who's
    /// covered, browsing. Not used to decide what fill may take, that's
    /// <see cref="Committable"/>'s job.
    /// </summary>
    public static NetworkContext Wide(Player player)
    {
        var context = s_wide;
        // Recaptured when missing, for another player, or stale. For example, with an interval of
        // 2 and a capture at 10.0, the context is reused until Time.time reaches 12.0.
        if (context == null || context.Player != player ||
            Time.time - context.CapturedAt >= ChestNetworkPlugin.Settings.RefreshInterval)
            context = s_wide = Capture(player, player.transform.position, committable: false);

        return context;
    }

    /// <summary>
    /// The committable network: in range, in reach, openable, loaded, not private,
    /// unlocked, with which member covers each container. Find and fill consume
    /// from these snapshots, so this is the view that may be spent.
    ///
    /// An ownership claim on the world, so we don't pay for one unless a consumer
    /// will spend the stock. The Chests tab and the recipe column only report, and
    /// read through <see cref="Wide"/> instead. `forceRescan` lets a click on
    /// disclosed stock recompute stock that moved since the last capture.
    /// </summary>
    public static NetworkContext Committable(Player player, bool forceRescan = false)
    {
        var context = s_committable;
        // Reused only within the capturing frame, so spending never reads a capture from an
        // earlier frame. forceRescan recaptures even within the same frame.
        if (forceRescan || context == null || context.Player != player ||
            context.Frame != Time.frameCount)
            context = s_committable = Capture(player, player.transform.position, committable: true);

        return context;
    }

    /// <summary>
    /// Selected and not presently unavailable. An unavailable container stays in
    /// the displayed network and on the Containers tab, but it is withheld from
    /// the requestable view: not an input to status, fill, or fulfilment math.
    /// </summary>
    public IReadOnlyList<ContainerSnapshot> Requestable()
    {
        // Filters on every call and returns a new list; Selected itself is left unchanged.
        return Selected
            .Where(container => !OwnershipCoordinator.IsUnavailable(container.Id))
            .ToList();
    }

    /// <summary>
    /// The inventory a network container id names: null names the player's own,
    /// any other id is resolved through the registry.
    /// </summary>
    public Inventory InventoryOf(string containerId)
    {
        // An id not present in EntriesById throws KeyNotFoundException, so only ids from this
        // capture resolve.
        if (containerId == null) return Player.GetInventory();
        return EntriesById[containerId].Container.GetInventory();
    }

    /// <summary>
    /// The item in one slot of a chest of this capture, slots counted row by row as the snapshots
    /// count them; null when the chest is not in the capture or the slot is empty.
    /// </summary>
    public ItemDrop.ItemData? ItemAt(string chest, int slot)
    {
        if (!EntriesById.TryGetValue(chest, out ContainerRegistry.Entry entry) || !entry.Container) return null;
        Inventory inventory = entry.Container.GetInventory();
        Vector2i cell = GameSnapshots.GridPosOf(slot, inventory.GetWidth());
        return inventory.GetItemAt(cell.x, cell.y);
    }

    public void Withdraw(IEnumerable<Withdrawal> withdrawals)
    {
        // Equipped items are spared only when the config forbids them and the withdrawal comes
        // from the player's inventory. Container withdrawals always pass true.
        bool includeEquipped = NetworkSession.Config.AllowEquippedItems;
        foreach (Withdrawal withdrawal in withdrawals)
        {
            // What a credited view planned from its wallet is spent from the credit the action
            // asked for; the server takes those units out of the chests when it is acknowledged.
            if (Credit != null && withdrawal.ContainerId == ActionCredit.SourceId)
            {
                ActionCredits.Spend(Credit, new ItemKey(withdrawal.ItemId, withdrawal.Quality), withdrawal.Amount);
                continue;
            }
            InventoryOps.Remove(InventoryOf(withdrawal.ContainerId), withdrawal.ItemId, withdrawal.Quality,
                withdrawal.Amount, includeEquipped || !withdrawal.IsFromInventory);
        }
    }

    /// <summary>
    /// Current snapshots for the containers a withdrawal actually touched, so a
    /// machine's fill reads stock it changed rather than the pre-fill capture.
    /// A container the network no longer resolves is skipped: what remains is
    /// what may be committed, nothing more invented.
    /// </summary>
    public List<ContainerSnapshot> Reread(IEnumerable<string> containerIds)
    {
        // A credited view rereads what its credit holds now, never the chests behind it.
        if (Credit != null) return Credit.Sources.Where(source => containerIds.Contains(source.Id)).ToList();
        long playerId = Player.GetPlayerID();
        Container opened = GameSnapshots.OpenedByLocalPlayer();
        var snapshots = new List<ContainerSnapshot>();
        // Distinct means a container touched by several withdrawals is reread once.
        foreach (string id in containerIds.Distinct())
        {
            // Unity's bool conversion on the component also skips a container whose object has
            // been destroyed.
            if (!EntriesById.TryGetValue(id, out ContainerRegistry.Entry entry) || !entry.Container) continue;
            // Always committable, whatever this context was captured as, so a reread container can
            // still be dropped by PrepareForCommit.
            var snapshot = Snapshot(entry, playerId, opened, committable: true);
            if (snapshot != null) snapshots.Add(snapshot);
        }

        return snapshots;
    }

    /// <summary>
    /// The same committable capture the chest path takes, anchored at an arbitrary
    /// position rather than the player. An allocator scope anchors at the crafting
    /// station: its radius is measured from the station, so reach and openability
    /// must be too, not from wherever the player happens to stand.
    /// </summary>
    public static NetworkContext At(Player player, Vector3 origin, bool committable = false)
    {
        // Not cached: neither static field is read or written, so every call pays for a full
        // capture.
        return Capture(player, origin, committable);
    }

    /// <summary>
    /// The view an action's credit gives, anchored at <paramref name="origin"/>: the network
    /// resolved there, with the credit's sources (its wallet, and the chests of the pieces it
    /// holds) standing in for the chests. The locked one is the view the action commits from.
    /// </summary>
    public static NetworkContext Credited(Player player, Vector3 origin, ActionCredit credit, bool locked)
    {
        NetworkContext chests = Capture(player, origin, committable: false);
        IReadOnlyList<ContainerSnapshot> sources = credit.Sources;
        return new NetworkContext(player, chests.Network, chests.CapturedAt, chests.Frame, sources, chests.EntriesById,
            new ResourceCounter(NetworkSession.Config).Count(null, sources), locked, credit);
    }

    private static ContainerSnapshot Snapshot(ContainerRegistry.Entry entry, long playerId, Container opened,
        bool committable)
    {
        // A refused commit preparation drops the container from the capture entirely.
        if (committable && !OwnershipCoordinator.PrepareForCommit(entry.Container)) return null;

        return GameSnapshots.Container(entry, playerId, opened);
    }

    public static void Invalidate()
    {
        s_wide = null;
        s_committable = null;
    }

    private static NetworkContext Capture(Player player, Vector3 origin, bool committable)
    {
        ModConfig config = NetworkSession.Config;
        StationNetwork network = new StationNetworkResolver(config).Resolve(GameSnapshots.ToNumerics(origin),
            GameSnapshots.Stations());

        var entriesById = new Dictionary<string, ContainerRegistry.Entry>();
        var candidates = new List<ContainerSnapshot>();
        // An empty network yields no candidates; selection and counting still run on the empty
        // list.
        if (!network.IsEmpty)
        {
            // A chest a station covers lies within the distance to that station
            // plus its range. Take the loosest one so a covered chest is never
            // invisible to its own station.
            float reach = 0f;
            foreach (StationSnapshot station in network.Stations)
            {
                var stationPoint = new Vector3(station.Position.X, station.Position.Y, station.Position.Z);
                // For example, stations 10 and 25 away with ranges 20 and 8 give a reach of
                // max(30, 33) = 33.
                reach = Mathf.Max(reach, Vector3.Distance(origin, stationPoint) + station.Range);
            }

            long playerId = player.GetPlayerID();
            Container opened = GameSnapshots.OpenedByLocalPlayer();
            foreach (ContainerRegistry.Entry entry in ContainerRegistry.Live())
            {
                // This is only a coarse distance cut with one unit of slack; selection against the
                // network happens below.
                if (Vector3.Distance(origin, entry.Container.transform.position) > reach + 1f) continue;

                ContainerSnapshot candidate = Snapshot(entry, playerId, opened, committable);
                if (candidate == null) continue;

                candidates.Add(candidate);
                // Keyed by snapshot id so InventoryOf and Reread can map back to the live
                // container. A repeated id keeps the later entry.
                entriesById[candidate.Id] = entry;
            }
        }

        IReadOnlyList<ContainerSnapshot> selected = new ContainerSelector(config).Select(network, candidates);
        var containerStock = new ResourceCounter(config).Count(null, selected);
        // The time and frame stamped here drive the staleness checks in Wide and Committable.
        return new NetworkContext(player, network, Time.time, Time.frameCount, selected, entriesById, containerStock,
            committable);
    }
}
