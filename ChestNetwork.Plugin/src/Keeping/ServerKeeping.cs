using System;
using BepInEx;
using ChestNetwork.Core;
using ChestNetwork.Core.Keeping;
using ChestNetwork.Plugin.Net;

namespace ChestNetwork.Plugin.Keeping;

/// <summary>
/// Server-supported chest keeping, on a client: the host keeps the chests for the players there.
/// </summary>
internal static class ServerKeeping
{
  /// <summary>
  /// Whether this process is a dedicated server.
  /// </summary>
  public static bool DedicatedProcess =>
    Paths.ProcessName.StartsWith("valheim_server", StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// Whether this is a client of a server with the mod that keeps the chests.
  /// </summary>
  public static bool OnClient =>
    NetworkSession.IsClient &&
    NetworkSession.ServerState is NetworkSession.ServerModState.Present &&
    NetworkSession.Config.ServerKeepsChests;

  /// <summary>
  /// Whether a chest is in safe keeping as far as this player can see: always on a client of a server
  /// keeping them, and by its own settings everywhere else.
  /// </summary>
  public static bool ForLocalPlayer => OnClient || ChestKeeper.Keeps;

  /// <summary>
  /// Hands a chest back to the server, which is where its keeping happens on a client of one.
  /// </summary>
  public static void GiveBack(ZNetView view)
  {
    // With no network instance or no server peer, nothing is handed back.
    ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
    // Only the current owner can hand the chest over. A chest owned elsewhere is left as it is.
    if (server is not null && view.IsValid() && view.IsOwner())
      view.GetZDO().SetOwner(server.m_uid);
  }

  /// <summary>
  /// What this client announces in the handshake: its local config, with whether chests are kept as the
  /// keeping rules announce it.
  /// </summary>
  public static ModConfig Announced(ModConfig local) =>
    local with
    {
      ServerKeepsChests = ChestKeeping.Announced(
        ChestNetworkPlugin.Settings.Enabled,
        ZNet.instance != null && ZNet.instance.IsServer())
    };
}
