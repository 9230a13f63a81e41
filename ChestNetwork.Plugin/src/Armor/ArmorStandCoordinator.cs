/*
 * Decides whether an armor stand interaction is handled here, and if so starts a swap or a fill
 * action based on the stand's mode. It also supplies the matching hover text for a stand's slot
 * switch. The first handled, accessible interaction scans the item database once. It logs armor
 * prefabs that have neither a set name nor an entry in the configured sets.
 */
using System.Collections.Generic;

using System.Linq;

using ChestNetwork.Core.Armor;

namespace ChestNetwork.Plugin.Armor
{
    internal static class ArmorStandCoordinator
    {
        /// <summary>
        /// Set before scanning, so the report runs at most once even when it finds nothing. It
        /// stays unset while ObjectDB is missing, so a later call retries.
        /// </summary>
        private static bool s_catalogReported;

        public static bool TryStart(Player player, ArmorStand stand)
        {
            // Returns false when features are off or the stand is unusable. Once access is
            // checked, the interaction counts as handled, even when access is denied and nothing
            // starts.
            if (!Net.NetworkSession.FeaturesEnabled || !IsHandled(stand)) return false;
            if (!ArmorStandView.HasAccess(stand, true)) return true;

            var view = new ArmorStandView(stand);
            ReportUncataloguedArmorOnce();
            bool swap = view.Mode() == ArmorStandMode.Swap;
            if (swap) new ArmorSwapAction(player, view).Start();
            else new ArmorFillAction(player, view).Start();
            return true;
        }

        public static string HoverAction(Player player, Switch sw)
        {
            var stand = ArmorStandView.SlotStand(sw);
            // Null means no hover text applies. Access is checked with false here, whereas
            // TryStart passes true.
            if (stand == null || !IsHandled(stand) || !ArmorStandView.HasAccess(stand, false)) return null;
            bool swap = new ArmorStandView(stand).Mode() == ArmorStandMode.Swap;
            return swap ? "$chestnetwork_armor_swap_hover" : "$chestnetwork_armor_fill_hover";
        }

        private static bool IsHandled(ArmorStand stand)
            => stand != null && ChestNetworkPlugin.Settings.ArmorStandEnabled
                && stand.m_nview != null && stand.m_nview.IsValid();

        /// <summary>One line per run when an armor prefab is neither catalogued nor set-named.</summary>
        private static void ReportUncataloguedArmorOnce()
        {
            if (s_catalogReported || ObjectDB.instance == null) return;
            s_catalogReported = true;

            var unknown = new List<string>();
            foreach (var prefab in ObjectDB.instance.m_items)
            {
                var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item == null || ArmorPieces.SlotOf(item.m_itemData.m_shared.m_itemType) == null
                    || !string.IsNullOrEmpty(item.m_itemData.m_shared.m_setName)
                    || ChestNetworkPlugin.Settings.ArmorSets.Knows(prefab.name)) continue;
                unknown.Add(prefab.name);
            }
            if (unknown.Count == 0) return;
            // Ordinal sorting keeps the logged list in the same order from run to run.
            unknown.Sort(System.StringComparer.Ordinal);
            ChestNetworkPlugin.Log.LogInfo(
                "Armors without set name nor [ArmorStand] Sets entry (tier guessed from armor): "
                + string.Join(", ", unknown));
        }
    }
}
