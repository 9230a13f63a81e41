using System;
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core;
using ChestNetwork.Core.Filling;
using ChestNetwork.Core.Serving;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Net;
using UnityEngine;

namespace ChestNetwork.Plugin.Serving;

/// <summary>
/// The container candidates inside one connected area, for the network that
/// is being built. Scanning a zone reads hundreds of world objects, and it
/// is re-scanned only once per second; resolving the network and selecting
/// from it are cheap and always run.
/// </summary>
internal static class ServerSnapshots
{
    /// <summary>
    /// Only ids are kept. Every request reads the objects again, so positions and ward state are
    /// current, and an object removed since the scan drops out when its lookup comes back null.
    /// </summary>
    private sealed class Area(float scannedAt)
    {
        public float ScannedAt { get; } = scannedAt;

        public List<ZDOID> Chests { get; } = [];
        public List<ZDOID> Stations { get; } = [];
        public List<ZDOID> Extensions { get; } = [];
        public List<ZDOID> Wards { get; } = [];
    }

    // Re-scanning once a second keeps removals prompt without busying the
    // frame with the hundreds of objects in a zone.
    private const float ScanInterval = 1f;
    private static readonly Dictionary<Vector2s, Area> Areas = [];

    /// <summary>
    /// An item request arrives here while no one in that zone has the network
    /// open, so the snapshot has to be the complete one on its own: the
    /// crafting stations and their extensions take part in the range, and the
    /// player's private areas gate the chest lids.
    /// </summary>
    public static ServerNetwork Network(Vector3 origin, long playerId)
    {
        var area = AreaOf(ZoneSystem.GetZone(origin));

        var extensions = Read(area.Extensions, ZdoPieces.ExtensionOf);
        var wards = Read(area.Wards, ZdoPieces.WardOf);
        // Extensions are read first because each station's range is built from them.
        var stations = Read(area.Stations, zdo => ZdoPieces.Station(zdo, extensions));
        var config = NetworkSession.Config;
        var network = new StationNetworkResolver(config).Resolve(
            GameSnapshots.ToNumerics(origin), stations);

        var containers = new List<ContainerSnapshot>();
        // With no connected stations no chest is read, and the selector gets an empty list.
        if (!network.IsEmpty)
            foreach (var id in area.Chests)
            {
                var chest = ServerChests.Instance(id);
                if (chest is null) continue;
                var snapshot = ServerChests.Snapshot(chest, playerId, wards);
                if (snapshot is not null) containers.Add(snapshot);
            }

        return new ServerNetwork(
            network,
            new ContainerSelector(config).Select(network, containers));
    }

    /// <summary>
    /// The per-zone cache must not outlive a session: zone coordinates mean
    /// different places on the next world.
    /// </summary>
    public static void Clear() => Areas.Clear();

    private static List<T> Read<T>(List<ZDOID> ids, Func<ZDO, T> read)
        where T : class
    {
        var list = new List<T>(ids.Count);
        foreach (var id in ids)
        {
            var zdo = ZDOMan.instance.GetZDO(id);
            // An id whose object is gone is skipped, so the list can be shorter than the ids.
            if (zdo is null) continue;
            var value = read(zdo);
            if (value is not null) list.Add(value);
        }
        return list;
    }

    private static Area AreaOf(Vector2s zone)
    {
        // For a second after its scan a zone is served as it was, so a chest placed meanwhile
        // appears only on the next scan.
        if (Areas.TryGetValue(zone, out var cached) &&
            Time.time - cached.ScannedAt < ScanInterval) return cached;

        // Any zone, not only the asked one: a connected area spans several
        // when the player stands on a border.
        foreach (var stale in Areas
                     .Where(entry => Time.time - entry.Value.ScannedAt >= ScanInterval)
                     .Select(entry => entry.Key)
                     .ToList()) Areas.Remove(stale);

        var fresh = Scan(zone);
        Areas[zone] = fresh;
        return fresh;
    }

    private static Area Scan(Vector2s zone)
    {
        var distance = ZNet.instance.GetSyncedSimulationDistance();
        var objects = new List<ZDO>();

        // The search covers the near simulation distance around the zone, not the zone alone.
        ZDOMan.instance.FindSectorObjects(zone,
            new(distance.NearSimulationDistance, 0, distance.IsClassic),
            objects, null);

        var area = new Area(Time.time);
        // Each object lands in one list at most, tested in this order, so an object that passes as
        // a chest is never also taken as a station.
        foreach (var zdo in objects)
            if (NetworkChest.IsKeepable(zdo))
                area.Chests.Add(zdo.m_uid);
            else if (ZdoPieces.StationOf(zdo) is not null)
                area.Stations.Add(zdo.m_uid);
            else if (ZdoPieces.ExtensionOf(zdo) is not null)
                area.Extensions.Add(zdo.m_uid);
            else if (ZdoPieces.WardOf(zdo) is not null)
                area.Wards.Add(zdo.m_uid);

        // The objects come out of a dictionary in no fixed order; sorting
        // by id keeps the choice the same every time.
        foreach (var list in new[] { area.Chests, area.Stations,
                                     area.Extensions, area.Wards })
            list.Sort((a, b) => a.UserID == b.UserID
                ? a.ID.CompareTo(b.ID)
                : a.UserID.CompareTo(b.UserID));

        return area;
    }
}
