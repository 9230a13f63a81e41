using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using ChestNetwork.Core.Credit;
using ChestNetwork.Plugin.Consumption;
using ChestNetwork.Plugin.Serving;
using HarmonyLib;
using UnityEngine;

namespace ChestNetwork.Plugin.Net;

/// <summary>
/// Drain requests of one client, drawn items back from the server. No client
/// state: the queries are one-time namespace listings and the drawing a one-time
/// request, so nothing needs handing back when something stops. Deliberately no
/// refusal or failure message either: a timeout on the client ends the attempt,
/// and the ownership protocol already refuses what its rules say to refuse.
/// </summary>
internal static class CreditRpc
{
    /// <summary>
    /// The first handler runs on the server for bytes from a peer, mapped to that peer's
    /// CreditPlayer. The second runs on a client for bytes from the server.
    /// </summary>
    internal static readonly PeerRpc Channel = new("ChestNetwork_Credit",
        (peer, bytes) => CreditServer.Receive(CreditPlayer.Of(peer), CreditCodec.Decode(bytes)),
        bytes => CreditSession.Receive(CreditCodec.Decode(bytes)));

    // The local client is its own peer: queue until Update instead of handling
    // re-entrantly from inside the caller (CreditSession.Send itself, or a drain
    // measuring its own response).
    private static readonly List<CreditMessage> LocalToServer = new();
    private static readonly List<CreditMessage> LocalToPlayer = new();

    public static void ToServer(IReadOnlyList<CreditMessage> messages)
    {
        // With no ZNet instance the messages are dropped.
        if (messages.Count == 0 || ZNet.instance == null) return;

        // On the server itself, messages are queued and delivered on the next Tick rather than
        // sent.
        if (ZNet.instance.IsServer()) LocalToServer.AddRange(messages);
        else Channel.ToServer(CreditCodec.Encode(messages));
    }

    public static void ToPlayer(long uid, IReadOnlyList<CreditMessage> messages)
    {
        if (messages.Count == 0) return;

        // A uid equal to this session's own id is the local player, so its messages are queued as
        // well.
        if (uid == ZDOMan.GetSessionID()) LocalToPlayer.AddRange(messages);
        else
        {
            var peer = ZNet.instance.GetPeer(uid);
            // When no peer has this uid (for example, it has disconnected), the messages are
            // dropped.
            if (peer != null) Channel.ToPeer(peer, CreditCodec.Encode(messages));
        }
    }

    public static void Tick()
    {
        if (LocalToServer.Count > 0)
        {
            // The queue is emptied even if this is no longer the server, so such a batch is
            // discarded, not kept.
            var batch = Take(LocalToServer);
            if (ZNet.instance != null && ZNet.instance.IsServer())
                CreditServer.Receive(CreditPlayer.Local(), batch);
        }

        if (LocalToPlayer.Count > 0) CreditSession.Receive(Take(LocalToPlayer));
    }

    private static List<CreditMessage> Take(List<CreditMessage> queue)
    {
        // The batch is copied before the queue is cleared. Messages queued while it is handled
        // therefore wait for the next Tick instead of joining this batch.
        var batch = new List<CreditMessage>(queue);
        queue.Clear();
        return batch;
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
    private static class ResetOnNewSession
    {
        // Anything sent during the connection dropped, and the round trip raced
        // the new world's first batch (which would then be answered with an
        // error naming a service that does not exist yet).
        [SuppressMessage("SonarAnalyzer.CSharp", "S3011:Reflection should not be used to increase accessibility of classes, methods, or fields",
            Justification = "Required by Harmony.")]
        private static void Postfix()
        {
            LocalToServer.Clear();
            LocalToPlayer.Clear();
        }
    }
}
