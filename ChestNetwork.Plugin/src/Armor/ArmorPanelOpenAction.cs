using System.Collections.Generic;
using ChestNetwork.Core;
using ChestNetwork.Core.Actions;
using ChestNetwork.Core.Armor;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Net;
using ChestNetwork.Plugin.Ownership;

namespace ChestNetwork.Plugin.Armor
{
    /// <summary>
    /// Opens the picker of an armor stand once the owner of the stand has been
    /// asked. The stand is taken from the component found when the player asked,
    /// not hovered again by the time the panel is built.
    /// </summary>
    internal sealed class ArmorPanelOpenAction : NetworkAction<StandPanelOpening>
    {
        private readonly ArmorStand _stand;

        public ArmorPanelOpenAction(Player player, ArmorStand stand)
            : base(player, "Armor stand panel", () => player.transform.position, view: stand.m_nview,
                   lostOwnership: "$chestnetwork_armor_busy", preparing: "$chestnetwork_armor_preparing")
        {
            _stand = stand;
        }

        protected override string Flow => "armor_panel";

        protected override StandPanelOpening Plan(Player player, NetworkContext context, IReadOnlyList<ContainerSnapshot> sources)
        {
            // Nothing is planned; the action exists only so the stand owner is asked before the
            // panel opens.
            return StandPanelOpening.Instance;
        }

        protected override ValidationResult Validate(StandPanelOpening plan, NetworkContext context, IReadOnlyList<ContainerSnapshot> current)
        {
            return ValidationResult.Valid;
        }

        protected override IEnumerable<string> Apply(Player player, StandPanelOpening plan, NetworkContext context)
        {
            ArmorStandPanel.Show(player, _stand);

            // No container is touched by opening the panel.
            return new string[0];
        }
    }
}
