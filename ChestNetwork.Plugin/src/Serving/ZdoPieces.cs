using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using ChestNetwork.Core;
using ChestNetwork.Core.Filling;
using ChestNetwork.Core.Serving;
using ChestNetwork.Plugin.Adapters;
using UnityEngine;

namespace ChestNetwork.Plugin.Serving;

/// <summary>
/// The individual world objects the core needs, read off world data without
/// instantiating anything. The prefab definitions do not depend on the
/// world, so each lookup is cached per prefab; what is read from the world
/// object directly, such as its position and the state of a private area,
/// is per object and is not cached.
/// </summary>
internal static class ZdoPieces
{
    internal sealed record StationPrefab(string StationType, float BaseRange,
        float ExtraRangePerLevel);

    private static readonly Dictionary<int, StationPrefab?> Stations = [];

    /// <summary>
    /// Null for every prefab without a crafting station; the scan relies on this to sort objects.
    /// </summary>
    public static StationPrefab? StationOf(ZDO zdo) =>
        Cached(Stations, zdo.GetPrefab(), prefab =>
            prefab.GetComponent<CraftingStation>() is { } station
                ? new(station.m_name, station.m_rangeBuild,
                    station.m_extraRangePerLevel)
                : null);

    private sealed record ExtensionPrefab(string StationType, float MaxDistance,
        string Name, bool Stacks);

    private static readonly Dictionary<int, ExtensionPrefab?> Extensions = [];

    /// <summary>
    /// Its distance follows its position and the link range of what it serves;
    /// none of that is stored on the world object.
    /// </summary>
    public static StationExtensionSnapshot? ExtensionOf(ZDO zdo)
    {
        // An extension with no station to serve counts as no extension at all. Its name falls back
        // to the object's name when the prefab has no piece.
        var prefab = Cached(Extensions, zdo.GetPrefab(), go =>
            go.GetComponent<StationExtension>() is { } extension &&
            extension.m_craftingStation != null
                ? new(extension.m_craftingStation.m_name, extension.m_maxStationDistance,
                    go.GetComponent<Piece>()?.m_name ?? go.name,
                    extension.m_stack)
                : null);

        return prefab is null ? null : new(
            GameSnapshots.ToNumerics(zdo.GetPosition()),
            prefab.StationType, prefab.MaxDistance, prefab.Name, prefab.Stacks);
    }

    private sealed record WardPrefab(float Radius);

    private static readonly Dictionary<int, WardPrefab?> Wards = [];

    public static WardSnapshot? WardOf(ZDO zdo)
    {
        var prefab = Cached(Wards, zdo.GetPrefab(), go =>
            go.GetComponent<PrivateArea>() is { } area ? new(area.m_radius) : null);
        if (prefab is null) return null;

        var permitted = new List<long>();
        // Permitted players are stored as a count plus one key per index. Zero ids are skipped,
        // and a count of zero or less gives an empty list.
        var count = zdo.GetInt(ZDOVars.s_permitted, 0);
        for (var i = 0; i < count; i++)
        {
            // Invariant culture keeps the key spelling independent of the machine's locale.
            var id = zdo.GetLong("pu_id" +
                i.ToString(CultureInfo.InvariantCulture), 0);
            if (id != 0) permitted.Add(id);
        }

        // Enabled state and creator change per object, so they are read on every call.
        return new(GameSnapshots.ToNumerics(zdo.GetPosition()), prefab.Radius,
            zdo.GetBool(ZDOVars.s_enabled), zdo.GetLong(ZDOVars.s_creator),
            permitted);
    }

    internal sealed record FuelPrefab(FuelRule Rule, string FuelItem, string Name);

    // A torch and a fire pit are the same component observed on different
    // prefabs, so the definition is kept per prefab.
    private static readonly Dictionary<int, FuelPrefab?> Fuels = [];

    /// <summary>
    /// The fuel rule of a fire, a smelter or a cooking station prefab, as the
    /// game would instantiate it.
    /// </summary>
    public static FuelPrefab? FuelOf(ZDO zdo) =>
        Cached(Fuels, zdo.GetPrefab(), prefab =>
        {
            (FuelRule Rule, ItemDrop Item)? found = null;
            // Checked in this order, so a prefab with more than one of these components is judged
            // by the first. A smelter needs a wood switch, and a cooking station needs a fuel
            // switch and fuel use.
            if (prefab.GetComponent<Fireplace>() is { } fire)
                found = (FuelRule.Fire(fire.m_maxFuel, fire.m_canRefill,
                    fire.m_infiniteFuel, fire.m_fuelItem != null), fire.m_fuelItem);
            else if (prefab.GetComponent<Smelter>() is { } smelter &&
                     smelter.m_addWoodSwitch != null)
                found = (FuelRule.Stored(smelter.m_maxFuel,
                    smelter.m_fuelItem != null), smelter.m_fuelItem);
            else if (prefab.GetComponent<CookingStation>() is { } cooking &&
                     cooking.m_addFuelSwitch != null && cooking.m_useFuel)
                found = (FuelRule.Stored(cooking.m_maxFuel,
                    cooking.m_fuelItem != null), cooking.m_fuelItem);

            // Only a refillable rule with a fuel item gives a result; anything else is cached as
            // null.
            return found is { Rule.Refillable: true } result && result.Item != null
                ? new(result.Rule, result.Item.m_itemData.m_shared.m_name, prefab.name)
                : null;
        });

    public static StationSnapshot Station(ZDO zdo,
        IEnumerable<StationExtensionSnapshot> extensions)
    {
        var prefab = StationOf(zdo);
        // A non-station yields null here, which Read leaves out.
        if (prefab is null) return null!;
        var position = GameSnapshots.ToNumerics(zdo.GetPosition());
        // The id travels as the string form of the world object's id.
        return new(zdo.m_uid.ToString(), position,
            StationRange.BuildRange(position, prefab.StationType, prefab.BaseRange,
                prefab.ExtraRangePerLevel, extensions),
            prefab.StationType);
    }

    // Null results are cached too: the component is absent for every other
    // prefab in the game, and there are thousands of them.
    private static T? Cached<T>(Dictionary<int, T?> cache, int prefabHash,
        Func<GameObject, T?> read) where T : class
    {
        if (cache.TryGetValue(prefabHash, out var cached)) return cached;
        // Before the scene exists nothing is cached, so a later call looks the prefab up again.
        if (ZNetScene.instance == null) return null;

        var prefab = ZNetScene.instance.GetPrefab(prefabHash);
        var result = prefab == null ? null : read(prefab);
        cache[prefabHash] = result;
        return result;
    }
}
