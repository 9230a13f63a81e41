/*
 * Tracks credits reserved for single game actions, keyed by an increasing request id. Ask stores a
 * pending entry and sends one batch of item and piece reserves to the server. Reserved records
 * each grant and runs the callback once the credit is answered. Spend and SpendPiece acknowledge
 * consumption. Finish drops the entry and releases whatever the credit still holds; it is called
 * directly or by Tick once an entry is fifteen seconds old. Reclaimed lets the session check these
 * credits before its own.
 */
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core;
using ChestNetwork.Core.Credit;
using ChestNetwork.Plugin.Net;
using ChestNetwork.Plugin.Telemetry;
using HarmonyLib;
using UnityEngine;

namespace ChestNetwork.Plugin.Consumption;

/// <summary>
/// Per-action credits, asked once before a game decision. The callback runs when every
/// reserve is answered; credits are released when the action finishes or expires.
/// </summary>
internal static class ActionCredits
{
    private static readonly Dictionary<long, Pending> Credits = new();
    /// <summary>
    /// Seconds of Time.time an entry may live: one asked at 100 is finished by Tick at or after
    /// 115, answered or not.
    /// </summary>
    private const float Lifetime = 15f;
    private static long s_lastId;

    private sealed class Pending
    {
        public Pending(ActionCredit credit, System.Action<ActionCredit> ready, float askedAt) =>
            (Credit, Ready, AskedAt) = (credit, ready, askedAt);

        public ActionCredit Credit { get; }
        public System.Action<ActionCredit> Ready { get; }
        public float AskedAt { get; }
        /// <summary>
        /// Set before the callback runs, so a later Reserved for an already answered request does
        /// not invoke it a second time.
        /// </summary>
        public bool Started { get; set; }
    }

    public static void Ask(IEnumerable<CreditNeed> needs, IEnumerable<PiecePin> pieces,
        System.Action<ActionCredit> ready)
    {
        ActionCredit credit = new(++s_lastId, needs, pieces);
        Credits[credit.RequestId] = new Pending(credit, ready, Time.time);
        // A credit with nothing to reserve is answered at once: the callback runs synchronously
        // inside Ask and no message is sent.
        if (credit.IsAnswered)
        {
            Answered(credit.RequestId);
            return;
        }
        CreditRpc.ToServer([
            .. credit.Asks.Select(ask => (CreditMessage)new CreditMessage.Reserve(
                credit.RequestId, ask.Item, ask.Units, ask.Minimum)),
            .. credit.Pieces.Select(pin => (CreditMessage)new CreditMessage.ReservePiece(
                credit.RequestId, pin))]);
        ModTelemetry.Credit("client", "action_asked",
            credit.Asks.Sum(ask => ask.Units) + credit.Pieces.Count);
    }

    public static void Reserved(CreditMessage.Reserved reserved)
    {
        // No entry means the request was finished, expired or cleared, so the grant is released
        // rather than left held for an action that is gone.
        if (!Credits.TryGetValue(reserved.RequestId, out Pending pending))
        {
            Release(new[] { reserved.CreditId });
            return;
        }
        pending.Credit.Granted(reserved.Item, reserved.CreditId, reserved.Units);
        if (pending.Credit.IsAnswered && !pending.Started) Answered(reserved.RequestId);
    }

    public static Returned? Reclaimed(long creditId, long units)
    {
        Pending pending = Credits.Values.FirstOrDefault(p => p.Credit.Holds(creditId));
        // Null lets the caller fall back to the session's own credits.
        return pending is null ? null : pending.Credit.Reclaim(creditId, units);
    }

    /// <summary>
    /// Both spend methods return false and send nothing when the credit cannot cover the spend;
    /// otherwise each consumption is acknowledged to the server.
    /// </summary>
    public static bool Spend(ActionCredit credit, ItemKey item, long units) =>
        Acknowledge(credit.Spend(item, units));

    public static bool SpendPiece(ActionCredit credit, PiecePin pin)
    {
        Consumed? used = credit.SpendPiece(pin);
        return Acknowledge(used is null ? null : new[] { used });
    }

    public static void Finish(ActionCredit credit)
    {
        // Removing the entry first sends any Reserved that still arrives for this request down the
        // release path in Reserved.
        Credits.Remove(credit.RequestId);
        Release(credit.Release());
    }

    private static bool Acknowledge(IReadOnlyList<Consumed>? acknowledgments)
    {
        if (acknowledgments is null) return false;
        CreditRpc.ToServer([.. acknowledgments.Select(
            consumed => (CreditMessage)new CreditMessage.Acknowledge(consumed))]);
        ModTelemetry.Credit("client", "action_paid", acknowledgments.Sum(consumed => consumed.Units));
        return true;
    }

    public static void Tick()
    {
        // ToList snapshots the expired entries because Finish removes from the dictionary while
        // they are being visited.
        foreach (Pending pending in Credits.Values.Where(p => Time.time - p.AskedAt >= Lifetime).ToList())
            Finish(pending.Credit);
    }

    private static void Answered(long requestId)
    {
        Pending pending = Credits[requestId];
        pending.Started = true;
        pending.Ready(pending.Credit);
    }

    private static void Release(IReadOnlyList<long> creditIds) =>
        CreditRpc.ToServer(creditIds.Select(id => (CreditMessage)new CreditMessage.Release(id)).ToList());

    /// <summary>A new session starts with no pending credits: those left over belong to the
    /// connection that held them.</summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    private static class ResetOnNewSession
    {
        private static void Postfix() => Credits.Clear();
    }
}
