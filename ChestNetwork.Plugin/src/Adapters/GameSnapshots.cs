using System.Collections.Generic;
using ChestNetwork.Core;
using ChestNetwork.Core.Credit;
using ChestNetwork.Core.Deposit;
using UnityEngine;

namespace ChestNetwork.Plugin.Adapters;

/// <summary>
/// Snapshots of game entities in the mod's own types, so the core needs no knowledge of the game.
/// </summary>
internal static class GameSnapshots
{
    public static System.Numerics.Vector3 ToNumerics(this Vector3 v) => new(v.x, v.y, v.z);

    /// <summary>
    /// Every placed crafting station as the planner sees it: its instance id,
    /// position, build range and name.
    /// </summary>
    public static List<StationSnapshot> Stations()
    {
        // The capacity also counts null stations, which are skipped below.
        var stations = new List<StationSnapshot>(CraftingStation.m_allStations.Count);

        foreach (var station in CraftingStation.m_allStations)
        {
            if (station == null)
                continue;

            // Unity instance ids differ between runs and clients, so this id only holds within the
            // current session.
            stations.Add(new StationSnapshot(
                station.GetInstanceID().ToString(System.Globalization.CultureInfo.InvariantCulture),
                ToNumerics(station.transform.position),
                station.GetStationBuildRange(),
                station.m_name));
        }

        return stations;
    }

    public static List<ItemStack> Items(Inventory inventory)
    {
        var raw = inventory.GetAllItems();
        var width = inventory.GetWidth();
        var items = new List<ItemStack>(raw.Count);

        foreach (var item in raw)
        {
            // Items below the current world level are left out entirely.
            if (!IsCountable(item))
                continue;

            items.Add(new ItemStack(
                item.m_shared.m_name,
                item.m_quality,
                item.m_stack,
                item.m_equipped,
                SlotOf(item.m_gridPos, width),
                StackKey(item),
                item.m_shared.m_maxStackSize));
        }

        return items;
    }

    public static List<CategorizedStack> CategorizedItems(Inventory inventory)
    {
        var stacks = new List<CategorizedStack>();
        var width = inventory.GetWidth();
        var typeBySlot = new Dictionary<int, string>();

        // Built from every item, so each slot that Items yields has a type. When two items share a
        // slot, the last one wins.
        foreach (var item in inventory.GetAllItems())
            typeBySlot[SlotOf(item.m_gridPos, width)] = item.m_shared.m_itemType.ToString();

        foreach (var stack in Items(inventory))
            stacks.Add(new CategorizedStack(stack, typeBySlot[stack.Slot.Value]));

        return stacks;
    }

    // The flat slot index of a grid position, counted row by row.
    public static int SlotOf(Vector2i gridPos, int width) => gridPos.y * width + gridPos.x;

    /// <summary>
    /// The grid cell a flat <paramref name="slot"/> index names: the inverse of
    /// <see cref="SlotOf"/>.
    /// </summary>
    public static Vector2i GridPosOf(int slot, int width) => new(slot % width, slot / width);

    public static PieceFingerprint Fingerprint(ItemDrop.ItemData item)
    {
        return new PieceFingerprint(
            item.m_shared.m_name,
            item.m_quality,
            item.m_durability,
            item.m_crafterID,
            item.m_crafterName ?? string.Empty,
            item.m_variant,
            item.m_worldLevel);
    }

    public static string StackKey(ItemDrop.ItemData item)
    {
        // World level is part of what makes an item what it is, and stacks only with its own kind.
        var level = "|w" + item.m_worldLevel.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // Example: world level 2 gives name + "|w2". With max quality 4 and quality 3 it gives
        // name + "|w2|q3". The invariant culture keeps the digits the same in every locale.
        return item.m_shared.m_maxQuality <= 1
            ? item.m_shared.m_name + level
            : item.m_shared.m_name + level + "|q" + item.m_quality.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A container as the planner sees it: its items, whether it is open elsewhere,
    /// and whether the player may reach it. The result is null when the container is
    /// not valid or was not placed by a player.
    /// </summary>
    public static ContainerSnapshot Container(
        ContainerRegistry.Entry entry,
        long playerId,
        Container openedByPlayer)
    {
        var container = entry.Container;
        var nview = container.m_nview;
        // Containers without a valid net view or not placed by a player yield no snapshot.
        if (nview == null || !nview.IsValid() || entry.Piece == null || !entry.Piece.IsPlacedByPlayer())
            return null;

        var zdo = nview.GetZDO();
        var position = container.transform.position;

        // The container the local player has open does not count as open elsewhere.
        var openElsewhere = container != openedByPlayer
            && (IsInUseHere(container) || zdo.GetInt(ZDOVars.s_inUse) == 1);

        // Privacy must allow the player. When the container checks guard stones, the ward area
        // must allow access too, and no flash is shown.
        var reachable = HasPrivacyAccess(container, playerId)
            && (!container.m_checkGuardStone || PrivateArea.CheckAccess(position, 0f, false));

        return new ContainerSnapshot(
            IdOf(container),
            ToNumerics(position),
            entry.Kind,
            Items(container.GetInventory()),
            openElsewhere,
            reachable,
            container.GetInventory().GetWidth() * container.GetInventory().GetHeight());
    }

    /// <summary>
    /// A wagon's container also counts as in use while its wagon is in use.
    /// </summary>
    public static bool IsInUseHere(Container container)
        => container.IsInUse() || (container.m_wagon != null && container.m_wagon.InUse());

    /// <summary>
    /// Open on this client: in use here (see <seealso cref="IsInUseHere"/>), or shown
    /// in the local inventory panel.
    /// </summary>
    public static bool IsOpenHere(Container container)
        => IsInUseHere(container)
            || InventoryGui.instance != null && InventoryGui.instance.m_currentContainer == container;

    // Only items of the current world level or above are counted and moved.
    public static bool IsCountable(ItemDrop.ItemData item) => item.m_worldLevel >= Game.m_worldLevel;

    public static Container OpenedByLocalPlayer() =>
        InventoryGui.instance != null ? InventoryGui.instance.m_currentContainer : null;

    public static string IdOf(Container container) => IdOf(container.m_nview.GetZDO());

    public static string IdOf(ZDO zdo) => zdo.m_uid.ToString();

    /// <summary>
    /// A <see cref="Container.PrivacySetting.Public"/> container is open to everyone.
    /// For any other container, the container's own access check for the player decides.
    /// </summary>
    public static bool HasPrivacyAccess(Container container, long playerId)
        => container.m_privacy == global::Container.PrivacySetting.Public
            || container.m_piece != null && container.CheckAccess(playerId);
}
