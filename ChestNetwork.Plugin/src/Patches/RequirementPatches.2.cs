/*
 * Makes the game's requirement checks count container stock for the local player. CheckScope marks
 * when the game is inside a requirement check. Inside one, the CountItems and HaveItem postfixes
 * add container stock for the player's inventory: the committable stock while a commit scope is
 * open, otherwise the wide stock. DisplayScope zeroes the commit depth during GUI updates, so
 * displays use the wide stock. When a commit-time check fails and some needed item has more wide
 * than committable stock, telemetry records it and a throttled waiting message is shown.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ChestNetwork.Core;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Net;
using ChestNetwork.Plugin.Telemetry;
using UnityEngine;

namespace ChestNetwork.Plugin.Patches;

internal static class RequirementPatches
{
    private const string WaitingMessage = "$chestnetwork_waiting_for_containers";
    private const float WaitingMessageInterval = 2f;

    /// <summary>
    /// Counts of nested requirement-check and commit scopes; the counts allow nesting and are
    /// restored by finalizers. s_quiet stops ExplainCommitFailure from showing the waiting message.
    /// </summary>
    private static int s_checkDepth;
    private static int s_commitDepth;
    private static bool s_quiet;

    /// <summary>
    /// Opens a commit scope and sets quiet for the duration of the check, so any stock it adds is
    /// committable and no message appears. Returns true only when the recipe fails that check and
    /// some ingredient has more wide than committable stock. Both values are restored even if the
    /// check throws.
    /// </summary>
    internal static bool CraftWaitsForContainers(Player player, Recipe recipe, int quality, int amount)
    {
        s_commitDepth++;
        s_quiet = true;
        try
        {
            return !player.HaveRequirements(recipe, false, quality, amount) &&
                   WaitsForContainers(player, recipe.m_resources);
        }
        finally
        {
            s_quiet = false;
            s_commitDepth--;
        }
    }

    /// <summary>
    /// Returns null, meaning nothing is added, outside a requirement check or for any inventory
    /// other than the local player's.
    /// </summary>
    private static ResourceCount? StockFor(Inventory inventory)
    {
        if (s_checkDepth == 0)
        {
            return null;
        }

        var player = Player.m_localPlayer;
        if (player == null || !ReferenceEquals(inventory, player.GetInventory()))
        {
            return null;
        }

        return s_commitDepth > 0
            ? NetworkContext.Committable(player).ContainerStock
            : NetworkContext.Wide(player).ContainerStock;
    }

    [HarmonyPatch]
    private static class CheckScope
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Player), nameof(Player.HaveRequirements),
                new[] { typeof(Piece), typeof(Player.RequirementMode) });
            yield return AccessTools.Method(typeof(Player), nameof(Player.HaveRequirementItems));
            yield return AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement));
        }

        private static void Prefix(out bool __state)
        {
            // __state records whether the depth was raised, so the finalizer undoes exactly that,
            // even if the features toggle mid-call or the method throws.
            __state = NetworkSession.FeaturesEnabled;
            if (__state)
            {
                s_checkDepth++;
            }
        }

        private static void Finalizer(bool __state)
        {
            if (__state)
            {
                s_checkDepth--;
            }
        }
    }

    [HarmonyPatch]
    private static class CommitScope
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Player), nameof(Player.UpdatePlacement));
            yield return AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.DoCrafting));
        }

        private static void Prefix() => s_commitDepth++;

        /// <summary>
        /// Finalizers run even when the patched method throws, so the depth cannot drift upward.
        /// </summary>
        private static void Finalizer() => s_commitDepth--;
    }

    [HarmonyPatch]
    private static class DisplayScope
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Player), nameof(Player.UpdateBuildGuiInput));
            yield return AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.UpdateCraftingPanel));
        }

        /// <summary>
        /// Saves and zeroes the commit depth, so a display nested in a commit still counts the wide
        /// stock. The finalizer puts the saved depth back.
        /// </summary>
        private static void Prefix(out int __state)
        {
            __state = s_commitDepth;
            s_commitDepth = 0;
        }

        private static void Finalizer(int __state) => s_commitDepth = __state;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements),
        new[] { typeof(Piece), typeof(Player.RequirementMode) })]
    private static class ExplainPieceFailure
    {
        private static void Postfix(Player __instance, Piece piece,
            Player.RequirementMode mode, bool __result)
        {
            // Only the CanBuild mode of a failed piece check is explained. Other modes are
            // ignored.
            if (!__result && mode == Player.RequirementMode.CanBuild &&
                NetworkSession.FeaturesEnabled)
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
            // Failures during recipe discovery are ignored.
            if (!__result && !discover && NetworkSession.FeaturesEnabled)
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

            var stock = StockFor(__instance);
            if (stock == null)
            {
                return;
            }

            // A negative quality sums all qualities of the item.
            var extra = quality < 0 ? stock.GetTotal(name) : stock.GetTotal(name, quality);
            // Clamped to int range, so 2,000,000,000 in the inventory plus 500,000,000 in
            // containers gives int.MaxValue.
            __result = (int)System.Math.Min(int.MaxValue, (long)__result + extra);
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveItem),
        new[] { typeof(string), typeof(bool) })]
    private static class HaveItemPatch
    {
        private static void Postfix(Inventory __instance, string name, ref bool __result)
        {
            // Only turns a false result into true. An item found in the inventory is never
            // affected.
            if (__result || name == null)
            {
                return;
            }

            var stock = StockFor(__instance);
            if (stock != null && stock.GetTotal(name) > 0)
            {
                __result = true;
            }
        }
    }

    private static bool WaitsForContainers(Player player, Piece.Requirement[] requirements)
    {
        var wide = NetworkContext.Wide(player).ContainerStock;
        var committable = NetworkContext.Committable(player).ContainerStock;
        foreach (var requirement in requirements)
        {
            if (requirement.m_resItem == null)
            {
                continue;
            }

            var name = requirement.m_resItem.m_itemData.m_shared.m_name;
            // With 10 wide and 4 committable, the 6 extra are visible but not yet usable, so the
            // action waits. An item whose two totals are equal never causes a wait.
            if (wide.GetTotal(name) > committable.GetTotal(name))
            {
                return true;
            }
        }

        return false;
    }

    internal static void ShowWaiting(Player player)
    {
        // At most one message every two seconds.
        if (Time.time - s_lastWaitingMessage < WaitingMessageInterval)
        {
            return;
        }

        s_lastWaitingMessage = Time.time;
        player.Message(MessageHud.MessageType.Center, WaitingMessage);
    }

    /// <summary>
    /// Starts at negative infinity, so the first waiting message shows at once.
    /// </summary>
    private static float s_lastWaitingMessage = float.NegativeInfinity;
    private static void ExplainCommitFailure(Player player, Piece.Requirement[] requirements)
    {
        // Returns early outside a commit, for other players, or when neither a message nor
        // telemetry would use the result.
        var displayWaiting = !s_quiet && Time.time - s_lastWaitingMessage >= WaitingMessageInterval;
        if (s_commitDepth == 0 || player != Player.m_localPlayer ||
            (!displayWaiting && !ModTelemetry.IsOn))
        {
            return;
        }

        if (!WaitsForContainers(player, requirements))
        {
            return;
        }

        ModTelemetry.ConsumptionBlocked(requirements);
        if (displayWaiting)
        {
            ShowWaiting(player);
        }
    }
}
