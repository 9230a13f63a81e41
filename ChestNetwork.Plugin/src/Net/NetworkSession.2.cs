/*
 * Holds per-session ChestNetwork state: the clients the server accepted and, on a client, the
 * server's plugin state and configuration, which together decide whether features run and which
 * configuration applies.
 */
using System.Collections.Generic;
using ChestNetwork.Core;

namespace ChestNetwork.Plugin.Net;

/// <summary>ChestNetwork state for the current session.</summary>
internal static class NetworkSession
{
    private static ModConfig s_serverConfig;

    public enum ServerModState { Unknown, Present, Missing }

    public static ServerModState ServerState { get; private set; } = ServerModState.Unknown;

    private static readonly HashSet<ZRpc> ValidatedClients = [];

    public static bool IsClient => ZNet.instance != null && !ZNet.instance.IsServer();

    /// <summary>
    /// Servers need only the local switch. A client also needs the server confirmed Present, so
    /// Unknown and Missing both keep its features off.
    /// </summary>
    public static bool FeaturesEnabled
        => ChestNetworkPlugin.Settings.Enabled && (!IsClient || ServerState == ServerModState.Present);

    /// <summary>
    /// A client uses its local configuration until the server's arrives.
    /// </summary>
    public static ModConfig Config
        => IsClient && s_serverConfig != null ? s_serverConfig : ChestNetworkPlugin.Settings.LocalModConfig;

    public static void Reset()
    {
        ValidatedClients.Clear();
        s_serverConfig = null;
        ServerState = ServerModState.Unknown;
    }

    public static void AcceptClient(ZRpc rpc) => ValidatedClients.Add(rpc);

    public static bool IsAccepted(ZRpc rpc) => ValidatedClients.Contains(rpc);

    /// <summary>Clients with a compatible plugin confirmed this session.</summary>
    public static IEnumerable<ZRpc> Clients => ValidatedClients;

    public static void ForgetClient(ZRpc rpc) => ValidatedClients.Remove(rpc);

    public static void OnServerPresent(ModConfig config)
    {
        ServerState = ServerModState.Present;
        s_serverConfig = config;
    }

    public static void OnServerMissing() => ServerState = ServerModState.Missing;
}
