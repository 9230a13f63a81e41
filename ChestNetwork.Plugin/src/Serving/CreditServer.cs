/*
 * Runs the host side of the chest network's credit scheme: it answers players' credit,
 * reservation, acknowledgement and deposit messages, and keeps a followed-chest table in step with
 * the game's chest ZDOs. Requests go through Grant, which refreshes the followed chests near the
 * player and then asks the shared CreditDesk. Tick and the per-message path call Review, Settle
 * and SendReclaims, so the desk's view of chest contents, debts and pending reclaims stays
 * current. A Harmony prefix on chest opening holds back opens of lent-out chests in the
 * OpeningGate until reclaims are answered or a safety delay passes. HandOverDue then reopens them.
 * All state is static and is reset when a new ZNet wakes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core;
using ChestNetwork.Core.Credit;
using ChestNetwork.Core.Deposit;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Keeping;
using ChestNetwork.Plugin.Net;
using HarmonyLib;
using UnityEngine;

namespace ChestNetwork.Plugin.Serving
{
    internal static class CreditServer
    {
        /// <summary>
        /// Seconds between passes over the followed chests in Tick.
        /// </summary>
        private const float ReviewInterval = 0.25f;
        private static float s_nextReview;
        /// <summary>
        /// Seconds between credit-ledger telemetry samples.
        /// </summary>
        private const float SampleInterval = 10f;
        private static float s_nextSample;
        /// <summary>
        /// Set only while HandOver replays a deferred open, so that the Opening prefix lets the
        /// replayed call through instead of deferring it again.
        /// </summary>
        private static bool s_handingOver;
        /// <summary>
        /// Running total of debt units written off this session; it is reset to zero on a new ZNet.
        /// </summary>
        internal static long WrittenOffUnits { get; private set; }

        /// <summary>
        /// Handles a batch of messages from one player and sends all replies back in a single RPC
        /// after the batch, not one per message.
        /// </summary>
        public static void Receive(CreditPlayer player, IReadOnlyList<CreditMessage> messages)
        {
            var replies = new List<CreditMessage>();
            foreach (var message in messages)
            {
                switch (message)
                {
                    case CreditMessage.Ask ask:
                    {
                        // A zero or negative unit count, or a host that does not keep chests,
                        // gives no credit; the reply then carries credit id 0 and 0 remaining,
                        // which serves as the refusal.
                        var credit = ChestKeeper.Keeps && ask.Units > 0
                            ? Grant(player, ask.Item, network => s_desk.Ask(player.Uid, ask.Item, ask.Units, network, ask.Minimum))
                            : null;
                        Telemetry.ModTelemetry.Credit("server", credit != null ? "granted" : "refused", credit?.Remaining ?? 0);
                        replies.Add(new CreditMessage.Granted(ask.Item, credit?.Id ?? 0, credit?.Remaining ?? 0));
                        break;
                    }
                    case CreditMessage.Acknowledge acknowledge:
                        Acknowledged(player, acknowledge.Consumed);
                        break;
                    case CreditMessage.Answer answer:
                        s_desk.Answer(player.Uid, answer.Returned);
                        break;
                    case CreditMessage.Release release:
                        s_desk.Release(player.Uid, release.CreditId);
                        break;
                    case CreditMessage.Deposit deposit:
                        replies.Add(Deposit(player, deposit));
                        break;
                    case CreditMessage.Reserve reserve:
                    {
                        // Same as Ask, but AskExact receives the configured action credit cap, and
                        // the reply echoes the request id so the client can match it.
                        var credit = ChestKeeper.Keeps && reserve.Units > 0
                            ? Grant(player, reserve.Item, network => s_desk.AskExact(player.Uid, reserve.Item, reserve.Units, network, reserve.Minimum, ChestNetworkPlugin.Settings.ActionCreditCap))
                            : null;
                        Telemetry.ModTelemetry.Credit("server", credit != null ? "action_granted" : "action_refused", credit?.Remaining ?? 0);
                        replies.Add(new CreditMessage.Reserved(reserve.RequestId, reserve.Item, credit?.Id ?? 0, credit?.Remaining ?? 0));
                        break;
                    }
                    case CreditMessage.ReservePiece reserve:
                    {
                        // Piece reservations have no unit check: the pinned chest slot's piece
                        // decides what can be granted.
                        var credit = ChestKeeper.Keeps
                            ? Grant(player, reserve.Pin.Item, network => s_desk.AskPiece(player.Uid, reserve.Pin, ServerChests.PieceAt(reserve.Pin.Chest, reserve.Pin.Slot), network))
                            : null;
                        Telemetry.ModTelemetry.Credit("server", credit != null ? "piece_granted" : "piece_refused", credit?.Remaining ?? 0);
                        replies.Add(new CreditMessage.Reserved(reserve.RequestId, reserve.Pin.Item, credit?.Id ?? 0, credit?.Remaining ?? 0));
                        break;
                    }
                }
            }
            Net.CreditRpc.ToPlayer(player.Uid, replies);
            Telemetry.ModTelemetry.CreditsChanged(s_desk.Ledger);

            // Replies and grants may have created reclaims on other players' credits, so they are
            // pushed out right away.
            SendReclaims();

            // 답한 통 하나가 열림을 풀었을 수 있다.
            HandOverDue();
        }

        /// <summary>
        /// Called repeatedly by the host. Deferred openings are handed over on every call, while
        /// chest reviews are throttled to ReviewInterval.
        /// </summary>
        public static void Tick()
        {
            HandOverDue();

            // With no followed chests there is nothing to review, and the timer is not advanced.
            if (Chests.Count == 0 || Time.time < s_nextReview)
            {
                return;
            }

            s_nextReview = Time.time + ReviewInterval;

            if (Time.time >= s_nextSample)
            {
                s_nextSample = Time.time + SampleInterval;
                Telemetry.ModTelemetry.CreditSample(s_desk.Ledger);
            }

            var changed = false;
            // Iterates over a copy because Review can remove a vanished chest from Chests during
            // the loop.
            foreach (var pair in Chests.ToList())
            {
                changed |= Review(pair.Key, pair.Value);
            }

            // Debts and reclaims are recomputed only when some chest's state on the desk actually
            // changed.
            if (changed)
            {
                Settle();
                SendReclaims();
            }
        }

        /// <summary>
        /// Harmony prefix body: returning true lets the game open the chest, returning false
        /// swallows the request. Chests this session does not own, does not follow, has marked
        /// absent, or that the player may not access go straight to the game.
        /// </summary>
        private static bool Opening(Container container, long uid, long playerId)
        {
            if (s_handingOver || !ChestKeeper.Keeps)
            {
                return true;
            }

            var zNetView = container.m_nview;
            if (zNetView == null || !zNetView.IsValid() || !zNetView.IsOwner())
            {
                return true;
            }

            var chestId = GameSnapshots.IdOf(container);
            if (!Chests.TryGetValue(chestId, out var followed)
                || !followed.Present || !container.CheckAccess(playerId))
            {
                return true;
            }

            // An opening already waits on this chest, so the new requester joins the gate. If the
            // gate forbids the request, the requester gets a negative open response. Either way
            // the original call is suppressed.
            if (s_gate.IsWaiting(chestId))
            {
                if (s_gate.Request(chestId, uid, playerId, true, Time.time) == OpeningDecision.Forbid)
                {
                    Telemetry.ModTelemetry.Credit("server", "open_refused", 0);
                    zNetView.InvokeRPC(uid, "RPC_OpenResponse", false);
                }

                return false;
            }

            // Marks the chest as leaving and sends reclaims before asking the gate, so the gate's
            // "awaits reclaim" answer reflects those reclaims.
            s_desk.Ledger.Leaving(chestId);
            SendReclaims();

            // Hold means the open is queued until HandOverDue releases it. Otherwise the chest
            // leaves the desk now and the game opens it at once.
            var decision = s_gate.Request(chestId, uid, playerId, s_desk.Ledger.AwaitsReclaim(chestId), Time.time);
            if (decision == OpeningDecision.Hold)
            {
                return false;
            }

            Telemetry.ModTelemetry.Credit("server", "open_now", 0);
            Telemetry.ModTelemetry.CreditOpenWait("now", 0.0);
            Leave(chestId, followed, DebtCause.Opening);
            return true;
        }

        internal static IReadOnlyList<CreditDebt> Debts => s_desk.Ledger.Debts;

        /// <summary>
        /// Reloads debts saved by an earlier run. Each chest a debt names is followed as not
        /// present with revision 0, so the next Review reads its contents.
        /// </summary>
        internal static void Restore(IReadOnlyList<CreditDebt> debts)
        {
            foreach (var debt in debts)
            {
                s_desk.Ledger.Restore(debt);

                foreach (var chestId in debt.Chests)
                {
                    if (!Chests.ContainsKey(chestId)
                        && ServerChests.ParseId(chestId) is {} id)
                    {
                        Chests[chestId] = new Followed(id);
                    }
                }

                Telemetry.ModTelemetry.Credit("server", "debt_restored", debt.Units);
                ChestNetworkPlugin.Log.LogInfo(
                    $"Credit debt restored from the debts file: {debt.Units} {debt.Item.ItemId} " +
                    $"(quality {debt.Item.Quality}) owed by peer {debt.PlayerId} (session that saved), " +
                    $"cause {DebtResult(debt.Cause)}, chests {string.Join(", ", debt.Chests)}.");
            }

            // Restored debts may already be coverable from chest contents, so they are settled
            // immediately.
            Settle();
            Telemetry.ModTelemetry.CreditsChanged(s_desk.Ledger);
        }

        /// <summary>이 플러그인이 리스를 들고 있는 통인지.</summary>
        internal static bool Engages(string chestId) => s_desk.Ledger.Engages(chestId);

        private static IEnumerable<DueOpening> DueOpenings()
        {
            // The configured delay is in milliseconds and the gate works in seconds, for example
            // 1500 becomes 1.5. It is reread on each call, so config changes apply to waiting
            // openings.
            s_gate.SafetyDelay = NetworkSession.Config.OpeningSafetyDelay / 1000.0;
            return s_gate.Due(s_desk.Ledger.AwaitsReclaim, Time.time);
        }

        private static void HandOverDue()
        {
            // Cheap exit for the common case of no deferred openings.
            if (s_gate.Waiting == 0)
            {
                return;
            }

            foreach (var due in DueOpenings())
            {
                Telemetry.ModTelemetry.Credit("server", due.Answered ? "open_answered" : "open_timeout", 0);
                Telemetry.ModTelemetry.CreditOpenWait(due.Answered ? "answered" : "timeout", due.Waited * 1000.0);
                ChestNetworkPlugin.Log.LogInfo(
                    $"Opening of chest {due.Opening.Chest} for peer {due.Opening.Requester}: " +
                    $"{Math.Round(due.Waited * 1000.0)} ms for the reclaims " +
                    $"({(due.Answered ? "answered" : "safety delay reached")}).");

                // An answered opening records debts as Opening; one released by the safety delay
                // records them as OpeningTimeout.
                HandOver(due.Opening, due.Answered ? DebtCause.Opening : DebtCause.OpeningTimeout);
            }
        }

        /// <summary>
        /// Replays a deferred open request against the live container after the chest has left the
        /// desk.
        /// </summary>
        private static void HandOver(PendingOpening opening, DebtCause cause)
        {
            var container = ServerChests.ParseId(opening.Chest) is { } id
                ? ServerChests.Instance(id)
                : null;

            if (container == null || !CreditPlayer.IsConnected(opening.Requester)
                || !Chests.TryGetValue(opening.Chest, out var followed))
            {
                // 통이 사라졌거나 요청자가 떠났다 — 열지 않는다
                s_desk.Ledger.Stays(opening.Chest);
                return;
            }

            // Leave runs before the replay so the chest is off the desk by the time the player
            // sees its contents.
            Leave(opening.Chest, followed, cause);

            // The flag makes the Opening prefix return true for this nested call. The finally
            // block clears it even if the game's handler throws.
            s_handingOver = true;
            try
            {
                container.RPC_RequestOpen(opening.Requester, opening.PlayerId);
            }
            finally
            {
                s_handingOver = false;
            }
        }

        /// <summary>
        /// Takes a chest out of lending: it is marked not present locally, and the desk records
        /// why, so credits drawn on it can become debts with that cause.
        /// </summary>
        private static void Leave(string chestId, Followed followed, DebtCause cause)
        {
            followed.Present = false;
            s_desk.ChestLeft(chestId, true, cause);
        }

        /// <summary>
        /// Refreshes every chest in the player's reachable network on the desk before the callback
        /// asks for credit against those chest ids.
        /// </summary>
        private static CreditLine Grant(CreditPlayer player, ItemKey item, Func<IReadOnlyList<string>, CreditLine> ask)
        {
            var network = ServerSnapshots.Network(player.Position, player.PlayerId);
            FollowAll(network);
            return ask(network.Chests.Select(chest => chest.Id).ToList());
        }

        private static void Acknowledged(CreditPlayer player, Consumed consumed)
        {
            // The credit's chests are reviewed first, so the desk acknowledges against their
            // current contents.
            var credit = s_desk.Ledger.Credits.FirstOrDefault(c => c.Id == consumed.CreditId);
            if (credit != null)
            {
                foreach (var chestId in credit.Chests)
                {
                    if (Chests.TryGetValue(chestId, out var followed))
                    {
                        Review(chestId, followed);
                    }
                }
            }

            // The pin is read before Acknowledge, which may close the credit it belongs to.
            var pin = s_desk.PinOf(consumed.CreditId);
            var result = s_desk.Acknowledge(player.Uid, consumed.CreditId, consumed.Units);
            Telemetry.ModTelemetry.Credit("server", result.KnownCredit ? "acknowledged" : "unknown", consumed.Units);

            if (result.KnownCredit && result.Debt > 0)
            {
                var debtResult = DebtResult(result.Cause);
                Telemetry.ModTelemetry.Credit("server", debtResult, result.Debt);
                // Accumulates owed units per cause label, e.g. 4 then 6 units of debt_withdrawn
                // give 10.
                DebtUnits[debtResult] = (DebtUnits.TryGetValue(debtResult, out var owed) ? owed : 0L) + result.Debt;
            }

            if (!result.KnownCredit)
            {
                ChestNetworkPlugin.Log.LogWarning(
                    $"Player {player.Name} used {consumed.Units} {consumed.Item.ItemId} of an unknown credit " +
                    $"{consumed.CreditId}: nothing withdrawn.");
            }
            else if (result.Debt > 0)
            {
                ChestNetworkPlugin.Log.LogInfo(
                    $"Player {player.Name} owes {result.Debt} {consumed.Item.ItemId} to the network " +
                    $"(credit {consumed.CreditId}, cause {DebtResult(result.Cause)}).");
            }

            Apply(result.Withdrawals, pin);

            if (result.Debt > 0)
            {
                Settle();
            }
        }

        /// <summary>
        /// Takes what chests now allow toward outstanding debts, then writes off debts the desk
        /// gives up on, tracking how much of the restored debt was paid off.
        /// </summary>
        private static void Settle()
        {
            var restoredOwed = RestoredOwed();
            var settled = s_desk.SettleDebts();
            if (settled.Count > 0)
            {
                Telemetry.ModTelemetry.Credit("server", "debt_settled", settled.Sum(w => w.Units));
            }

            Apply(settled);

            foreach (var debt in s_desk.WriteOffDebts())
            {
                WrittenOffUnits += debt.Units;
                Telemetry.ModTelemetry.Credit("server", "debt_written_off", debt.Units);
                if (debt.Restored)
                {
                    restoredOwed -= debt.Units;
                    Telemetry.ModTelemetry.Credit("server", "debt_restored_written_off", debt.Units);
                }

                ChestNetworkPlugin.Log.LogWarning(
                    $"Credit debt written off: {debt.Units} {debt.Item.ItemId} (quality {debt.Item.Quality}) " +
                    $"owed by peer {debt.PlayerId}, cause {DebtResult(debt.Cause)}, " +
                    $"nothing left in chests {string.Join(", ", debt.Chests)}.");
            }

            // Paid-off restored units are the amount before, minus restored units written off,
            // minus what is still owed. For example, 30 before, 10 written off and 5 left gives 15
            // settled.
            var restoredSettled = restoredOwed - RestoredOwed();
            if (restoredSettled > 0)
            {
                Telemetry.ModTelemetry.Credit("server", "debt_restored_settled", restoredSettled);
                ChestNetworkPlugin.Log.LogInfo(
                    $"Restored credit debts settled: {restoredSettled} units taken from their chests.");
            }
        }

        private static long RestoredOwed() =>
            s_desk.Ledger.Debts.Where(debt => debt.Restored).Sum(debt => debt.Units);

        /// <summary>
        /// Turns a cause into a telemetry and log label, e.g. OpeningTimeout becomes
        /// "debt_openingtimeout".
        /// </summary>
        private static string DebtResult(DebtCause cause) => "debt_" + cause.ToString().ToLowerInvariant();

        /// <summary>
        /// Moves the withdrawn items out of the real chests and then rereads those chests so the
        /// desk matches them. The pin is passed only for piece credits.
        /// </summary>
        private static void Apply(IReadOnlyList<Withdrawn> withdrawals, PiecePin pin = null)
        {
            if (withdrawals.Count == 0)
            {
                return;
            }

            ServerChests.Apply(withdrawals, pin);
            Reread(withdrawals.Select(w => w.Chest));
        }

        private static void Reread(IEnumerable<string> chests)
        {
            foreach (var chestId in chests.Distinct())
            {
                if (Chests.TryGetValue(chestId, out var followed))
                {
                    // Setting Revision to uint.MaxValue defeats Review's unchanged-revision
                    // shortcut, so the chest is reloaded even though its ZDO revision may not have
                    // moved yet.
                    followed.Revision = uint.MaxValue;
                    Review(chestId, followed);
                }
            }
        }

        public static bool IsOpening(string chestId) => s_gate.IsWaiting(chestId);

        // --- 뒤따라가기: 네트워크 아이템이 바닐라 결제기를 넘지 않게 한다 ---

        private static readonly Dictionary<string, Followed> Chests = new();

        private static CreditDesk s_desk = new();

        private static OpeningGate s_gate = new();

        /// <summary>
        /// Debt units per cause label for this session, filled in Acknowledged.
        /// </summary>
        internal static Dictionary<string, long> DebtUnits { get; } = new();

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
        private static class ResetOnNewSession
        {
            /// <summary>
            /// A new ZNet means a new session, so credits, waiting openings, counters and followed
            /// chests, and the zones scanned for them, are all dropped.
            /// </summary>
            private static void Postfix()
            {
                s_desk = new CreditDesk();
                s_gate = new OpeningGate();
                WrittenOffUnits = 0L;
                DebtUnits.Clear();
                s_nextSample = 0f;
                Chests.Clear();
                ServerSnapshots.Clear();
            }
        }

        /// <summary>
        /// Local record of one chest: Present says whether the desk currently counts it as usable,
        /// and Revision is the ZDO data revision last loaded into the desk.
        /// </summary>
        private sealed class Followed
        {
            public Followed(ZDOID id) => Id = id;

            public ZDOID Id { get; }
            public bool Present { get; set; }
            public uint Revision { get; set; }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.RPC_RequestOpen))]
        private static class OpeningPatch
        {
            private static HashSet<string> s_errorTypes = new();

            /// <summary>
            /// Any exception in the deferral logic falls back to the game's normal open. Each
            /// distinct exception type and message is logged only once.
            /// </summary>
            private static bool Prefix(Container __instance, long uid, long playerID)
            {
                try
                {
                    return Opening(__instance, uid, playerID);
                }
                catch (Exception e)
                {
                    if (s_errorTypes.Add(e.GetType().Name + ": " + e.Message))
                    {
                        ChestNetworkPlugin.Log.LogError(
                            $"Deferring the opening of a kept chest failed: {e}");
                    }

                    return true;
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
        private static class ForgetOnDisconnect
        {
            /// <summary>
            /// Only the server tracks credits, so drops are ignored on clients. The leaving peer's
            /// credits are handed to the desk.
            /// </summary>
            private static void Prefix(ZNet __instance, ZNetPeer peer)
            {
                if (__instance.IsServer() && peer != null)
                {
                    s_desk.Disconnected(peer.m_uid);
                    Telemetry.ModTelemetry.CreditsChanged(s_desk.Ledger);
                }
            }
        }

        /// <summary>
        /// Records a snapshot chest on the desk and follows it at its current revision. It returns
        /// true only when a chest already known as absent turns up again. Chests whose id does not
        /// parse or whose ZDO is missing are skipped.
        /// </summary>
        private static bool Follow(ContainerSnapshot chest)
        {
            if (ServerChests.ParseId(chest.Id) is not { } id
                || ZDOMan.instance.GetZDO(id) is not {} zdo)
            {
                return false;
            }

            var woke = Chests.TryGetValue(chest.Id, out var seen) && !seen.Present;
            s_desk.ChestIs(chest.Id, Usable(chest.Items));
            Chests[chest.Id] = new Followed(id) { Present = true, Revision = zdo.DataRevision };
            return woke;
        }

        private static void FollowAll(ServerNetwork network)
        {
            var woke = false;
            foreach (var chest in network.Chests)
            {
                woke |= Follow(chest);
            }

            // A chest that came back may cover existing debts, so they are settled.
            if (woke)
            {
                Settle();
            }
        }

        /// <summary>
        /// Returns true when the chest's state on the desk changed. A chest counts as usable only
        /// if its ZDO exists, its instance is loaded, this session owns it and nobody has it open:
        /// the host's own inventory screen shows a chest it opens before the game marks it in use.
        /// </summary>
        private static bool Review(string chestId, Followed followed)
        {
            var zdo = ZDOMan.instance.GetZDO(followed.Id);
            var chest = ServerChests.Instance(followed.Id);
            var unused = zdo != null && chest != null && zdo.GetOwner() == ZDOMan.GetSessionID()
                         && zdo.GetInt(ZDOVars.s_inUse) == 0 && !GameSnapshots.IsOpenHere(chest);

            if (!unused)
            {
                // A missing ZDO means the chest is gone for good: it stops being followed and its
                // credits become Vanished debts.
                if (zdo == null)
                {
                    Chests.Remove(chestId);
                    s_desk.ChestLeft(chestId, false, DebtCause.Vanished);
                    return true;
                }

                if (followed.Present)
                {
                    // An unloaded instance leaves with cause Opening. A chest that is loaded but
                    // in use, open here or owned elsewhere leaves with cause Withdrawn.
                    if (chest == null)
                    {
                        Leave(chestId, followed, DebtCause.Opening);
                        return true;
                    }

                    Leave(chestId, followed, DebtCause.Withdrawn);
                    return true;
                }

                // An absent chest that is still unusable changes nothing.
                return false;
            }

            // A present chest whose ZDO has not changed since the last read needs no reload.
            if (followed.Present && followed.Revision == zdo.DataRevision)
            {
                return false;
            }

            ServerChests.Reload(chest);
            // When the inventory did not decode exactly, the desk is given an empty chest, so
            // nothing is lent from contents that may be wrong.
            s_desk.ChestIs(chestId, ServerChests.IsDecodedExactly(chest)
                ? Usable(GameSnapshots.Items(chest.GetInventory()))
                : Array.Empty<ItemStack>());
            followed.Present = true;
            followed.Revision = zdo.DataRevision;
            return true;
        }

        /// <summary>
        /// Filters stacks through ChestReserve with the session's reserve setting before the desk
        /// may lend them.
        /// </summary>
        private static IReadOnlyList<ItemStack> Usable(IEnumerable<ItemStack> items) =>
            ChestReserve.Usable(items, NetworkSession.Config.ChestReserve);

        /// <summary>
        /// Withdraws planned items on behalf of the host's own session and returns the units
        /// actually moved per item id.
        /// </summary>
        public static Dictionary<string, long> Take(
            ServerNetwork network,
            IReadOnlyList<Core.Withdrawal> planned)
        {
            FollowAll(network);

            var withdrawn = s_desk.Take(ZDOMan.GetSessionID(), planned);
            var moved = withdrawn.Count > 0 ? ServerChests.Apply(withdrawn, null) : new List<long>();

            Reread(withdrawn.Select(w => w.Chest));

            var total = new Dictionary<string, long>(StringComparer.Ordinal);
            for (var i = 0; i < withdrawn.Count; i++)
            {
                // moved lines up index by index with withdrawn. For example, two withdrawals of
                // the same item moving 5 and 3 units sum to 8 under one key.
                total.TryGetValue(withdrawn[i].Item.ItemId, out var prior);
                total[withdrawn[i].Item.ItemId] = prior + moved[i];
            }

            return total;
        }

        private static CreditMessage Deposit(CreditPlayer player, CreditMessage.Deposit deposit)
        {
            // A host that does not keep chests stores nothing and returns an empty receipt.
            if (!ChestKeeper.Keeps)
            {
                Telemetry.ModTelemetry.Credit("server", "deposit_refused", 0);
                return new CreditMessage.Deposited(deposit.RequestId, Array.Empty<SlotUnits>(), 0, Array.Empty<DepositRemainder>());
            }

            var network = ServerSnapshots.Network(player.Position, player.PlayerId);

            // Chests with a deferred opening are left out, so deposits do not land in a chest
            // about to be handed to a player.
            var plan = new DepositPlanner().Plan(
                deposit.Stacks,
                network.Chests.Where(chest => !s_gate.IsWaiting(chest.Id)));

            // Maps each offered inventory slot to its decoded item data, so stored items can be
            // built from the player's actual item. Stacks without a slot or with undecodable bytes
            // are left out.
            var offered = new Dictionary<int, ItemDrop.ItemData>();
            for (var i = 0; i < deposit.Stacks.Count; i++)
            {
                if (deposit.Stacks[i].Slot is { } slot && ItemBytes.Item(deposit.ItemAt(i)) is { } item)
                {
                    offered[slot] = item;
                }
            }

            var stored = plan.Deposits
                .Select(d => ServerChests.Store(d, offered.TryGetValue(d.SourceSlot, out var item) ? item : null))
                .ToList();
            var receipt = DepositReceipt.Of(plan.Deposits, stored);
            if (receipt.Total < plan.TotalDeposited)
            {
                ChestNetworkPlugin.Log.LogWarning(
                    $"Quick stack of {player.Name}: {receipt.Total} of {plan.TotalDeposited} units written, " +
                    $"the rest given back.");
            }

            Telemetry.ModTelemetry.Credit("server", "deposited", receipt.Total);

            // Touched chests are reread so the desk sees the new items, and debts are settled
            // because a deposit may cover them.
            Reread(plan.ContainersTouched);
            Settle();

            return new CreditMessage.Deposited(deposit.RequestId, receipt.Stored, receipt.Chests, plan.NoRoom);
        }

        /// <summary>
        /// Sends the desk's current reclaims, grouped so each player gets one message batch.
        /// </summary>
        private static void SendReclaims()
        {
            foreach (var group in s_desk.Reclaims().GroupBy(reclaim => reclaim.PlayerId))
            {
                Telemetry.ModTelemetry.Credit("server", "reclaimed",
                    group.Sum(reclaim => reclaim.Units));

                Net.CreditRpc.ToPlayer(group.Key,
                    group.Select(reclaim =>
                        (CreditMessage)new CreditMessage.Reclaim(reclaim.CreditId, reclaim.Units)).ToList());
            }
        }
    }
}
