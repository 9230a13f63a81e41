using System.Collections.Generic;
using ChestNetwork.Core;
using ChestNetwork.Plugin.Adapters;

namespace ChestNetwork.Plugin.Ownership;

/// <summary>
/// What the player is doing right now, as the game means it: what the piece
/// they are about to place costs, or what the inventory tab is set to craft
/// at which quality, as many times as the multi-craft amount reads. Reading
/// the game's state from here is what lets both prepares answer the same on a
/// controller, where the game keeps its state but the UI sends no input - the
/// controller listener writes the same place the mouse does.
/// </summary>
internal static class ActionIntent
{
    /// <summary>
    /// Every empty answer is this one shared list, so callers must not add to it.
    /// </summary>
    private static readonly List<Requirement> None = new();

    /// <summary>The empty list is the same answer the game gives for "nothing left".</summary>
    public static List<Requirement> Current(Player player)
    {
        if (player.InPlaceMode())
        {
            var piece = player.GetSelectedPiece();
            // Nothing is owed with no selected piece, a no-cost player, or the piece's free-build
            // global key set.
            if (piece == null || player.m_noPlacementCost || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
            {
                return None;
            }

            // Placing costs one set of the piece's resources.
            return RequirementMapper.ToCore(player, piece.m_resources, 0, -1, 1);
        }

        var gui = InventoryGui.instance;
        if (gui == null || !InventoryGui.IsVisible())
        {
            return None;
        }

        // The inventory is the only tab that crafts for the player; anywhere
        // else, the recipe-shaped flows that shared this hook have gone
        if (gui.InCraftTab() || gui.InUpradeTab())
        {
            if (gui.m_selectedRecipe.Recipe != null)
            {
                var recipe = gui.m_selectedRecipe.Recipe;
                // Upgrading asks for the next quality: an item at quality 2 needs quality 3's
                // requirements. With no item data, quality is 1.
                var quality = gui.m_selectedRecipe.ItemData?.m_quality + 1 ?? 1;
                // The multi-craft amount counts only while multi-crafting is on; otherwise one
                // craft.
                var amount = gui.m_multiCrafting ? gui.m_multiCraftAmount : 1;
                return RequirementMapper.ToCore(player, recipe.m_resources, quality, -1, amount);
            }
        }

        return None;
    }
}
