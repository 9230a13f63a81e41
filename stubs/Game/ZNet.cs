// Stand-in for the game's network session (ZNet): there is one while a world is played; it is the
// server when this instance hosts the world (m_isServer), and a client otherwise. Made, it starts
// the session's ZDOMan and ZRoutedRpc. A peer joins through OnNewConnection (its connection made
// with ZRpc.Loopback) and is known once its "PeerInfo" arrives (uid, player id, name, reference
// position), answered with the server's own. The world (m_world) is loaded from and saved to a file
// of its ZDOs under the save folder. Also the peer (ZNetPeer), the world (World), the save counter
// (SaveSystem) and the game's path helpers (Utils, FileHelpers).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        ErrorVersion,
        ErrorDisconnected,
    }

    public static World m_world;
    public static bool m_openServer;

    public bool m_isServer;
    public bool m_isDedicated;

    /// <summary>Where the world is looked at from when there is no local player.</summary>
    public Vector3 m_referencePosition;

    public SimulationDistance m_simulationDistance = new(2, 2, true);

    public readonly List<ZNetPeer> m_peers = new();

    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;

    public static ZNet instance { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_zdoMan = new ZDOMan();
        m_routedRpc = new ZRoutedRpc();
    }

    public bool IsServer() => m_isServer;

    public bool IsDedicated() => m_isDedicated;

    public static bool IsOpenServer() => m_openServer;

    /// <summary>Lets peers join (or not).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenServer(bool openServer)
    {
        m_openServer = openServer;
        Debug.Log(openServer ? "Server open to peers." : "Server closed to peers.");
    }

    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(peer => peer.m_server);

    public ZRpc GetServerRPC() => GetServerPeer()?.m_rpc;

    public ZNetPeer GetPeer(long uid) => m_peers.Find(peer => peer.m_uid == uid);

    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(peer => peer.m_rpc == rpc);

    public List<ZNetPeer> GetPeers() => m_peers.Where(peer => peer.IsReady()).ToList();

    public int GetPeerConnections() => m_peers.Count(peer => peer.IsReady());

    public Vector3 GetReferencePosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : m_referencePosition;

    public SimulationDistance GetSyncedSimulationDistance() => m_simulationDistance;

    /// <summary>A new connection: its "PeerInfo" is awaited.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
    }

    /// <summary>Who is on the other end: uid, player id, player name, reference position. The
    /// server then adds the peer to the session and answers with its own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        var peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerID = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        peer.m_refPos = pkg.ReadVector3();
        m_zdoMan.AddPeer(peer);
        m_routedRpc.AddPeer(peer);
        if (!m_isServer) return;
        var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        var answer = new ZPackage();
        answer.Write(ZDOMan.GetSessionID());
        answer.Write(profile?.GetPlayerID() ?? 0L);
        answer.Write(profile?.GetName() ?? "server");
        answer.Write(GetReferencePosition());
        rpc.Invoke("PeerInfo", answer);
        Debug.Log($"Peer {peer.m_playerName} ({peer.m_uid}) joined from {rpc.GetSocket().GetEndPointString()}.");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        m_zdoMan.RemovePeer(peer);
        m_routedRpc.RemovePeer(peer);
        peer.m_rpc.GetSocket().Close();
        Debug.Log($"Peer {peer.m_playerName} ({peer.m_uid}) left.");
    }

    /// <summary>Reads the world's ZDOs from its file when there is one; false when it can't be read.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool LoadWorld()
    {
        var path = m_world.GetDBPath();
        return !File.Exists(path) || ReadWorld(path);
    }

    private bool ReadWorld(string path)
    {
        try
        {
            using var reader = new BinaryReader(File.OpenRead(path));
            m_world.m_saveNumber = reader.ReadUInt32();
            m_zdoMan.Load(reader);
            return true;
        }
        catch (Exception e) when (e is IOException or ArgumentException)
        {
            Debug.LogError($"World {m_world.m_name} could not be loaded: {e.Message}");
            return false;
        }
    }

    /// <summary>Writes the world's ZDOs under a new save number.</summary>
    public void Save()
    {
        if (!m_isServer || m_world == null) return;
        m_zdoMan.PrepareSave();
        var number = SaveSystem.NextSaveNumber(m_world);
        var ok = true;
        try
        {
            var path = m_world.GetDBPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var writer = new BinaryWriter(File.Create(path));
            writer.Write(number);
            m_zdoMan.SaveAsync(writer);
            m_world.m_saveNumber = number;
        }
        catch (IOException e)
        {
            Debug.LogError($"World {m_world.m_name} could not be saved: {e.Message}");
            ok = false;
        }
        SaveSystem.EndSave(ok, m_world.m_name);
    }

    /// <summary>The server saves, then every peer is let go.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        Save();
        foreach (var peer in m_peers.ToArray()) Disconnect(peer);
    }

    private void Update()
    {
        if (m_isServer) m_zdoMan.Update(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public bool m_server;
    public long m_uid;
    public long m_playerID;
    public string m_playerName = string.Empty;
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public SimulationDistance m_simulationDistance = new(2, 2, true);

    /// <summary>server: whether the other end is the server.</summary>
    public ZNetPeer(ZRpc rpc, bool server)
    {
        m_rpc = rpc;
        m_server = server;
    }

    /// <summary>Known once its PeerInfo arrived.</summary>
    public bool IsReady() => m_uid != 0L;

    public Vector3 GetRefPos() => m_refPos;
}

public class World
{
    public string m_name;
    public long m_uid;
    /// <summary>The number of the save it was loaded from (0: never saved).</summary>
    public uint m_saveNumber;

    public World(string name, long uid)
    {
        m_name = name;
        m_uid = uid;
    }

    public uint SaveNumber() => m_saveNumber;

    public string GetDBPath() => Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "worlds", m_name + ".db");
}

public static class SaveSystem
{
    private static uint s_saveNumber;

    public static uint GetSaveNumber() => s_saveNumber;

    /// <summary>One more than the last save of this process or of the world's file.</summary>
    internal static uint NextSaveNumber(World world) => s_saveNumber = Math.Max(s_saveNumber, world.m_saveNumber) + 1;

    /// <summary>Every save ends here, written or not.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void EndSave(bool writeOK, string worldName)
    {
        Debug.Log(writeOK ? $"World {worldName} saved (save {s_saveNumber})." : $"World {worldName} not saved.");
    }
}

public static class FileHelpers
{
    public enum FileSource
    {
        Local,
        Legacy,
        Cloud,
    }
}

public static class Utils
{
    /// <summary>The folder of the saves; by default "saves" in the working directory.</summary>
    public static string s_saveDataPath = Path.Combine(Directory.GetCurrentDirectory(), "saves");

    public static string GetSaveDataPath(FileHelpers.FileSource source) => s_saveDataPath;

    /// <summary>An instance's name less the "(Clone)" its making added.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        var name = gameObject.name;
        var clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? name : name.Substring(0, clone);
    }
}
