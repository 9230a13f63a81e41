using System.Diagnostics.CodeAnalysis;
using ChestNetwork.Core.Multiplayer;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Keeping;
using ChestNetwork.Plugin.Telemetry;
using HarmonyLib;

namespace ChestNetwork.Plugin.Net;

/// <summary>
/// ChestNetwork holds an ownership that refuses any third party: every client
/// needs it and the server has to know that. These RPCs also carry the server's
/// configuration, which a client then ADOPTS (<see cref="NetworkSession"/>): the
/// server decides, and every copy of the feature on a server works alike.
/// Registered per connection (ZNet.OnNewConnection); the ZNet.Awake reset
/// starts each session afresh.
/// </summary>
internal static class HandshakePatches
{
    private const string VersionRpc = "ChestNetwork_Version";
    private const string ConfigRpc = "ChestNetwork_Config";
    /// <summary>
    /// Compatibility is judged by Protocol.IsCompatible, not by equality. ModVersion only appears
    /// in log lines.
    /// </summary>
    private const int ProtocolVersion = 6;
    private const string ModVersion = "1.0.2";

    /// <summary>
    /// Sent again when the server's configuration changes mid-session, so the
    /// table is visibly the same on every screen rather than only on the
    /// server's own.
    /// </summary>
    public static void BroadcastConfig()
    {
        // Only the server broadcasts, and only to validated clients that are still connected.
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        foreach (var rpc in NetworkSession.Clients)
            if (rpc.IsConnected()) rpc.Invoke(ConfigRpc, ConfigPackage());
    }

    /// <summary>The package itself, for the caller's own reading (the handshake sends it once).</summary>
    private static ZPackage ConfigPackage()
    {
        var package = new ZPackage();
        package.Write(ModConfigCodec.Encode(ServerKeeping.Announced(ChestNetworkPlugin.Settings.LocalModConfig)));
        return package;
    }

    /// <remarks>
    /// Written by hand rather than as a serialised C# record: the protocol has
    /// to stay readable by the standalone server and a future mod written in
    /// another language, and to carry in order what is understood today.
    /// </remarks>
    private static ZPackage VersionPackage(bool withConfig)
    {
        var package = new ZPackage();
        package.Write(ProtocolVersion);
        package.Write(ModVersion);
        package.Write(withConfig ? ModConfigCodec.Encode(ServerKeeping.Announced(ChestNetworkPlugin.Settings.LocalModConfig)) : string.Empty);
        return package;
    }

    [SuppressMessage("SonarAnalyzer.CSharp", "S3011:Reflection should not be used to increase accessibility of classes, methods, or fields",
        Justification = "Required by Harmony.")]
    private static void OnVersion(ZNet net, ZRpc rpc, ZPackage package)
    {
        // Read order must match VersionPackage: int, string, string.
        var version = package.ReadInt();
        var semantic = package.ReadString();
        var encodedConfig = package.ReadString();

        if (net.IsServer())
        {
            // A refused client is simply not added to the roster. The connection is actually
            // rejected later, in CheckOnPeerInfo.
            if (!Protocol.IsCompatible(version))
            {
                ChestNetworkPlugin.Log.LogWarning(
                    $"Client {rpc.GetSocket().GetEndPointString()} runs ChestNetwork {semantic} (protocol {version}), " +
                    $"server needs protocol {ProtocolVersion}: connection refused.");
                RecordHandshake("server", "refused_protocol");
                return;
            }

            // The client is recorded before the reply, so it is already in the roster when its
            // PeerInfo arrives.
            NetworkSession.AcceptClient(rpc);
            RecordHandshake("server", "accepted");
            // The client learns the server runs the mod and adopts its
            // configuration -- a version alone would leave the two sides to
            // disagree about the features themselves.
            rpc.Invoke(VersionRpc, VersionPackage(withConfig: true));
        }
        else
        {
            if (!Protocol.IsCompatible(version))
            {
                ChestNetworkPlugin.Log.LogWarning($"Server runs ChestNetwork {semantic} (protocol {version}): incompatible, mod disabled.");
                NetworkSession.OnServerMissing();
                RecordHandshake("client", "server_incompatible");
                return;
            }

            ApplyServerConfig(encodedConfig, semantic);
        }
    }

    [SuppressMessage("SonarAnalyzer.CSharp", "S3011:Reflection should not be used to increase accessibility of classes, methods, or fields",
        Justification = "Required by Harmony.")]
    private static void OnConfig(ZRpc rpc, ZPackage package)
    {
        // Updates pass no server version, so they record no handshake metric and log only
        // "updated".
        var encoded = package.ReadString();
        ApplyServerConfig(encoded, null);
    }

