using System.Linq;
using ChestNetwork.Core;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Consumption;
using ChestNetwork.Plugin.Net;
using UnityEngine;

namespace ChestNetwork.Plugin.Storage;

internal static class QuickStackCoordinator
{
    /// <summary>
    /// Returns true whenever this method took over the interaction, including when it only showed a
    /// message. False leaves the interaction to vanilla.
    /// </summary>
    public static bool TryStart(Player player, Container target)
    {
        if (!CreditSession.Active || !ChestNetworkPlugin.Settings.QuickStackEnabled || !IsLoaded(target)) return false;

        var entry = ContainerRegistry.Find(GameSnapshots.IdOf(target));
        var snapshot = entry == null ? null : GameSnapshots.Container(entry,
            player.GetPlayerID(), GameSnapshots.OpenedByLocalPlayer());
        // An unregistered container is not ours, so vanilla handles it.
        if (snapshot == null) return false;
        if (!snapshot.IsAccessible)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }

        // The client decides whether there is anywhere to put anything; asking
        // the server first would be a round trip that answers to nothing.
        var context = NetworkContext.At(player, player.transform.position);
        var destinations = new ContainerSelector(NetworkSession.Config)
            .Select(context.Network, new[] { snapshot with { IsInUse = false } });
        if (destinations.Count == 0)
        {
            player.Message(MessageHud.MessageType.Center, "$chestnetwork_store_not_in_network");
            return true;
        }

        // Ours from here: vanilla must not also try to open the target.
        ServerDeposit.Start(player);
        return true;
    }

    public static bool IsNetworkChest(Player player, Container container)
        => IsLoaded(container) && NetworkContext.Wide(player).Selected.Any(snapshot =>
            snapshot.Id == GameSnapshots.IdOf(container));

    /// <summary>
    /// A container without a valid network view is treated as not loaded and never handled here.
    /// </summary>
    static bool IsLoaded(Container container) => container != null
        && container.m_nview != null && container.m_nview.IsValid();
}
