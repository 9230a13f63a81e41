/*
 * Turns a game item type name into a panel section: a fixed, case-sensitive table gives the base
 * category, then a material flagged for preparing becomes ToPrepare and a consumable flagged as
 * food becomes Food. A null or unlisted type falls to Misc.
 */
using System;
using System.Collections.Generic;

namespace ChestNetwork.Core.Panel;

/// <summary>The panel's sections, in the order they are shown.</summary>
public enum PanelCategory
{
    /// <summary>
    /// Declaration order is the sort key: the content builder orders items by this enum, so
    /// reordering members reorders the sections.
    /// </summary>
    Materials,
    ToPrepare,
    Food,
    MeadsAndPotions,
    Ammo,
    Weapons,
    Armor,
    Tools,
    Trophies,
    Fish,
    Misc,
}

public static class PanelCategories
{
    // The game's own ItemType names.
    private static readonly Dictionary<string, PanelCategory> ByType = new(StringComparer.Ordinal)
    {
        ["Material"] = PanelCategory.Materials,
        ["Consumable"] = PanelCategory.MeadsAndPotions,
        ["Ammo"] = PanelCategory.Ammo,
        ["AmmoNonEquipable"] = PanelCategory.Ammo,
        ["OneHandedWeapon"] = PanelCategory.Weapons,
        ["TwoHandedWeapon"] = PanelCategory.Weapons,
        ["TwoHandedWeaponLeft"] = PanelCategory.Weapons,
        ["Bow"] = PanelCategory.Weapons,
        ["Shield"] = PanelCategory.Weapons,
        ["Helmet"] = PanelCategory.Armor,
        ["Chest"] = PanelCategory.Armor,
        ["Legs"] = PanelCategory.Armor,
        ["Shoulder"] = PanelCategory.Armor,
        ["Utility"] = PanelCategory.Armor,
        ["Trinket"] = PanelCategory.Armor,
        ["Tool"] = PanelCategory.Tools,
        ["Torch"] = PanelCategory.Tools,
        ["Trophy"] = PanelCategory.Trophies,
        ["Fish"] = PanelCategory.Fish
    };

    public static PanelCategory Of(string? itemType, bool isFood, bool toPrepare)
    {
        if (itemType == null || !ByType.TryGetValue(itemType, out var category)) return PanelCategory.Misc;
        // The flags only refine one base category each: toPrepare on a weapon, or isFood on a
        // material, changes nothing.
        return category switch
        {
            PanelCategory.Materials when toPrepare => PanelCategory.ToPrepare,
            PanelCategory.MeadsAndPotions when isFood => PanelCategory.Food,
            _ => category
        };
    }
}
