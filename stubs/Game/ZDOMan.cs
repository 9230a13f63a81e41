// Stand-in for the game's world data manager (ZDOMan) and zones (ZoneSystem): every ZDO of the
// world by id; this session's id; which session owns what near each player (ReleaseNearbyZDOS, run
// every two seconds for the local player and each peer); ZDOs sent to and received from peers
// ("ZDOData"), destroyed ones announced ("DestroyZDO"); and the world's ZDOs saved to and loaded
// from a file. Zones are squares of 64 m; a player's active area is the zones around theirs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class ZDOMan
{
    public class ZDOPeer
    {
        public ZNetPeer m_peer;
    }

    private static long s_sessionID;

    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    public readonly List<ZDO> m_tempNearObjects = new();
    public readonly List<ZDOID> m_destroySendList = new();
    public readonly List<ZDOPeer> m_peers = new();

    private uint m_nextUid = 1;
    private float m_releaseTimer;
    private List<byte[]> m_saveData;

    /// <summary>A new session, with an id of its own.</summary>
    public ZDOMan()
    {
        instance = this;
        s_sessionID = Math.Abs(Guid.NewGuid().GetHashCode()) + 1L;
    }

    public static ZDOMan instance { get; private set; }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefab);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (!m_objectsByID.Remove(zdo.m_uid)) return;
        zdo.Destroyed();
        m_destroySendList.Add(zdo.m_uid);
    }

    /// <summary>The ZDOs within the near distance of the zone, and the distant ones within the far distance.</summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        foreach (var zdo in m_objectsByID.Values)
        {
            var zone = ZoneSystem.GetZone(zdo.GetPosition());
            var away = Math.Max(Math.Abs(zone.x - sector.x), Math.Abs(zone.y - sector.y));
            if (away <= distance.NearSimulationDistance) sectorObjects.Add(zdo);
            else if (distantSectorObjects != null && zdo.Distant && away <= distance.NearSimulationDistance + distance.FarSimulationDistance)
                distantSectorObjects.Add(zdo);
        }
    }

    public bool IsInPeerActiveArea(Vector3 position, long uid)
    {
        if (uid == s_sessionID) return ZNetScene.InActiveArea(position, ZNet.instance.GetReferencePosition());
        var peer = ZNet.instance.GetPeer(uid);
        return peer != null && ZNetScene.InActiveArea(position, peer.GetRefPos());
    }

    /// <summary>The ownership pass around a player: persistent objects that player owns outside its
    /// active area are let go, unowned ones (or ones whose owner is away) inside it are taken.</summary>
    public void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        var zone = ZoneSystem.GetZone(refPosition);
        var distance = ZNet.instance.GetSyncedSimulationDistance();
        m_tempNearObjects.Clear();
        FindSectorObjects(zone, new SimulationDistance(distance.NearSimulationDistance, 0, distance.IsClassic), m_tempNearObjects);
        foreach (var zdo in m_tempNearObjects)
        {
            if (!zdo.Persistent) continue;
            var position = zdo.GetPosition();
            var inArea = ZNetScene.InActiveArea(position, zone);
            if (zdo.GetOwner() == uid)
            {
                if (!inArea) zdo.SetOwner(0L);
            }
            else if ((!zdo.HasOwner() || !IsInPeerActiveArea(position, zdo.GetOwner())) && inArea)
            {
                zdo.SetOwner(uid);
            }
        }
    }

    /// <summary>Called by ZNet each frame on the server.</summary>
    public void Update(float dt)
    {
        m_releaseTimer += dt;
        if (m_releaseTimer >= 2f)
        {
            m_releaseTimer = 0f;
            if (!ZNet.instance.IsDedicated()) ReleaseNearbyZDOS(ZNet.instance.GetReferencePosition(), s_sessionID);
            foreach (var peer in m_peers.ToArray()) ReleaseNearbyZDOS(peer.m_peer.GetRefPos(), peer.m_peer.m_uid);
        }
        if (m_destroySendList.Count == 0) return;
        var pkg = new ZPackage();
        pkg.Write(m_destroySendList.Count);
        foreach (var id in m_destroySendList) pkg.Write(id);
        m_destroySendList.Clear();
        foreach (var peer in m_peers) peer.m_peer.m_rpc.Invoke("DestroyZDO", pkg);
    }

    public void AddPeer(ZNetPeer netPeer)
    {
        m_peers.Add(new ZDOPeer { m_peer = netPeer });
        netPeer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);
    }

    public void RemovePeer(ZNetPeer netPeer) => m_peers.RemoveAll(peer => peer.m_peer == netPeer);

    /// <summary>Sends the ZDO to that peer now.</summary>
    public void ForceSendZDO(long peerID, ZDOID id)
    {
        var peer = m_peers.Find(p => p.m_peer.m_uid == peerID);
        var zdo = GetZDO(id);
        if (peer == null || zdo == null) return;
        var pkg = new ZPackage();
        pkg.Write(1);
        zdo.Serialize(pkg);
        peer.m_peer.m_rpc.Invoke("ZDOData", pkg);
    }

    /// <summary>ZDOs a peer sends: a count, then each ZDO as ZDO.Serialize writes it; known ones are
    /// overwritten, new ones added.</summary>
    public void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        for (var count = pkg.ReadInt(); count > 0; count--)
        {
            var id = pkg.ReadZDOID();
            var zdo = GetZDO(id) ?? (m_objectsByID[id] = new ZDO(id, Vector3.zero));
            zdo.Deserialize(pkg);
        }
    }

    /// <summary>Takes the persistent ZDOs as they are now, for the save that follows.</summary>
    public void PrepareSave()
    {
        m_saveData = m_objectsByID.Values.Where(zdo => zdo.Persistent).Select(zdo =>
        {
            var pkg = new ZPackage();
            zdo.Serialize(pkg);
            return pkg.GetArray();
        }).ToList();
    }

    /// <summary>Writes what PrepareSave took.</summary>
    public void SaveAsync(BinaryWriter writer)
    {
        writer.Write(m_nextUid);
        writer.Write(m_saveData.Count);
        foreach (var data in m_saveData)
        {
            writer.Write(data.Length);
            writer.Write(data);
        }
        m_saveData = null;
    }

    public void Load(BinaryReader reader)
    {
        m_nextUid = Math.Max(m_nextUid, reader.ReadUInt32());
        for (var count = reader.ReadInt32(); count > 0; count--)
        {
            var pkg = new ZPackage(reader.ReadBytes(reader.ReadInt32()));
            var zdo = new ZDO(pkg.ReadZDOID(), Vector3.zero);
            zdo.Deserialize(pkg);
            m_objectsByID[zdo.m_uid] = zdo;
        }
    }
}

public enum GlobalKeys
{
    NoBuildCost = 1,
    NoCraftCost = 2,
    /// <summary>Built pieces take no damage.</summary>
    NoStructureDamage = 37,
}

public class ZoneSystem : MonoBehaviour
{
    public const float ZoneSize = 64f;

    /// <summary>How many zones around a player's zone its active area reaches.</summary>
    public int m_activeArea = 2;

    public readonly HashSet<GlobalKeys> m_globalKeys = new();

    public static ZoneSystem instance { get; private set; }

    public static Vector2s GetZone(Vector3 point) =>
        new((int)Math.Floor((point.x + ZoneSize / 2f) / ZoneSize), (int)Math.Floor((point.z + ZoneSize / 2f) / ZoneSize));

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);

    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key);

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
