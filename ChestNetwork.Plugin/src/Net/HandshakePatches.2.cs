/*
 * Harmony patches on ZNet run a version handshake when a peer connects and keep NetworkSession in
 * step with it. On each new connection both sides register the version RPC; a client also
 * registers the configuration RPC and sends its protocol and mod version without configuration.
 * The server accepts a compatible client into NetworkSession and answers with its own version plus
 * encoded configuration, which the client decodes and adopts. When RPC_PeerInfo runs, the server
 * refuses any client not yet accepted, and a client still without a server answer marks the mod
 * missing. BroadcastConfig later pushes configuration changes to accepted clients.
 */
using HarmonyLib;
using ChestNetwork.Core;
using ChestNetwork.Core.Multiplayer;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Telemetry;

namespace ChestNetwork.Plugin.Net;

/// <summary>Negotiate compatibility and distribute the server's effective configuration when a Valheim client connects.</summary>
///
/// <remarks>
/// Both sides must load the plugin, yet Valheim also starts servers and clients without it.
/// Clients keep gameplay disabled until the configuration distributed by the server arrives
/// and remain disabled if the server lacks a compatible plugin version.
/// </remarks>
internal static class HandshakePatches
{
    /// <summary>
    /// Both sides must use the same RPC names. The version RPC carries protocol, mod version and an
    /// encoded configuration string.
    /// </summary>
    private const string VersionRpc = "ChestNetwork_Version";
    private const string ConfigRpc = "ChestNetwork_Config";
    /// <summary>
    /// Only appears in the refusal log; compatibility itself is judged by Protocol.IsCompatible.
    /// </summary>
    private const int ProtocolVersion = 4;
    private const string ModVersion = "0.7.3";

    /// <summary>Sends the server's configuration to every accepted client.</summary>
    public static void BroadcastConfig()
    {
        // Clients, and the state before any network exists, have no one to distribute to, so
        // nothing is sent.
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

        // Only clients accepted by the handshake are targeted, and a disconnected RPC still in the
        // set is skipped.
        foreach (ZRpc rpc in NetworkSession.Clients)
        {
            if (rpc.IsConnected()) rpc.Invoke(ConfigRpc, ConfigPackage());
        }
    }

    private static ZPackage VersionPackage(bool withConfig)
    {
        var package = new ZPackage();
        package.Write(ProtocolVersion);
        package.Write(ModVersion);
        package.Write(withConfig ? ModConfigCodec.Encode(ChestNetworkPlugin.Settings.LocalModConfig) : string.Empty);

        return package;
    }

    private static ZPackage ConfigPackage()
    {
        var package = new ZPackage();
        package.Write(ModConfigCodec.Encode(ChestNetworkPlugin.Settings.LocalModConfig));

        return package;
    }

    private static void OnVersion(ZNet net, ZRpc rpc, ZPackage package)
    {
        // Fields are read in the order VersionPackage writes them, and the same handler serves
        // both sides, told apart by IsServer.
        int protocol = package.ReadInt();
        string version = package.ReadString();
        string config = package.ReadString();

        if (net.IsServer())
        {
            // An incompatible client is neither accepted nor answered, so CheckOnPeerInfo refuses
            // it when its peer info arrives.
            if (!Protocol.IsCompatible(protocol))
            {
                ChestNetworkPlugin.Log.LogWarning(
                    $"Client {rpc.GetSocket().GetEndPointString()} runs ChestNetwork {version} (protocol {protocol}), " +
                    $"server needs protocol {ProtocolVersion}: connection refused.");
                RecordHandshake("server", "refused_protocol");
                return;
            }

            NetworkSession.AcceptClient(rpc);
            RecordHandshake("server", "accepted");
            rpc.Invoke(VersionRpc, VersionPackage(withConfig: true));
            return;
        }

        // Reaching here, a client is reading the server's reply; an incompatible server disables
        // the mod for this session.
        if (!Protocol.IsCompatible(protocol))
        {
            ChestNetworkPlugin.Log.LogWarning(
                $"Server runs ChestNetwork {version} (protocol {protocol}): incompatible, mod disabled.");
            NetworkSession.OnServerMissing();
            RecordHandshake("client", "server_incompatible");
            return;
        }

        ApplyServerConfig(config, version);
    }

