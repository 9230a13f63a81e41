// Stand-in for the game's connection RPCs (ZRpc over a socket) and routed RPCs (ZRoutedRpc). Here a
// connection is in-process: ZRpc.Loopback makes the two ends, and a call on one end runs the handler
// registered under that name on the other end at once, with its arguments written to a ZPackage and
// read back. Routed RPCs go from a session to a ZDO's instance on another session (or the same),
// the server passing them on to the peer they are for ("RoutedRPC" on each peer's connection).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZSocket
{
    private readonly string m_endPoint;
    private ZSocket m_other;
    private bool m_connected = true;

    public ZSocket(string endPoint) => m_endPoint = endPoint;

    public bool IsConnected() => m_connected;

    public string GetEndPointString() => m_endPoint;

    /// <summary>Closes both ends.</summary>
    public void Close()
    {
        m_connected = false;
        if (m_other != null) m_other.m_connected = false;
    }

    internal static void Link(ZSocket a, ZSocket b)
    {
        a.m_other = b;
        b.m_other = a;
    }
}

public class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new();
    private readonly ZSocket m_socket;
    private ZRpc m_remote;

    public ZRpc(ZSocket socket) => m_socket = socket;

    /// <summary>The two ends of a new connection: the first is this process's (its socket names the
    /// other side by remoteEndPoint), the second the other side's.</summary>
    public static (ZRpc local, ZRpc remote) Loopback(string remoteEndPoint, string localEndPoint = "server")
    {
        var local = new ZRpc(new ZSocket(remoteEndPoint));
        var remote = new ZRpc(new ZSocket(localEndPoint));
        ZSocket.Link(local.m_socket, remote.m_socket);
        local.m_remote = remote;
        remote.m_remote = local;
        return (local, remote);
    }

    public ZSocket GetSocket() => m_socket;

    public bool IsConnected() => m_socket.IsConnected();

    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = (rpc, pkg) => f(rpc, (T)Deserialize(typeof(T), pkg));

    /// <summary>Runs the other end's handler of that name; nothing when closed or when it has none.</summary>
    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected() || m_remote == null) return;
        var pkg = new ZPackage();
        Serialize(parameters, pkg);
        if (m_remote.m_functions.TryGetValue(method, out var handler)) handler(m_remote, new ZPackage(pkg.GetArray()));
    }

    /// <summary>The argument types the game's RPCs carry.</summary>
    public static void Serialize(object[] parameters, ZPackage pkg)
    {
        foreach (var parameter in parameters)
        {
            switch (parameter)
            {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                default: throw new ArgumentException("An RPC cannot carry " + (parameter?.GetType().Name ?? "null") + ".");
            }
        }
    }

    public static object Deserialize(Type type, ZPackage pkg) =>
        type == typeof(int) ? pkg.ReadInt()
        : type == typeof(uint) ? pkg.ReadUInt()
        : type == typeof(long) ? pkg.ReadLong()
        : type == typeof(float) ? pkg.ReadSingle()
        : type == typeof(bool) ? pkg.ReadBool()
        : type == typeof(string) ? pkg.ReadString()
        : type == typeof(byte[]) ? pkg.ReadByteArray()
        : type == typeof(ZPackage) ? pkg.ReadPackage()
        : type == typeof(Vector3) ? pkg.ReadVector3()
        : type == typeof(ZDOID) ? (object)pkg.ReadZDOID()
        : throw new ArgumentException("An RPC cannot carry " + type.Name + ".");
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public string m_methodName = string.Empty;
        public ZPackage m_parameters = new();

        public static RoutedRPCData Of(long sender, long target, ZDOID targetZDO, string methodName, params object[] parameters)
        {
            var data = new RoutedRPCData { m_senderPeerID = sender, m_targetPeerID = target, m_targetZDO = targetZDO, m_methodName = methodName };
            ZRpc.Serialize(parameters, data.m_parameters);
            return data;
        }

        public ZPackage Serialize()
        {
            var pkg = new ZPackage();
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodName);
            pkg.Write(m_parameters);
            return pkg;
        }

        public static RoutedRPCData Deserialize(ZPackage pkg) => new()
        {
            m_msgID = pkg.ReadLong(),
            m_senderPeerID = pkg.ReadLong(),
            m_targetPeerID = pkg.ReadLong(),
            m_targetZDO = pkg.ReadZDOID(),
            m_methodName = pkg.ReadString(),
            m_parameters = pkg.ReadPackage(),
        };
    }

    public readonly List<ZNetPeer> m_peers = new();
    private int m_rpcMsgID = 1;

    public ZRoutedRpc()
    {
        instance = this;
        m_id = ZDOMan.GetSessionID();
    }

    public static ZRoutedRpc instance { get; private set; }

    /// <summary>This session's id.</summary>
    public long m_id;

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
    }

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    /// <summary>To the instance of the ZDO on the target session (this one included), or on every
    /// session with Everybody.</summary>
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = RoutedRPCData.Of(m_id, targetPeerID, targetZDO, methodName, parameters);
        data.m_msgID = m_id + m_rpcMsgID++;
        if (targetPeerID == m_id || targetPeerID == Everybody) HandleRoutedRPC(data);
        if (targetPeerID != m_id) RouteRPC(data);
    }

    /// <summary>The server sends to the peer it is for (or all but the sender); a client to the server.</summary>
    private void RouteRPC(RoutedRPCData data)
    {
        var pkg = data.Serialize();
        foreach (var peer in m_peers.ToArray())
        {
            if (!peer.IsReady() || peer.m_uid == data.m_senderPeerID) continue;
            if (peer.m_server || data.m_targetPeerID == Everybody || data.m_targetPeerID == peer.m_uid) peer.m_rpc.Invoke("RoutedRPC", pkg);
        }
    }

    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        var data = RoutedRPCData.Deserialize(pkg);
        if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody) HandleRoutedRPC(data);
        if (ZNet.instance.IsServer() && data.m_targetPeerID != m_id) RouteRPC(data);
    }

    private static void HandleRoutedRPC(RoutedRPCData data)
    {
        var zdo = ZDOMan.instance.GetZDO(data.m_targetZDO);
        var view = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        if (view != null) view.HandleRoutedRPC(data);
    }
}
