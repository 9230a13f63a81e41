/*
 * Works out the resource requirements of the action the local player is about to take, before it
 * happens. In place mode that is the selected piece's resources. With the crafting or upgrade tab
 * showing a recipe, it is that recipe's resources for the target quality and multi-craft amount.
 * In every other case it is an empty list.
 */
using System.Collections.Generic;
using ChestNetwork.Core;
using ChestNetwork.Core.Ownership;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Placement;

namespace ChestNetwork.Plugin.Ownership;

/// Reads what the player is doing right now, before the action has happened.
internal static class ActionIntent
{
    /// <summary>
    /// A shared empty result that every "nothing needed" return hands out, so callers must not add
    /// to it.
    /// </summary>
    private static readonly List<Requirement> None = new();

    public static List<Requirement> Current(Player player)
    {
        if (player.InPlaceMode())
        {
            var piece = player.GetSelectedPiece();
            // Placement needs nothing when no piece is selected, when the player's no-cost flag is
            // set, or when the piece's free-build global key is active.
            if (piece == null || player.m_noPlacementCost ||
                ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
            {
                return None;
            }

            return RequirementMapper.ToCore(player, piece.m_resources, 0, -1, 1);
        }

        var gui = InventoryGui.instance;
        if (gui != null && InventoryGui.IsVisible() &&
            (gui.InCraftTab() || gui.InUpradeTab()) &&
            gui.m_selectedRecipe.Recipe != null)
        {
            var recipe = gui.m_selectedRecipe.Recipe;
            var item = gui.m_selectedRecipe.ItemData;
            // An upgrade asks for the next quality level, so a quality-2 item gives 3. A new craft
            // uses quality 1.
            var quality = item == null ? 1 : item.m_quality + 1;
            var amount = gui.m_multiCrafting ? gui.m_multiCraftAmount : 1;
            return RequirementMapper.ToCore(player, recipe.m_resources, quality, -1, amount);
        }

        return None;
    }
}
