using System.Collections.Generic;
using ChestNetwork.Core;
using UnityEngine;

namespace ChestNetwork.Plugin.Net;

/// <summary>
/// Tracks what the mod can assume about the session, and embodies its
/// inseparability. ChestNetwork holds an ownership that nobody else may take:
/// a client without the mod would ignore that ownership, claim the objects it
/// sees, and resolve chests and machines against its own round -- which the
/// server then cannot tell apart from genuine data. The mod is therefore
/// mandatory on every client, and refuses the connection when the server's
/// answer does not come.
/// </summary>
/// <remarks>
/// A single player server is protected as well: the map syncs to the client
/// before Awake runs (and the client does not load its own map when connecting
/// to a server), so the client goes through exactly this connection.
/// </remarks>
internal static class NetworkSession
{
    public enum ServerModState
    {
        /// <summary>The handshake has not been settled yet.</summary>
        Unknown,
        Present,
        Missing,
    }

    /// <summary>
    /// Set only by OnServerPresent, OnServerMissing and Reset.
    /// </summary>
    public static ServerModState ServerState { get; private set; } = ServerModState.Unknown;

    // The server's settings served again over RPC would route the keeping
    // through core.container_parts' own packing RPC -- which this mod takes
    // over by design. A client pack would then drain the part's chest into the
    // shared pool while the server's own verbatim unpacking handed the items
    // back in: the same round, placed twice. The announced
    // setting closes that loop at its one source.
    private static ModConfig? s_serverConfig;

    /// <summary>Server settings while a server holds the mod, local settings otherwise.</summary>
    public static ModConfig Config => IsClient && s_serverConfig != null ? s_serverConfig : ChestNetworkPlugin.Settings.LocalModConfig;

    /// <summary>
    /// False with no ZNet instance, such as in the main menu.
    /// </summary>
    public static bool IsClient => ZNet.instance != null && !ZNet.instance.IsServer();

    /// <summary>Everything a client tick, flush or hook does, in one place.</summary>
    public static bool FeaturesEnabled =>
        ChestNetworkPlugin.Settings.Enabled &&
        (!IsClient || (ServerState == ServerModState.Present) && Config.ServerKeepsChests);

    // ----------------------------------------------------------------- roster

    private static readonly HashSet<ZRpc> ValidatedClients = new();

    public static IEnumerable<ZRpc> Clients => ValidatedClients;

    /// <summary>Back to square one for a new connection.</summary>
    public static void Reset()
    {
        ValidatedClients.Clear();
        s_serverConfig = null;
        ServerState = ServerModState.Unknown;
    }

    /// <summary>A client validated it has the mod.</summary>
    public static void AcceptClient(ZRpc rpc) => ValidatedClients.Add(rpc);

    public static bool IsAccepted(ZRpc rpc) => ValidatedClients.Contains(rpc);

    public static void ForgetClient(ZRpc rpc) => ValidatedClients.Remove(rpc);

    public static void OnServerPresent(ModConfig config)
    {
        ServerState = ServerModState.Present;
        s_serverConfig = config;
    }

    /// <summary>
    /// An earlier adopted configuration is left in place, but FeaturesEnabled is false for a client
    /// in this state.
    /// </summary>
    public static void OnServerMissing() => ServerState = ServerModState.Missing;
}
