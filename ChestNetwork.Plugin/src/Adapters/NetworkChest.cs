using ChestNetwork.Core;
using UnityEngine;

namespace ChestNetwork.Plugin.Adapters;

/// <summary>
/// What kind of container a chest of the network is, and whether the server may keep one it only
/// knows by its world data.
/// </summary>
internal static class NetworkChest
{
    /// <summary>A wagon's container is a cart's, one under a ship is the ship's, any other a chest.</summary>
    public static ContainerKind KindOf(Container container) =>
        container.m_wagon != null ? ContainerKind.Cart
        : container.GetComponentInParent<Ship>() != null ? ContainerKind.Ship
        : ContainerKind.Chest;

    /// <summary>
    /// A chest a player built: its prefab is a piece holding a container of its own, which carts
    /// and ships only hold on a child, and the world object names who built it.
    /// </summary>
    public static bool IsKeepable(ZDO zdo)
    {
        GameObject prefab = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
        return prefab != null && prefab.GetComponent<Container>() != null && prefab.GetComponent<Piece>() != null
            && zdo.GetLong(ZDOVars.s_creator) != 0;
    }
}
