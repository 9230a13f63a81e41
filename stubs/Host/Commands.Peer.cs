// Stand-in peers: other players joining the listen server through an in-process connection
// (ZRpc.Loopback), with or without the mod (its version message first, then the game's PeerInfo),
// moving, opening a chest through the game's routed RPCs, and leaving. What the server sends them
// is printed as "peer NAME got ...".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ChestNetwork.Host;

internal static partial class Commands
{
    /// <summary>A peer: the server's end of its connection and the end the host plays.</summary>
    internal sealed record Peer(string Name, ZNetPeer Server, ZRpc Client, long Uid, long PlayerId);

    internal static readonly Dictionary<string, Peer> Peers = new(StringComparer.OrdinalIgnoreCase);

    internal static Peer PeerNamed(string name) => Peers.TryGetValue(name, out var peer) ? peer : throw new ArgumentException($"no peer '{name}' (see `peer join`)");

    [Command("peer", "join NAME PROTOCOL VERSION|join NAME vanilla|move NAME X,Y,Z|open NAME CHEST|close NAME CHEST|leave NAME|list",
        "a stand-in player joining with the mod's protocol and version (or without the mod), moving, opening a chest, closing it (its plug-in hands it back), leaving")]
    private static void PeerCommand(string[] args)
    {
        switch (args[0])
        {
            case "join": Join(args[1], args[2] == "vanilla" ? null : Int(args[2]), args.Length > 3 ? args[3] : string.Empty); break;
            case "move":
                PeerNamed(args[1]).Server.m_refPos = Parse.Vector(args[2]);
                Host.Say($"{args[1]} at {args[2]}");
                break;
            case "open":
                var peer = PeerNamed(args[1]);
                var zdo = Host.Find(args[2]).GetComponent<ZNetView>().GetZDO();
                peer.Client.Invoke("RoutedRPC", ZRoutedRpc.RoutedRPCData.Of(peer.Uid, zdo.GetOwner(), zdo.m_uid, "RequestOpen", peer.PlayerId).Serialize());
                Host.Frames(1);
                break;
            case "close":
                // The peer's plug-in closes the chest and hands it back: the chest's data goes to
                // the server with the server as its owner, no longer in use.
                var chest = Host.Find(args[2]).GetComponent<ZNetView>().GetZDO();
                var data = new ZPackage();
                chest.Serialize(data);
                var copy = new ZDO(chest.m_uid, Vector3.zero);
                data = new ZPackage(data.GetArray());
                data.ReadZDOID();
                copy.Deserialize(data);
                copy.Set(ZDOVars.s_inUse, 0);
                copy.SetOwner(ZDOMan.GetSessionID());
                var sent = new ZPackage();
                sent.Write(1);
                copy.Serialize(sent);
                PeerNamed(args[1]).Client.Invoke("ZDOData", sent);
                Host.Frames(1);
                break;
            case "leave":
                ZNet.instance.Disconnect(PeerNamed(args[1]).Server);
                Peers.Remove(args[1]);
                Host.Frames(1);
                break;
            case "list":
                foreach (var p in Peers.Values) Host.Say($"{p.Name} (uid {p.Uid}) at {Parse.Of(p.Server.m_refPos)}, {(p.Server.IsReady() ? "in the game" : "not let in")}");
                break;
            default: throw new ArgumentException("peer join|move|open|leave|list");
        }
    }

    /// <summary>Connects, sends the mod's version message (unless vanilla) as a modded client
    /// does first, then the game's PeerInfo; the server's answers are printed as they come.</summary>
    private static void Join(string name, int? protocol, string version)
    {
        if (Peers.ContainsKey(name)) throw new ArgumentException($"{name} is already there");
        var (server, client) = ZRpc.Loopback(name + ":2456");
        var netPeer = new ZNetPeer(server, false);
        var uid = Math.Abs((long)name.GetStableHashCode()) + 100000L;
        var peer = new Peer(name, netPeer, client, uid, uid + 1);
        Peers[name] = peer;
        client.Register<ZPackage>("PeerInfo", (_, pkg) => Host.Say($"peer {name} got PeerInfo: server {pkg.ReadLong()}, player {pkg.ReadLong()} {pkg.ReadString()}"));
        client.Register<int>("Error", (_, status) => Host.Say($"peer {name} got Error: {(ZNet.ConnectionStatus)status}"));
        client.Register<ZPackage>("ChestNetwork_Version", (_, pkg) => Host.Say($"peer {name} got ChestNetwork_Version: protocol {pkg.ReadInt()}, version {pkg.ReadString()}, config {pkg.ReadString()}"));
        client.Register<ZPackage>("ChestNetwork_Config", (_, pkg) => Host.Say($"peer {name} got ChestNetwork_Config: {pkg.ReadString()}"));
        client.Register<ZPackage>("ChestNetwork_Credit", (_, pkg) =>
        {
            foreach (var message in ChestNetwork.Core.Credit.CreditCodec.Decode(pkg.ReadByteArray())) Host.Say($"peer {name} got ChestNetwork_Credit: {message}");
        });
        client.Register<ZPackage>("RoutedRPC", (_, pkg) =>
        {
            var data = ZRoutedRpc.RoutedRPCData.Deserialize(pkg);
            var answer = data.m_methodName == "RPC_OpenResponse" ? (data.m_parameters.ReadBool() ? " (open)" : " (refused)") : string.Empty;
            Host.Say($"peer {name} got RoutedRPC {data.m_methodName} for {data.m_targetZDO}{answer}");
        });
        client.Register<ZPackage>("ZDOData", (_, pkg) => Host.Say($"peer {name} got ZDOData: {pkg.ReadInt()} objects"));
        client.Register<ZPackage>("DestroyZDO", (_, pkg) => Host.Say($"peer {name} got DestroyZDO: {pkg.ReadInt()} objects"));
        ZNet.instance.OnNewConnection(netPeer);
        if (protocol is { } p)
        {
            var hello = new ZPackage();
            hello.Write(p);
            hello.Write(version);
            hello.Write(string.Empty);
            client.Invoke("ChestNetwork_Version", hello);
        }
        var info = new ZPackage();
        info.Write(uid);
        info.Write(peer.PlayerId);
        info.Write(name);
        info.Write(Host.Player.transform.position);
        client.Invoke("PeerInfo", info);
        Host.Frames(1);
        if (netPeer.IsReady())
        {
            Host.Say($"{name} joined (uid {uid})");
            return;
        }
        // Refused: the client hangs up, as the game's does on an error.
        Host.Say($"{name} was not let in");
        ZNet.instance.Disconnect(netPeer);
        Peers.Remove(name);
    }
}
