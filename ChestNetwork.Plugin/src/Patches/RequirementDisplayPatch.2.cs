/*
 * Rewrites the amount label of each requirement row when the game set the row up. The label shows
 * the required count against what the local player holds, counting both the player's inventory and
 * the network's container stock. The configured format string is used, with a plain fallback.
 */
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Net;
using HarmonyLib;
using TMPro;

namespace ChestNetwork.Plugin.Patches;

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
internal static class RequirementDisplayPatch
{
    private static void Postfix(UnityEngine.Transform elementRoot, Piece.Requirement req,
        Player player, int quality, int craftMultiplier, bool __result)
    {
        var settings = ChestNetworkPlugin.Settings;
        if (!__result || !NetworkSession.FeaturesEnabled || !settings.ShowAvailableAmount ||
            req.m_resItem == null || player == null || player != Player.m_localPlayer)
        {
            return;
        }

        // Scales the per-craft amount by the multiplier, so 5 per craft with a multiplier of 3
        // gives 15. Zero or less leaves the label alone.
        var required = req.GetAmount(quality) * craftMultiplier;
        if (required <= 0)
        {
            return;
        }

        var itemName = req.m_resItem.m_itemData.m_shared.m_name;
        // Summed as long, so large container totals cannot overflow.
        long available = CountInInventory(player.GetInventory(), itemName)
                         + NetworkContext.Wide(player).ContainerStock.GetTotal(itemName);

        var amountText = elementRoot.transform.Find("res_amount").GetComponent<TMP_Text>();
        amountText.text = Format(settings.AvailableAmountFormat, required, available);
    }

    private static long CountInInventory(Inventory inventory, string itemName)
    {
        long total = 0;
        foreach (var item in inventory.GetAllItems())
        {
            // Only stacks GameSnapshots.IsCountable accepts are added, matched by the shared item
            // name.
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
            // Argument 0 is the required count and 1 the available count, so "{0}/{1}" with 15 and
            // 40 gives "15/40".
            return string.Format(format, required, available);
        }
        catch (System.FormatException)
        {
            // A malformed configuration value must never break the crafting panel.
            return $"{required}/{available}";
        }
    }
}
