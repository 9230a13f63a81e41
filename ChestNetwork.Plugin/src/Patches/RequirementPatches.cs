using System.Collections.Generic;
using System.Reflection;
using ChestNetwork.Core;
using ChestNetwork.Plugin.Consumption;
using ChestNetwork.Plugin.Telemetry;
using HarmonyLib;
using UnityEngine;

namespace ChestNetwork.Plugin.Patches
{
    /// <summary>
    /// Lets the local player's read-only requirements questions see the chests also.
    /// Tooltips, the workbench tabs, placement and discovery use the scope, structure checks, NPC
    /// recipes, stores and traders do not, and no inventory is written. The building preview stops
    /// at a yellow ghost until the credit is counted, so it is made to be the question asked then,
    /// though only on the call itself and never the calls that live and die with it.
    /// </summary>
    internal static class RequirementPatches
    {
        /// <summary>
        /// Shown at most once per WaitingMessageInterval, so a placement check repeating every
        /// frame does not flood the screen.
        /// </summary>
        private const string WaitingMessage = "$chestnetwork_waiting_for_containers";
        private const float WaitingMessageInterval = 2f;

        private static int s_checkDepth;
        private static int s_commitDepth;
        /// <summary>
        /// Negative infinity lets the first waiting message show at once.
        /// </summary>
        private static float s_lastWaitingMessage = float.NegativeInfinity;
        private static bool s_quiet;

        /// <summary>
        /// Gives extra stock only inside a check scope and only for the local player's own
        /// inventory; null leaves the game's own answer untouched. A commit scope reads the commit
        /// stock, so placing or crafting passes only on what that stock holds.
        /// </summary>
        private static ResourceCount StockFor(Inventory inventory)
        {
            // Counted depth, not a flag, because patched calls can nest, and the scope ends only
            // when the outermost one returns.
            if (s_checkDepth == 0)
            {
                return null;
            }
            Player player = Player.m_localPlayer;
            if (player == null || inventory != player.GetInventory())
            {
                return null;
            }
            return s_commitDepth > 0 ? CommitStock() : WideStock(player);
        }

        private static ResourceCount WideStock(Player player)
        {
            return CreditSession.Network(player).Stock;
        }

        private static ResourceCount CommitStock()
        {
            return CreditSession.Stock();
        }

        private static void ExplainCommitFailure(Player player, Piece.Requirement[] requirements)
        {
            // Worked out before the guard, so that when the message is throttled or quiet and
            // telemetry is off, the stock comparison is skipped entirely.
            bool message = !s_quiet && Time.time - s_lastWaitingMessage >= WaitingMessageInterval;
            // A failure outside a commit scope is only a question's answer and is not explained.
            if (s_commitDepth == 0 || player != Player.m_localPlayer ||
                (!message && !ModTelemetry.IsOn))
            {
                return;
            }
            // Explained only when the chests hold more of some required item than the commit
            // stock, so the failure would clear once they arrive.
            if (!WaitsForContainers(player, requirements))
            {
                return;
            }
            ModTelemetry.ConsumptionBlocked(requirements);
            if (message)
            {
                ShowWaiting(player);
            }
        }

        internal static void ShowWaiting(Player player)
        {
            // Shares the throttle with ExplainCommitFailure: one centre message every 2 seconds at
            // most.
            if (Time.time - s_lastWaitingMessage < WaitingMessageInterval)
            {
                return;
            }
            s_lastWaitingMessage = Time.time;
            player.Message(MessageHud.MessageType.Center, WaitingMessage);
        }

        /// <summary>
        /// For the one check a craft makes itself, on the world thread, where a chest answers in
        /// the cycle it asked, so the materials are there to be taken without a wait: if it fails
        /// and the answer is yes with them, the crafting panel waits for them and takes them as
        /// soon as they rest, if that panel is what asked. No message: nothing has failed.
        /// </summary>
        internal static bool CraftWaitsForContainers(Player player, Recipe recipe, int quality, int amount)
        {
            // Raising the commit depth makes the first check read the commit stock, and s_quiet
            // keeps it from showing the waiting message. The finally block restores both even if
            // the check throws.
            s_commitDepth++;
            s_quiet = true;
            try
            {
                // True only when the commit stock fails and the wide stock passes; the wide check
                // runs only after the first one fails.
                return !player.HaveRequirements(recipe, false, quality, amount) && WideHas(player, recipe, quality, amount);
            }
            finally
            {
                s_quiet = false;
                s_commitDepth--;
            }
        }

        private static bool WideHas(Player player, Recipe recipe, int quality, int amount)
        {
            // Clears the commit depth for this one call so StockFor returns the wide stock. The
            // saved value is restored instead of decremented, so any enclosing scope keeps its
            // exact count.
            int commits = s_commitDepth;
            s_commitDepth = 0;
            try
            {
                return player.HaveRequirements(recipe, false, quality, amount);
            }
            finally
            {
                s_commitDepth = commits;
            }
        }

