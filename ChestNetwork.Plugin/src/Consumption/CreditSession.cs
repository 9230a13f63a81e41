/*
 * Runs the client side of the credit protocol, driven by Tick and Receive. Tick expires action
 * credits every call and, at most every 0.1 s while active with a local player, batches releases
 * and asks derived from the current action intent, the inventory and the usable chests. Receive
 * hands deposit answers and reservations on before the Active check, then, only when active,
 * records grants and answers reclaims, trying action credits before the shared client. Pay spends
 * from the inventory and the shared client's credits. The client is built lazily and dropped on
 * each ZNet.Awake.
 */
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core;
using ChestNetwork.Core.Credit;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Keeping;
using ChestNetwork.Plugin.Net;
using ChestNetwork.Plugin.Storage;
using ChestNetwork.Plugin.Telemetry;
using HarmonyLib;
using UnityEngine;

namespace ChestNetwork.Plugin.Consumption;

/// <summary>
/// The client's side of the credit protocol: asks the server for credits against the current
/// action intent, releases those no longer needed, answers reclaims, and pays consumption from
/// inventory and credits, acknowledging what was spent.
/// </summary>
internal static class CreditSession
{
    internal sealed record Usable(
        NetworkContext Context,
        IReadOnlyList<ContainerSnapshot> Chests,
        ResourceCount Stock);

    private static CreditClient? s_client;
    private static Usable? s_network;
    private static float s_nextTick;
    private const float TickInterval = 0.1f;

    public static bool Active =>
        ServerKeeping.ForLocalPlayer && NetworkSession.FeaturesEnabled;

    /// <summary>
    /// The withdrawable part of the synced chests, each chest less its reserve, rebuilt when the
    /// network context changes and reused in between.
    /// </summary>
    public static Usable Network(Player player)
    {
        NetworkContext context = NetworkContext.Wide(player);
        // The cache is rebuilt only when the wide context compares different; otherwise the
        // earlier chests and stock are returned as they are.
        if (s_network is null || s_network.Context != context)
        {
            int reserve = NetworkSession.Config.ChestReserve;
            List<ContainerSnapshot> chests = context.Selected
                .Select(chest => chest with
                {
                    Items = ChestReserve.Usable(chest.Items, reserve),
                })
                .ToList();
            s_network = new Usable(context, chests, new ResourceCounter(NetworkSession.Config).Count(null, chests));
        }
        return s_network;
    }

    /// <summary>The stock counted over the credit client's source.</summary>
    public static ResourceCount Stock() =>
        new ResourceCounter(NetworkSession.Config).Count(null, [Client().Source]);

    /// <summary>
    /// Pays a use the game accepted from the inventory and the credits held, acknowledges the
    /// spent credits to the server and removes the inventory part. False leaves consumption to
    /// vanilla.
    /// </summary>
    public static bool Pay(Player player, IReadOnlyList<Requirement> needs, object requirements)
    {
        // Null means inventory plus held credits cannot cover the requirements, and the caller
        // then lets the game consume normally.
        CreditSpending? spending = Client().Spend(needs, GameSnapshots.Items(player.GetInventory()), Time.time);
        if (spending is null)
        {
            ChestNetworkPlugin.Log.LogWarning("Inventory and credits short of the use the game accepted: vanilla consumption.");
            return false;
        }
        // Only the credit part is acknowledged; the inventory part is removed locally below.
        CreditRpc.ToServer(spending.Acknowledgments.Select(
            consumed => (CreditMessage)new CreditMessage.Acknowledge(consumed)).ToList());
        ModTelemetry.Credit("client", "paid", spending.Acknowledgments.Sum(consumed => consumed.Units));
        // Telemetry tags the use as build only in placement mode with the inventory screen closed;
        // anything else counts as craft.
        string kind = player.InPlaceMode() && !InventoryGui.IsVisible() ? "build" : "craft";
        ModTelemetry.Record((requirements, kind),
            (metrics, use) => ModTelemetry.RecordConsumptionWait(metrics, use.Item1, use.Item2));
        bool includeEquipped = NetworkSession.Config.AllowEquippedItems;
        foreach (Withdrawal withdrawal in spending.FromInventory)
            InventoryOps.Remove(player.GetInventory(), withdrawal.ItemId, withdrawal.Quality, withdrawal.Amount, includeEquipped);
        return true;
    }

    /// <summary>
    /// Created on first use and kept until the next ZNet.Awake clears it.
    /// </summary>
    private static CreditClient Client() =>
        s_client ??= new CreditClient(NetworkSession.Config, null);

    public static void Tick()
    {
        // Runs before the gate so action credits still expire when the feature is off or there is
        // no local player.
        ActionCredits.Tick();
        Player player = Player.m_localPlayer;
        if (!Active || player == null || Time.time < s_nextTick) return;
        // Throttle: a pass at 10.03 s sets the next one to 10.13 s, so there are at most ten
        // passes a second.
        s_nextTick = Time.time + TickInterval;

        CreditClient client = Client();
        List<Requirement> intent = Ownership.ActionIntent.Current(player);
        List<CreditMessage> messages = [];
        List<ItemStack> items = GameSnapshots.Items(player.GetInventory());

        // Releases are worked out even when the intent is empty; asks are only made when something
        // is intended.
        foreach (long id in client.ToRelease(
                     intent,
                     items,
                     Time.time))
        {
            messages.Add(new CreditMessage.Release(id));
            ModTelemetry.Credit("client", "released", 0);
        }
        if (intent.Count > 0)
        {
            IEnumerable<CreditAsk> asks = client.ToAsk(
                intent,
                items,
                Network(player).Chests,
                Time.time);
            foreach (CreditAsk ask in asks)
            {
                messages.Add(new CreditMessage.Ask(ask.Item, ask.Units, ask.Minimum));
                ModTelemetry.Credit("client", "asked", ask.Units);
            }
        }
        CreditRpc.ToServer(messages);
    }

    public static void Receive(IReadOnlyList<CreditMessage> messages)
    {
        // Deposit answers and reservations are dispatched before the Active check, so they are
        // handled even when the feature is off.
        foreach (CreditMessage.Deposited deposited in messages.OfType<CreditMessage.Deposited>())
            ServerDeposit.Answered(deposited);
        foreach (CreditMessage.Reserved reserved in messages.OfType<CreditMessage.Reserved>())
            ActionCredits.Reserved(reserved);
        if (!Active) return;

        CreditClient client = Client();
        List<CreditMessage> returns = new();
        foreach (CreditMessage message in messages)
        {
            if (message is CreditMessage.Granted grant)
            {
                client.Granted(grant.CreditId, grant.Item, grant.Units, Time.time);
                // A grant of zero units is logged as a refusal but is still passed to the client.
                ModTelemetry.Credit("client", grant.Units > 0 ? "granted" : "refused", grant.Units);
                continue;
            }
            if (message is not CreditMessage.Reclaim reclaim) continue;
            // Action credits are checked first; only a credit none of them holds is reclaimed from
            // the shared client.
            Returned? returned = ActionCredits.Reclaimed(reclaim.CreditId, reclaim.Units)
                ?? client.Reclaimed(reclaim.CreditId, reclaim.Units);
            returns.Add(new CreditMessage.Answer(returned));
            ModTelemetry.Credit("client", "reclaimed", returned.Given);
        }
        // Every reclaim gets one answer, and the answers are sent together after the loop.
        CreditRpc.ToServer(returns);
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    private static class ResetOnNewSession
    {
        private static void Postfix() => s_client = null;
    }
}
