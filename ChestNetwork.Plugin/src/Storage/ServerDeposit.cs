/*
 * Sends quick-stack deposits to the server and returns whatever the server did not store. Start
 * offers every stack that passes the deposit filter, and Store offers part or all of one chosen
 * stack. Offer plans targets, encodes the stacks, takes them out of the pack into Held and sends
 * one request. Only one request can be pending at a time. Answered settles that request against
 * the hold and gives the unstored units back to their slots. Resetting on a new session drops the
 * hold and Held.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ChestNetwork.Core;
using ChestNetwork.Core.Credit;
using ChestNetwork.Core.Deposit;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Net;
using ChestNetwork.Plugin.Telemetry;
using HarmonyLib;
using UnityEngine;

namespace ChestNetwork.Plugin.Storage;

/// Quick stacking on a dedicated server: the items leave the pack when the request goes out; what the server did not store comes back.
internal static class ServerDeposit
{
    /// <summary>
    /// Tracks the one outstanding request; its Held list defines which slots were taken and in what
    /// order.
    /// </summary>
    private static DepositHold s_hold = new();
    /// <summary>
    /// Item objects taken out of the pack, keyed by slot, so Answered can hand the same objects
    /// back.
    /// </summary>
    private static readonly Dictionary<int, ItemDrop.ItemData> Held = [];
    /// <summary>
    /// The no-target remainders from the last sent plan, kept so the report shown after the answer
    /// can include them.
    /// </summary>
    private static IReadOnlyList<DepositRemainder> s_noTarget = [];

    /// A new session must not inherit the last one's hold.
    [HarmonyPatch(typeof(ZNet), "Awake")]
    private static class ForgetOnNewSession
    {
        /// <summary>
        /// Any pending amounts are only logged here; the items in Held are dropped with the hold
        /// rather than returned.
        /// </summary>
        private static void Postfix()
        {
            foreach (var left in s_hold.Disconnected())
            {
                ChestNetworkPlugin.Log.LogWarning(
                    $"Quick stack sent without an answer before the connection closed: {left.Amount} {left.ItemId} left with the deposit.");
            }
            Held.Clear();
            s_hold = new();
        }
    }

    public static void Start(Player player)
    {
        Offer(player, Movable(player), tellNoTarget: false);
    }

    /// Deposits one stack, or part of it, from the pack.
    public static void Store(Player player, ItemDrop.ItemData item, int amount)
    {
        var inventory = player.GetInventory();
        var width = inventory.GetWidth();

        // Rejects items no longer in the pack, amounts below 1 and quest items.
        if (!inventory.ContainsItem(item) || amount < 1 || item.m_shared.m_questItem) return;
        var stack = GameSnapshots.CategorizedItems(inventory)
            .Select(categorized => categorized.Stack)
            .FirstOrDefault(stack => stack.Slot == GameSnapshots.SlotOf(item.m_gridPos, width));
        if (stack is null) return;

        if (InventoryProtection.IsProtected(stack, inventory.GetWidth(), true))
        {
            player.Message(MessageHud.MessageType.Center, "$chestnetwork_panel_protected");
            return;
        }

        // Caps the request at the stack size: asking for 80 from a stack of 50 offers 50.
        Offer(player, [stack with { Amount = System.Math.Min(amount, stack.Amount) }], tellNoTarget: true);
    }

    private static void Offer(Player player, IReadOnlyList<ItemStack> movable, bool tellNoTarget)
    {
        // A second request while one is pending would overwrite Held and the hold, so it is
        // refused.
        if (s_hold.IsPending)
        {
            player.Message(MessageHud.MessageType.Center, "$chestnetwork_store_preparing");
            return;
        }

        var planned = new DepositPlanner().Plan(movable, NetworkContext.Wide(player).Selected);
        var noTarget = planned.NoTarget.Select(remainder => remainder.ItemId).ToHashSet();
        // Stacks are dropped by item id, so every stack of an item with no target stays in the
        // pack.
        var stacks = movable.Where(stack => !noTarget.Contains(stack.ItemId)).ToList();

        if (tellNoTarget)
        {
            foreach (var remainder in planned.NoTarget)
            {
                player.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize("$chestnetwork_panel_no_target", Localization.instance.Localize(remainder.ItemId)));
            }
        }

        if (stacks.Count == 0)
        {
            // Only the full quick stack reports here; Store has already shown a message for each
            // item without a target.
            if (!tellNoTarget) Report(player, planned.NoRoom, planned.NoTarget, 0L, chests: 0);
            return;
        }

        var inventory = player.GetInventory();
        var width = inventory.GetWidth();
        var encoded = new Dictionary<int, byte[]>();
        foreach (var stack in stacks)
        {
            var pos = GameSnapshots.GridPosOf(stack.Slot!.Value, width);
            // A clone is encoded with the offered amount, so the pack item is unchanged until the
            // hold below is applied.
            var item = inventory.GetItemAt(pos.x, pos.y).Clone();
            item.m_stack = stack.Amount;
            encoded[stack.Slot.Value] = ItemBytes.Of(item);
        }

        // Arguments run left to right, so Hold fills s_hold.Held before it is read, and the byte
        // list follows the Held order.
        var message = new CreditMessage.Deposit(s_hold.Hold(stacks), s_hold.Held, s_hold.Held.Select(stack => encoded[stack.Slot!.Value]).ToList());
        CreditCodec.Encode([message]);
        foreach (var stack in s_hold.Held)
        {
            var pos = GameSnapshots.GridPosOf(stack.Slot!.Value, width);
            var item = inventory.GetItemAt(pos.x, pos.y);
            // A partial offer splits the stack: holding 20 from 50 leaves 30 in the slot and keeps
            // a 20-item clone.
            if (stack.Amount < item.m_stack)
            {
                var movedPart = item.Clone();
                movedPart.m_stack = stack.Amount;
                item.m_stack -= stack.Amount;
                inventory.Changed(false, false);
                Held[stack.Slot.Value] = movedPart;
            }
            else
            {
                Held[stack.Slot.Value] = item;
                inventory.RemoveItem(item);
            }
        }

        s_noTarget = planned.NoTarget;
        ModTelemetry.Credit("client", "deposit",
            s_hold.Held.Sum(stack => (long)stack.Amount));
        // The items are already out of the pack when the request leaves.
        CreditRpc.ToServer([message]);
    }

    /// The server's answer: what it did not store goes back to the pack.
    public static void Answered(CreditMessage.Deposited answer)
    {
        // A null result means the answer matches no pending request, so nothing changes.
        var returned = s_hold.Settle(answer.RequestId, answer.Stored);
        if (returned is null) return;

        var player = Player.m_localPlayer;
        foreach (var unit in returned)
        {
            var item = Held[unit.Slot];
            // The held object is reused with only the unstored count: 20 held and 15 stored
            // returns 5.
            item.m_stack = (int)unit.Units;
            GiveBack(player, item, unit.Slot);
        }
        Held.Clear();

        var stored = answer.Stored.Sum(unit => unit.Units);
        ModTelemetry.Credit("client", "deposited", stored);
        ModTelemetry.Record(stored, (metrics, units) => metrics.ItemsMoved.Record(units, "store"));

        // The report uses the no-target list saved when the request was sent, together with the
        // counts from the answer.
        if (player != null) Report(player, answer.NoRoom, s_noTarget, stored, answer.Chests);
    }

    private static void GiveBack(Player? player, ItemDrop.ItemData item, int slot)
    {
        // Without a local player, the returned units are only logged.
        if (player == null)
        {
            ChestNetworkPlugin.Log.LogError(
                $"Quick stack: {item.m_stack} {item.m_shared.m_name} not stored and no player to give them back to.");
            return;
        }

        var inventory = player.GetInventory();
        var pos = GameSnapshots.GridPosOf(slot, inventory.GetWidth());
        // Back into the slot the item left, if it is still free.
        if (inventory.GetItemAt(pos.x, pos.y) is null && inventory.AddItem(item, pos)) return;

        // An item that does not fit back in its old slot goes through ItemReturn, unless its stack
        // is zero.
        if (item.m_stack > 0) ItemReturn.GiveBack(player, item, inventory);
    }

    private static IReadOnlyList<ItemStack> Movable(Player player)
    {
        var inventory = player.GetInventory();
        return new DepositFilter(ChestNetworkPlugin.Settings.DepositSettings)
            .Select(GameSnapshots.CategorizedItems(inventory), inventory.GetWidth());
    }

    /// <summary>
    /// Records stored, no-room and no-target unit totals, then shows one top-left line for each
    /// item with no room.
    /// </summary>
    private static void Report(Player player, IReadOnlyList<DepositRemainder> noRoom,
        IReadOnlyList<DepositRemainder> noTarget, long stored, int chests)
    {
        ModTelemetry.Record((noRoom, noTarget, stored), (metrics, counts) =>
        {
            metrics.StoredUnits.Add(counts.stored, "stored");
            metrics.StoredUnits.Add(counts.noRoom.Sum(remainder => remainder.Amount), "no_room");
            metrics.StoredUnits.Add(counts.noTarget.Sum(remainder => remainder.Amount), "no_target");
        });
        foreach (var remainder in noRoom)
        {
            var name = Localization.instance.Localize(remainder.ItemId);
            player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$chestnetwork_store_full", name));
        }

        // One line says what moved.
        var done = stored > 0
            ? Localization.instance.Localize("$chestnetwork_store_done", stored.ToString(CultureInfo.InvariantCulture), chests.ToString(CultureInfo.InvariantCulture))
            : "$chestnetwork_store_nothing";
        player.Message(MessageHud.MessageType.Center, done);
    }
}
