using System.Collections.Generic;
using ChestNetwork.Core.Armor;
using ChestNetwork.Plugin.Net;
using UnityEngine;

namespace ChestNetwork.Plugin.Armor
{
    /// <summary>
    /// Decides what using an armor stand means and starts the fitting. The right
    /// mode follows what the stand holds now.
    /// </summary>
    internal static class ArmorStandCoordinator
    {
        /// <summary>
        /// Static, so the uncatalogued list is logged at most once per game session.
        /// </summary>
        private static bool s_catalogReported;

        /// <summary>Whether the attempt was answered here, or should follow its way.</summary>
        public static bool TryStart(Player player, ArmorStand stand)
        {
            if (!NetworkSession.FeaturesEnabled || !IsHandled(stand)) return false;
            // Returning true without starting anything keeps the game's own stand interaction from
            // running when access is refused.
            if (!ArmorStandView.HasAccess(stand, confirmAlways: true)) return true;

            var view = new ArmorStandView(stand);
            ReportUncataloguedArmorOnce();

            // The mode is read now and not when hovering, as the stand may have changed since.
            if (view.Mode() == ArmorStandMode.Swap)
            {
                new ArmorSwapAction(player, view).Start();
            }
            else
            {
                new ArmorFillAction(player, view).Start();
            }

            return true;
        }

        /// <summary>What hovering over a stand promises, or null if it is not one to handle.</summary>
        public static string HoverAction(Player player, Switch sw)
        {
            var stand = ArmorStandView.SlotStand(sw);
            // confirmAlways is false here, so hovering never asks anyone; it only decides what to
            // promise.
            if (stand == null || !IsHandled(stand) || !ArmorStandView.HasAccess(stand, confirmAlways: false)) return null;

            return new ArmorStandView(stand).Mode() == ArmorStandMode.Swap
                ? "$chestnetwork_armor_swap_hover"
                : "$chestnetwork_armor_fill_hover";
        }

        private static bool IsHandled(ArmorStand stand)
        {
            return stand != null && ChestNetworkPlugin.Settings.ArmorStandEnabled && stand.m_nview != null && stand.m_nview.IsValid();
        }

        /// <summary>
        /// The armors somebody added without describing them end up guessed from
        /// their armor values: saying so, once, tells which ones to add to the
        /// [ArmorStand] Sets entry instead of discovering it from a picker.
        /// </summary>
        private static void ReportUncataloguedArmorOnce()
        {
            if (s_catalogReported || ObjectDB.instance == null) return;
            // Set before scanning so a failure part way through is not retried on every use.
            s_catalogReported = true;

            var guessed = new List<string>();

            foreach (var prefab in ObjectDB.instance.m_items)
            {
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;

                if (drop != null
                    && ArmorPieces.SlotOf(drop.m_itemData.m_shared.m_itemType).HasValue
                    && string.IsNullOrEmpty(drop.m_itemData.m_shared.m_setName)
                    && !ChestNetworkPlugin.Settings.ArmorSets.Knows(prefab.name))
                {
                    guessed.Add(prefab.name);
                }
            }

            if (guessed.Count > 0)
            {
                // Ordinal sorting keeps the logged list in the same order whatever the culture.
                guessed.Sort(System.StringComparer.Ordinal);

                ChestNetworkPlugin.Log.LogInfo("Armors without set name nor [ArmorStand] Sets entry (tier guessed from armor): "
                                               + string.Join(", ", guessed));
            }
        }
    }
}
