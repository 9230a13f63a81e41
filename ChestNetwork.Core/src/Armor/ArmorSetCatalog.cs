/*
 * Maps armor prefab names to named sets with tiers, and resolves a worn or stored piece to a set
 * name and tier. A catalog is built from entries, or from text through TryParse, which Parse wraps
 * to throw instead. Vanilla is parsed from the built-in table when the type initializes. Resolve
 * prefers the piece's own set name, then the catalog, then a tier guessed from the piece's armor
 * figure.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ChestNetwork.Core.Armor;

public sealed record ArmorSetEntry(string Name, int Tier, IReadOnlyList<string> Prefabs);

public sealed class ArmorSetCatalog
{
    /// <summary>
    /// Uses the same name:tier:prefab,prefab;… format that TryParse reads, so a malformed entry
    /// here fails when Vanilla is built at type initialization.
    /// </summary>
    public const string VanillaTable =
        "rags:1:ArmorRagsChest,ArmorRagsLegs;leather:1:ArmorLeatherChest,ArmorLeatherLegs,HelmetLeather,CapeDeerHide;troll:2:ArmorTrollLeatherChest,ArmorTrollLeatherLegs,HelmetTrollLeather,CapeTrollHide;bronze:2:ArmorBronzeChest,ArmorBronzeLegs,HelmetBronze;root:3:ArmorRootChest,ArmorRootLegs,HelmetRoot;iron:3:ArmorIronChest,ArmorIronLegs,HelmetIron;wolf:4:ArmorWolfChest,ArmorWolfLegs,HelmetDrake,CapeWolf;fenris:4:ArmorFenringChest,ArmorFenringLegs,HelmetFenring;padded:5:ArmorPaddedCuirass,ArmorPaddedGreaves,HelmetPadded;carapace:6:ArmorCarapaceChest,ArmorCarapaceLegs,HelmetCarapace,CapeFeather;mage:6:ArmorMageChest,ArmorMageLegs,HelmetMage;flametal:7:ArmorFlametalChest,ArmorFlametalLegs;askvin:7:ArmorAshlandsMediumChest,ArmorAshlandsMediumlegs,HelmetAshlandsMediumHood,CapeAsksvin;deepnorthheavy:8:ArmorDeepNorthHeavyChest,ArmorDeepNorthHeavylegs,HelmetDNHeavy;deepnorthmedium:8:ArmorDeepNorthMediumChest,ArmorDeepNorthMediumlegs,HelmetDNMedium;deepnorthmage:8:ArmorDeepNorthMageChest,ArmorDeepNorthMagelegs,HelmetDNMage";

    /// <summary>Armor per guessed tier.</summary>
    public const double ArmorPerTier = 6;

    public const int MaxGuessedTier = 9;

    /// <summary>
    /// When a prefab is listed in several sets, only the first set keeps it.
    /// </summary>
    private readonly Dictionary<string, ArmorSetEntry> _byPrefab = new(StringComparer.Ordinal);
    /// <summary>
    /// When two sets share a name, the later set's tier overwrites the earlier one.
    /// </summary>
    private readonly Dictionary<string, int> _tierBySet = new(StringComparer.Ordinal);

    public ArmorSetCatalog(IEnumerable<ArmorSetEntry> sets)
    {
        // A null sequence gives an empty catalog, and null entries are dropped before indexing.
        Sets = (sets ?? Array.Empty<ArmorSetEntry>()).Where(set => set is not null).ToArray();
        foreach (var set in Sets)
        {
            _tierBySet[set.Name] = set.Tier;
            foreach (var prefab in set.Prefabs)
            {
                if (!_byPrefab.ContainsKey(prefab))
                {
                    _byPrefab.Add(prefab, set);
                }
            }
        }
    }

    public IReadOnlyList<ArmorSetEntry> Sets { get; }

    /// <summary>The fallback when nothing else gives a piece's tier: its armor figure, one tier
    /// per <see cref="ArmorPerTier"/> armor, capped at <see cref="MaxGuessedTier"/>.</summary>
    public static int GuessTier(double armor)
    {
        if (double.IsNaN(armor) || armor <= 0)
        {
            return 1;
        }
        // Armor 14 gives 1 + floor(14 / 6) = 3, and armor 60 gives 11, which is capped to 9. Zero,
        // negative or NaN armor gives tier 1.
        return (int)Math.Min(MaxGuessedTier, 1 + Math.Floor(armor / ArmorPerTier));
    }

    public static ArmorSetCatalog Vanilla { get; } = Parse(VanillaTable);

    /// <summary>
    /// Parses the operator override: <c>name:tier:prefab,prefab;name:tier:prefab</c>.
    /// </summary>
    public static ArmorSetCatalog Parse(string text)
    {
        if (!TryParse(text, out var catalog, out var error))
        {
            throw new FormatException(error);
        }
        return catalog;
    }

    /// <summary>The override is an operator-supplied string: a typo must neither throw at config
    /// load nor become a silently smaller catalog, so the caller chooses what to do with the
    /// error.</summary>
    public static bool TryParse(string text, out ArmorSetCatalog catalog, out string error)
    {
        // Assigned first so that the out value is an empty catalog on every failing return.
        catalog = new ArmorSetCatalog(Array.Empty<ArmorSetEntry>());
        var sets = new List<ArmorSetEntry>();
        foreach (var raw in (text ?? string.Empty).Split(';'))
        {
            var entry = raw.Trim();
            // Skips empty segments, so a trailing ';' is accepted and null or blank text parses to
            // an empty catalog.
            if (entry.Length == 0)
            {
                continue;
            }
            var fields = entry.Split(':');
            // NumberStyles.None rejects a sign such as "+2" or "-1", and the tier < 1 check
            // rejects "0". A stray ':' changes the field count and fails the entry.
            if (fields.Length != 3 || fields[0].Trim().Length == 0
                || !int.TryParse(fields[1].Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var tier) || tier < 1)
            {
                error = $"Malformed set entry '{entry}' (expected set:tier:prefab,prefab with tier >= 1).";
                return false;
            }
            // Drops empty items left by stray commas, so "a:1:X,,Y," yields X and Y.
            var prefabs = fields[2].Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
            if (prefabs.Length == 0)
            {
                error = $"Set '{fields[0].Trim()}' has no prefab.";
                return false;
            }
            sets.Add(new ArmorSetEntry(fields[0].Trim(), tier, prefabs));
        }
        catalog = new ArmorSetCatalog(sets);
        error = string.Empty;
        return true;
    }

    /// <summary>True when the catalog names this prefab.</summary>
    public bool Knows(string prefabName) => _byPrefab.ContainsKey(prefabName);

    public ArmorIdentity Resolve(ArmorPiece piece)
    {
        _byPrefab.TryGetValue(piece.PrefabName, out var fromCatalog);
        // A non-empty set name on the piece wins over the set its prefab maps to in the catalog.
        var name = string.IsNullOrEmpty(piece.SetName) ? fromCatalog?.Name : piece.SetName;
        if (name is null)
        {
            // The '?' prefix and the false flag mark a piece that neither carries a set name nor
            // appears in the catalog.
            return new ArmorIdentity("?" + piece.PrefabName, GuessTier(piece.Armor), false);
        }
        // The tier is looked up by the chosen name first. A piece named "custom" whose prefab is
        // in "iron" therefore gets iron's tier only when "custom" is not itself a known set.
        var tier = _tierBySet.TryGetValue(name, out var known) ? known
                 : fromCatalog is not null ? fromCatalog.Tier
                 : GuessTier(piece.Armor);
        return new ArmorIdentity(name, tier, true);
    }
}
