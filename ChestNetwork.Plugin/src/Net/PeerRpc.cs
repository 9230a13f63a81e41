/*
 * Wraps byte payloads in a package and sends them under a named RPC to the server or to one peer.
 * When a connection opens, a patch on ZNet registers every channel in the list on that peer.
 * Incoming bytes go to the server handler or the client handler, depending on which side receives
 * them. Malformed messages are logged once.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace ChestNetwork.Plugin.Net;

/// <summary>The one place a mod message is registered onto a connection: every channel in the mod arrives
/// through the same funnel, and each protocol owns only its own framing.</summary>
internal sealed class PeerRpc
{
    private readonly string _name;
    private readonly Action<ZNetPeer, byte[]> _onServer;
    private readonly Action<byte[]> _onClient;

    public PeerRpc(string name, Action<ZNetPeer, byte[]> onServer, Action<byte[]> onClient) =>
        (_name, _onServer, _onClient) = (name, onServer, onClient);

    /// <summary>
    /// Only channels in this list are registered on new connections. A channel missing from it
    /// never receives anything.
    /// </summary>
    private static IEnumerable<PeerRpc> Channels => new[] { CreditRpc.Channel, Keeping.KeptChestWear.Channel };

    public void ToServer(byte[] bytes)
    {
        // With no ZNet instance or no server RPC, the send is silently dropped.
        var rpc = ZNet.instance == null ? null : ZNet.instance.GetServerRPC();
        rpc?.Invoke(_name, Package(bytes));
    }

    public void ToPeer(ZNetPeer peer, byte[] bytes) => peer.m_rpc?.Invoke(_name, Package(bytes));

    private static ZPackage Package(byte[] bytes)
    {
        var package = new ZPackage();
        package.Write(bytes);
        return package;
    }

    private void Receive(ZNet net, ZRpc rpc, ZPackage package)
    {
        try
        {
            if (net.IsServer())
            {
                var peer = net.GetPeer(rpc);
                // The server drops messages from connections with no known peer or not accepted by
                // the session.
                if (peer != null && NetworkSession.IsAccepted(rpc))
                    _onServer(peer, package.ReadByteArray());
            }
            else
            {
                // With no client handler, the payload is not read.
                _onClient?.Invoke(package.ReadByteArray());
            }
        }
        catch (FormatException ex)
        {
            // A malformed message is reported once per distinct error and otherwise ignored.
            if (ReportedErrors.Add(_name + ": " + ex.Message))
                ChestNetworkPlugin.Log.LogWarning($"{_name} message not understood from " + rpc.GetSocket().GetEndPointString() + ": " + ex.Message);
        }
    }

    /// <summary>
    /// This set is static, so the once-per-error rule holds across all connections. Keys carry the
    /// channel name.
    /// </summary>
    private static readonly HashSet<string> ReportedErrors = new(StringComparer.Ordinal);

    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    private static class RegisterOnConnection
    {
        private static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            var net = __instance;
            // Each handler captures this ZNet so Receive can tell server from client.
            foreach (var channel in Channels)
                peer.m_rpc.Register<ZPackage>(channel._name, (rpc, package) => channel.Receive(net, rpc, package));
        }
    }
}