    /// <summary>
    /// Configuration pushed by BroadcastConfig. The null version marks an update rather than a
    /// handshake, so no handshake result is recorded.
    /// </summary>
    private static void OnConfig(ZRpc _, ZPackage package) => ApplyServerConfig(package.ReadString(), null);

    private static void ApplyServerConfig(string encoded, string serverVersion)
    {
        if (!ModConfigCodec.TryDecode(encoded, out ModConfig config, out string reason))
        {
            ChestNetworkPlugin.Log.LogError($"Unreadable server configuration ({reason}): mod disabled.");
            NetworkSession.OnServerMissing();
            RecordHandshake("client", "config_unreadable");
            return;
        }

        NetworkSession.OnServerPresent(config);
        NetworkContext.Invalidate();
        if (serverVersion != null) RecordHandshake("client", "server_compatible");

        ChestNetworkPlugin.Log.LogInfo(serverVersion == null
            ? "Server configuration updated."
            : $"Server runs ChestNetwork {serverVersion}: using its configuration.");
    }

    private static void RecordHandshake(string side, string result)
    {
        // Side and result travel as the callback's state and become the metric's two labels.
        ModTelemetry.Record((side, result), (metrics, s) => metrics.Handshakes.Add(1, s.side, s.result));

        if (side == "client") ModTelemetry.RefreshResource();
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
    private static class ResetOnNewSession
    {
        /// <summary>
        /// Every ZNet.Awake starts a new session, so accepted clients, server configuration and
        /// server state from the previous world are cleared.
        /// </summary>
        private static void Postfix()
        {
            NetworkSession.Reset();
            ModTelemetry.OnWorldLoaded();
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
    private static class RegisterOnConnection
    {
        private static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            ZNet net = __instance;
            // The lambda captures this ZNet so OnVersion can tell server from client.
            peer.m_rpc.Register<ZPackage>(VersionRpc, (rpc, package) => OnVersion(net, rpc, package));

            // Only clients receive the server's configuration and open the handshake.
            if (!net.IsServer())
            {
                peer.m_rpc.Register<ZPackage>(ConfigRpc, OnConfig);
                // Only the client opens the handshake; the server only ever replies.
                peer.m_rpc.Invoke(VersionRpc, VersionPackage(withConfig: false));
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    private static class CheckOnPeerInfo
    {
        private static bool Prefix(ZNet __instance, ZRpc rpc)
        {
            if (__instance.IsServer())
            {
                if (NetworkSession.IsAccepted(rpc)) return true;

                ChestNetworkPlugin.Log.LogWarning(
                    $"Client {rpc.GetSocket().GetEndPointString()} has no compatible ChestNetwork: connection refused.");
                // The game's version error is sent, and returning false skips the original
                // peer-info handler.
                rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
                RecordHandshake("server", "refused_no_mod");
                return false;
            }

            // Protocol mismatches are already handled by the handshake. This covers absence only.
            if (NetworkSession.ServerState == NetworkSession.ServerModState.Unknown)
            {
                // Still Unknown means no version reply came before peer info, which is read as the
                // server lacking the plugin; Present or Missing is left unchanged.
                ChestNetworkPlugin.Log.LogWarning("Server does not run ChestNetwork: mod disabled for this session.");
                NetworkSession.OnServerMissing();
                RecordHandshake("client", "server_missing");
            }

            // A client never blocks the connection; it only disables its own features.
            return true;
        }

        private static void Postfix()
        {
            if (ModTelemetry.IsOn) ModTelemetry.RefreshResource();
        }
    }

    [HarmonyPatch(typeof(ZNet), "Disconnect")]
    private static class ForgetOnDisconnect
    {
        private static void Prefix(ZNetPeer peer)
        {
            // Removed before the peer is torn down, so BroadcastConfig and IsAccepted no longer
            // see its RPC. A peer without an RPC is ignored.
            if (peer?.m_rpc != null) NetworkSession.ForgetClient(peer.m_rpc);
        }

        private static void Postfix()
        {
            if (ModTelemetry.IsOn) ModTelemetry.RefreshResource();
        }
    }
}