    private static void ApplyServerConfig(string encoded, string? serverVersion)
    {
        if (!ModConfigCodec.TryDecode(encoded, out var config, out var error))
        {
            // Adopting nothing (rather than keeping a possibly stale value)
            // costs the mod its features for this server, nothing else --
            // which is exactly what disabling is.
            ChestNetworkPlugin.Log.LogError($"Unreadable server configuration ({error}): mod disabled.");
            NetworkSession.OnServerMissing();
            RecordHandshake("client", "config_unreadable");
            return;
        }

        // Adopting the configuration also marks the server as present, which is what turns the
        // client's features on.
        NetworkSession.OnServerPresent(config!);
        NetworkContext.Invalidate();
        if (serverVersion != null) RecordHandshake("client", "server_compatible");
        ChestNetworkPlugin.Log.LogInfo(serverVersion == null
            ? "Server configuration updated."
            : $"Server runs ChestNetwork {serverVersion}: using its configuration.");
    }

    private static void RecordHandshake(string side, string result)
    {
        ModTelemetry.Record((side, result), (metrics, tags) => metrics.Handshakes.Add(1, tags.side, tags.result));
        // A client's verdict on its server changes what it reports about itself.
        if (side == "client") ModTelemetry.RefreshResource();
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
    private static class ResetOnNewSession
    {
        // Each connection announces itself again.
        [SuppressMessage("SonarAnalyzer.CSharp", "S3011:Reflection should not be used to increase accessibility of classes, methods, or fields",
            Justification = "Required by Harmony.")]
        private static void Postfix()
        {
            // Clears the roster, the adopted configuration and the server state.
            NetworkSession.Reset();
            ModTelemetry.OnWorldLoaded();
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
    private static class RegisterOnConnection
    {
        [SuppressMessage("SonarAnalyzer.CSharp", "S3011:Reflection should not be used to increase accessibility of classes, methods, or fields",
            Justification = "Required by Harmony.")]
        private static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            var net = __instance;
            // Registered on both sides. Each closure captures the ZNet instance the connection
            // belongs to.
            peer.m_rpc.Register<ZPackage>(VersionRpc, (rpc, package) => OnVersion(net, rpc, package));
            if (!net.IsServer()) peer.m_rpc.Register<ZPackage>(ConfigRpc, OnConfig);
            // The client speaks first. The server answers only after checking the protocol.
            if (!net.IsServer()) peer.m_rpc.Invoke(VersionRpc, VersionPackage(false));
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
    private static class CheckOnPeerInfo
    {
        /// <remarks>
        /// The engine's own trigger: every client performs exactly one
        /// PeerInfo call at the start of the session, including the server's
        /// own peer locally. No separate login RPC.
        /// A client receiving the ordinary "Error 3" learns what that is asking
        /// of it.
        /// </remarks>
        [SuppressMessage("SonarAnalyzer.CSharp", "S3011:Reflection should not be used to increase accessibility of classes, methods, or fields",
            Justification = "Required by Harmony.")]
        private static bool Prefix(ZNet __instance, ZRpc rpc)
        {
            if (__instance.IsServer())
            {
                // A client passes only if its version RPC was handled and accepted on this same
                // connection before PeerInfo.
                if (NetworkSession.IsAccepted(rpc)) return true;

                ChestNetworkPlugin.Log.LogWarning(
                    $"Client {rpc.GetSocket().GetEndPointString()} has no compatible ChestNetwork: connection refused.");
                // Returning false skips the engine's own PeerInfo handling for this client.
                rpc.Invoke("Error", new object[] { (int)ZNet.ConnectionStatus.ErrorVersion });
                RecordHandshake("server", "refused_no_mod");
                return false;
            }

            // No version reply by PeerInfo means the server has no mod. A state already settled is
            // left as it is.
            if (NetworkSession.ServerState == NetworkSession.ServerModState.Unknown)
            {
                ChestNetworkPlugin.Log.LogWarning("Server does not run ChestNetwork: mod disabled for this session.");
                NetworkSession.OnServerMissing();
                RecordHandshake("client", "server_missing");
            }

            // A client always lets PeerInfo proceed. Only the mod's features are turned off.
            return true;
        }

        [SuppressMessage("SonarAnalyzer.CSharp", "S3011:Reflection should not be used to increase accessibility of classes, methods, or fields",
            Justification = "Required by Harmony.")]
        private static void Postfix()
        {
            // The handshake is what gives the client its identity -- a resource
            // emitted any earlier would carry session.id "0".
            if (ModTelemetry.IsOn) ModTelemetry.RefreshResource();
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
    private static class ForgetOnDisconnect
    {
        // ZRpc has no close event: this is how a validated client is forgotten.
        [SuppressMessage("SonarAnalyzer.CSharp", "S3011:Reflection should not be used to increase accessibility of classes, methods, or fields",
            Justification = "Required by Harmony.")]
        private static void Prefix(ZNetPeer peer)
        {
            // Removed before the engine tears the peer down, while m_rpc is still reachable.
            if (peer?.m_rpc != null) NetworkSession.ForgetClient(peer.m_rpc);
        }

        [SuppressMessage("SonarAnalyzer.CSharp", "S3011:Reflection should not be used to increase accessibility of classes, methods, or fields",
            Justification = "Required by Harmony.")]
        private static void Postfix()
        {
            // Identity reverts to the local one the moment the last connection
            // of a join ends: otherwise the next signal describes the wrong world.
            if (ModTelemetry.IsOn) ModTelemetry.RefreshResource();
        }
    }
}
