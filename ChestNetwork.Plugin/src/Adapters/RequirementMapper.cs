using System.Collections.Generic;
using ChestNetwork.Core;

namespace ChestNetwork.Plugin.Adapters;

/// <summary>
/// Recipe entries to core <see cref="Requirement"/>s, one per entry whose upgrader
/// flag matches the current station, with the craft multiplier applied once.
/// </summary>
internal static class RequirementMapper
{
    /// <summary>
    /// The level-dependent amount evaluated at the given quality level and scaled by
    /// the multiplier; entries that come to nothing are left out. A negative item
    /// quality leaves the requirement's quality open.
    /// </summary>
    public static List<Requirement> ToCore(Player player, Piece.Requirement[] requirements, int qualityLevel,
        int itemQuality, int multiplier)
    {
        var station = player.GetCurrentCraftingStation();
        var core = new List<Requirement>();
        foreach (var requirement in requirements)
        {
            // With a station, keep only entries whose upgrader flag equals the station's. Without
            // one, keep only non-upgrader entries.
            bool skip = station != null
                ? station.m_upgrader != requirement.m_upgraderResource
                : requirement.m_upgraderResource;
            if (skip || requirement.m_resItem == null) continue;

            // The multiplier scales the level amount, so 3 at this level times 2 gives 6. A
            // multiplier of zero or less drops every entry at the check below.
            int amount = requirement.GetAmount(qualityLevel) * multiplier;
            if (amount <= 0) continue;

            // Keyed by the item's shared name, not by the item object.
            core.Add(new Requirement(requirement.m_resItem.m_itemData.m_shared.m_name, amount,
                itemQuality >= 0 ? itemQuality : null));
        }

        return core;
    }
}