        private static bool WaitsForContainers(Player player, Piece.Requirement[] requirements)
        {
            ResourceCount wide = WideStock(player);
            ResourceCount committable = CommitStock();
            foreach (Piece.Requirement requirement in requirements)
            {
                if (requirement.m_resItem == null)
                {
                    continue;
                }
                string item = requirement.m_resItem.m_itemData.m_shared.m_name;
                // Compared by shared name across all qualities. With 10 wood in the chests and 4
                // in the commit stock, this returns true.
                if (wide.GetTotal(item) > committable.GetTotal(item))
                {
                    return true;
                }
            }
            return false;
        }

        [HarmonyPatch]
        private static class CheckScope
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Player), nameof(Player.HaveRequirements),
                    new[] { typeof(Piece), typeof(Player.RequirementMode) });
                yield return AccessTools.Method(typeof(Player), nameof(Player.HaveRequirementItems));
                yield return AccessTools.Method(typeof(InventoryGui), "SetupRequirement");
            }

            private static void Prefix(out bool __state)
            {
                // The state records whether this call raised the depth, so the finalizer lowers it
                // only in that case, even if CreditSession.Active changes during the call.
                __state = CreditSession.Active;
                if (__state)
                {
                    s_checkDepth++;
                }
            }

            /// <summary>
            /// A finalizer runs even when the target throws, so the depth is never left raised.
            /// </summary>
            private static void Finalizer(bool __state)
            {
                if (__state)
                {
                    s_checkDepth--;
                }
            }
        }

        /// <summary>
        /// The place that takes the materials. Outside it those same calls are read-only
        /// questions, and the question is the one the caller is asking: the panel will say so
        /// when the wait is broken, while the placement and the button wait quietly for an
        /// answer they can act on.
        /// </summary>
        [HarmonyPatch]
        private static class CommitScope
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Player), "UpdatePlacement");
                yield return AccessTools.Method(typeof(InventoryGui), "DoCrafting");
            }

            private static void Prefix()
            {
                // Paired with the finalizer below, which lowers the depth even if the target
                // throws.
                s_commitDepth++;
            }

            private static void Finalizer()
            {
                s_commitDepth--;
            }
        }

        /// <summary>
        /// What the panels show when the mod is off, and what the read-only questions elsewhere
        /// in these same calls see: an unbroken check reads the inventory and nothing more.
        /// </summary>
        [HarmonyPatch]
        private static class DisplayScope
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Player), "UpdateBuildGuiInput");
                yield return AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");
            }

            private static void Prefix(out int __state)
            {
                // Saves and clears any enclosing commit depth, so checks made while drawing these
                // panels read the wide stock. The finalizer restores the exact saved value.
                __state = s_commitDepth;
                s_commitDepth = 0;
            }

            private static void Finalizer(int __state)
            {
                s_commitDepth = __state;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements),
            new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static class ExplainPieceFailure
        {
            private static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, bool __result)
            {
                // Only CanBuild failures are explained; other modes return without a word.
                if (!__result && mode == Player.RequirementMode.CanBuild && CreditSession.Active)
                {
                    ExplainCommitFailure(__instance, piece.m_resources);
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
        private static class ExplainRecipeFailure
        {
            private static void Postfix(Player __instance, Recipe piece, bool discover, bool __result)
            {
                // Discovery checks are never explained; only the ordinary requirement failure is.
                if (!__result && !discover && CreditSession.Active)
                {
                    ExplainCommitFailure(__instance, piece.m_resources);
                }
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems))]
        private static class CountItemsPatch
        {
            private static void Postfix(Inventory __instance, string name, int quality, ref int __result)
            {
                if (name == null)
                {
                    return;
                }
                ResourceCount wide = StockFor(__instance);
                if (wide == null)
                {
                    return;
                }
                // A negative quality counts every quality. The sum is done in long and clamped, so
                // 2,000,000,000 in hand plus 500,000,000 in chests gives int.MaxValue instead of
                // wrapping negative.
                long extra = quality < 0 ? wide.GetTotal(name) : wide.GetTotal(name, quality);
                __result = (int)System.Math.Min((long)int.MaxValue, __result + extra);
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveItem), new[] { typeof(string), typeof(bool) })]
        private static class HaveItemPatch
        {
            private static void Postfix(Inventory __instance, string name, ref bool __result)
            {
                // Only a false can be turned true. An existing true, or a null name, keeps the
                // game's answer.
                if (__result || name == null)
                {
                    return;
                }
                ResourceCount wide = StockFor(__instance);
                // Any positive wide total is enough.
                if (wide != null && wide.GetTotal(name) > 0)
                {
                    __result = true;
                }
            }
        }
    }
}
