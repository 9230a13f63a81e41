using ChestNetwork.Core.Repair;
using ChestNetwork.Plugin.Interaction;
using HarmonyLib;
using UnityEngine;

namespace ChestNetwork.Plugin.Patches;

/// <summary>
/// Repair-all on the repair button, held gesture only. The core does the counting; each repair
/// goes through vanilla's own RepairOneItem, and its per-repair side effects are held back for
/// the batch - the centre message and all but the first play of the station's repair effect.
/// The final UpdateRepair refreshes the panel once.
/// </summary>
internal static class RepairAllPatches
{
    /// <summary>
    /// Set only during a batch. They let the message and effect prefixes tell batch repairs from
    /// anything else.
    /// </summary>
    private static EffectList s_effects;
    private static bool s_effectShown;
    private static bool s_repairing;

    // The hint tooltip this class added to the repair button, and what it last showed.
    private static UITooltip s_ownTooltip;
    private static bool s_shownWanted;
    private static string s_shownLanguage;

    /// <summary>
    /// Only a held AltPlace with no active gamepad counts, so gamepad repairs always stay single.
    /// </summary>
    private static bool Wanted => ChestNetworkPlugin.Settings.RepairAll
        && ZInput.GetButton("AltPlace") && !ZInput.IsGamepadActive();

    /// <summary>
    /// A repair press with the hold key down repairs every repairable item at once and reports
    /// the total in one message.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRepairPressed))]
    private static class Pressed
    {
        private static bool Prefix(InventoryGui __instance)
        {
            Player player = Player.m_localPlayer;
            // Without a local player, the hold or anything to repair, vanilla's single repair
            // runs.
            if (player == null || !Wanted || !__instance.HaveRepairableItems())
            {
                return true;
            }

            // Forces the repair group active before the batch runs.
            __instance.SetActiveGroup(__instance.m_uiGroups[3], true);

            CraftingStation station = player.GetCurrentCraftingStation();
            // Without a station, no effect list matches and HoldEffect suppresses nothing.
            s_effects = station != null ? station.m_repairItemDoneEffects : null;
            // Reset per batch, so the first play of each batch sounds.
            s_effectShown = false;
            s_repairing = true;
            int repaired;
            try
            {
                // Vanilla's own check and repair step are passed in, so each repair follows
                // vanilla's rules.
                repaired = RepairAll.Run(
                    __instance.HaveRepairableItems,
                    __instance.RepairOneItem,
                    player.GetInventory().GetAllItems().Count);
            }
            finally
            {
                // The finally block means a repair that throws does not leave messages and effects
                // held back afterwards.
                s_repairing = false;
                s_effects = null;
            }

            // One message names the total.
            player.Message(MessageHud.MessageType.Center,
                Localization.instance.Localize("$chestnetwork_repair_all_done", repaired.ToString()));
            // The panel is refreshed once after the whole batch.
            __instance.UpdateRepair();
            // The repairs may have spent materials the selected recipe needs.
            __instance.UpdateCraftingPanel(focusView: false);
            return false;
        }
    }

    /// <summary>Per-repair centre messages are held back during the batch.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Message))]
    private static class HoldMessage
    {
        private static bool Prefix(MessageHud.MessageType type)
        {
            // Only centre messages are held, and only during a batch. Other messages pass.
            return !s_repairing || type != MessageHud.MessageType.Center;
        }
    }

    /// <summary>One play per batch; the first still sounds.</summary>
    [HarmonyPatch(typeof(EffectList), nameof(EffectList.Create))]
    private static class HoldEffect
    {
        private static bool Prefix(EffectList __instance, ref GameObject[] __result)
        {
            // Only the station's repair effect list is held. Every other effect plays.
            if (!s_repairing || s_effects == null || __instance != s_effects)
            {
                return true;
            }

            if (!s_effectShown)
            {
                s_effectShown = true;
                return true;
            }

            // An empty result stands for the suppressed play.
            __result = new GameObject[0];
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRepair))]
    private static class Hint
    {
        private static void Postfix(InventoryGui __instance)
        {
            // A tooltip some other code put on the button is left alone.
            UITooltip tooltip = __instance.m_repairButton.GetComponent<UITooltip>();
            // s_ownTooltip is set only when this class added the tooltip.
            if (tooltip != null && tooltip != s_ownTooltip)
            {
                return;
            }

            bool state = ChestNetworkPlugin.Settings.RepairAll;
            if (tooltip == null)
            {
                // With the setting off and no tooltip, there is nothing to add or clear.
                if (!state)
                {
                    return;
                }

                tooltip = GameTooltip.Add(__instance,
                    __instance.m_repairButton.gameObject, string.Empty);
                if (tooltip == null)
                {
                    return;
                }

                s_ownTooltip = tooltip;
                // Clearing the language makes the check below write the text for the new tooltip.
                s_shownLanguage = null;
            }

            string language = Localization.instance.GetSelectedLanguage();
            // Text is rewritten only when the setting or the language changed.
            if (state == s_shownWanted && language == s_shownLanguage)
            {
                return;
            }

            s_shownWanted = state;
            s_shownLanguage = language;
            // Turning the setting off empties the text but keeps the tooltip.
            tooltip.m_text = state
                ? Localization.instance.Localize("$chestnetwork_repair_all_hint",
                    Localization.instance.Localize("$KEY_AltPlace"))
                : string.Empty;
        }
    }
}
