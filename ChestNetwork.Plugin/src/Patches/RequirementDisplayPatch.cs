/*
 * Rewrites the amount label of each requirement row shown to the local player so it shows the
 * required amount and what is available. Available is the matching countable stacks in the
 * player's inventory plus the network's container total for that item name. The pair is written
 * with the configured format. Rows vanilla did not set up, disabled features, and non-positive
 * requirements keep vanilla's text.
 */
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Net;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace ChestNetwork.Plugin.Patches;

/// <summary>
/// Replaces the game's requirement amount text with the required amount and what the player has
/// available across the own inventory and every accessible container.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
internal static class RequirementDisplayPatch
{
    private static void Postfix(Transform elementRoot, Piece.Requirement req, Player player,
        int quality, int craftMultiplier, bool __result)
    {
        PluginSettings settings = ChestNetworkPlugin.Settings;
        // When vanilla's setup returned false the row's label is not touched.
        if (!__result || !NetworkSession.FeaturesEnabled || !settings.ShowAvailableAmount
            || req.m_resItem == null || player == null || player != Player.m_localPlayer)
        {
            return;
        }

        // For example, an amount of 5 at this quality with a multiplier of 3 shows 15 as required.
        int required = req.GetAmount(quality) * craftMultiplier;
        if (required <= 0)
        {
            return;
        }

        string itemName = req.m_resItem.m_itemData.m_shared.m_name;
        long inInventory = CountInInventory(player.GetInventory(), itemName);
        long inContainers = NetworkContext.Wide(player).ContainerStock.GetTotal(itemName);
        // Both counts are long, so their sum is taken without int overflow.
        long available = inInventory + inContainers;

        TMP_Text amountText = elementRoot.transform.Find("res_amount").GetComponent<TMP_Text>();
        amountText.text = Format(settings.AvailableAmountFormat, required, available);
    }

    private static long CountInInventory(Inventory inventory, string itemName)
    {
        long total = 0;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            // Stacks are matched by shared name, and items that IsCountable rejects add nothing.
            if (item.m_shared.m_name == itemName && GameSnapshots.IsCountable(item))
            {
                total += item.m_stack;
            }
        }

        return total;
    }

    private static string Format(string format, int required, long available)
    {
        try
        {
            // Index 0 is the required amount and 1 the available one, so "{0}/{1}" with 15 and 42
            // gives "15/42".
            return string.Format(format, required, available);
        }
        catch (System.FormatException)
        {
            // A malformed format falls back to plain required/available text instead of throwing
            // out of the panel setup.
            return $"{required}/{available}";
        }
    }
}
