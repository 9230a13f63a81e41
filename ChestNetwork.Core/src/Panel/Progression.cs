using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ChestNetwork.Core.Panel;

/// <summary>An area a material can be gathered in.</summary>
public enum Biome
{
    Meadows,
    BlackForest,
    Swamp,
    Mountain,
    Plains,
    Mistlands,
    AshLands,
    DeepNorth,
    Ocean,
    OceanDeep,
}

/// <summary>The biomes by their names.</summary>
internal static class Biomes
{
    /// <summary>
    /// Ordinal keys make biome names case-sensitive, so a table must spell each one exactly as the
    /// enum member, "BlackForest" and not "blackforest".
    /// </summary>
    private static readonly Dictionary<string, Biome> ByName = Enum.GetValues(typeof(Biome))
        .Cast<Biome>()
        .ToDictionary(biome => biome.ToString(), biome => biome, StringComparer.Ordinal);

    /// <summary>Whether a biome has the name, and the biome when it does.</summary>
    public static bool TryParse(string name, out Biome biome) => ByName.TryGetValue(name, out biome);
}

/// <summary>
/// How far into the game an item is reached: its biome, the recipes before it,
/// the recipes that use it, and whether one of them prepares it.
/// </summary>
/// <remarks>
/// <c>Biome</c> is null when the item has none. <c>Uses</c> counts the recipes
/// that take the item as an ingredient. <c>Depth</c> is the count of recipes
/// before it.
/// </remarks>
public sealed record ItemProgression(string ItemId, Biome? Biome, int Depth, int Uses, bool ToPrepare);

/// <summary>
/// The progression table of the tracked items, together with the family and the
/// material group of each.
/// </summary>
/// <remarks>
/// <see cref="Entries"/> are ordered by item id.
/// </remarks>
public sealed class ProgressionTable
{
    private const string ResourceName = "ChestNetwork.Core.Panel.item-progression.tsv";

    /// <summary>
    /// Set on the first read of Default and kept for every read after it.
    /// </summary>
    private static ProgressionTable s_default;

    // The families and the material groups sit in their own maps rather than on
    // the entry so the entry keeps its record equality.
    private readonly Dictionary<string, ItemProgression> _byItem;
    private readonly Dictionary<string, ItemFamily> _families;
    private readonly Dictionary<string, MaterialGroup> _groups;

    private ProgressionTable(IEnumerable<(ItemProgression entry, ItemFamily family, MaterialGroup? group)> entries)
    {
        _byItem = new Dictionary<string, ItemProgression>(StringComparer.Ordinal);
        _families = new Dictionary<string, ItemFamily>(StringComparer.Ordinal);
        _groups = new Dictionary<string, MaterialGroup>(StringComparer.Ordinal);
        // A later entry with the same item id replaces the earlier one, and its family and group
        // replace the earlier ones with it.
        foreach (var (entry, family, group) in entries)
        {
            _byItem[entry.ItemId] = entry;
            if (group is MaterialGroup assigned)
            {
                _groups[entry.ItemId] = assigned;
            }
            else
            {
                // Removing rather than skipping keeps a duplicated id from keeping a group that
                // only an earlier line gave it.
                _groups.Remove(entry.ItemId);
            }

            if (family != null)
            {
                _families[entry.ItemId] = family;
            }
            else
            {
                // As with the group, a duplicate without a family drops the family an earlier line
                // gave it.
                _families.Remove(entry.ItemId);
            }
        }
    }

    /// <summary>The table this assembly carries, read once.</summary>
    public static ProgressionTable Default => s_default ??= FromResource(typeof(ProgressionTable).Assembly, ResourceName);

    /// <summary>The number of items the table holds.</summary>
    public int Count => _byItem.Count;

    /// <summary>Every entry, ordered by item id.</summary>
    public IReadOnlyList<ItemProgression> Entries =>
        _byItem.Values.OrderBy(entry => entry.ItemId, StringComparer.Ordinal).ToList();

    /// <summary>A table of the entries, taking the families and the groups by item id.</summary>
    public static ProgressionTable Of(
        IEnumerable<ItemProgression> entries,
        IReadOnlyDictionary<string, ItemFamily> families = null,
        IReadOnlyDictionary<string, MaterialGroup> groups = null) =>
        new(
            (entries ?? Enumerable.Empty<ItemProgression>())
            .Where(entry => entry != null && !string.IsNullOrEmpty(entry.ItemId))
            .Select(entry => (entry, (ItemFamily)(families != null && families.TryGetValue(entry.ItemId, out var family) ? family : null), groups != null && groups.TryGetValue(entry.ItemId, out var group) ? group : (MaterialGroup?)null)));

    /// <summary>The material group of an item, or null when it has none.</summary>
    public MaterialGroup? GroupOf(string itemId) =>
        itemId != null && _groups.TryGetValue(itemId, out var group) ? group : (MaterialGroup?)null;

    /// <summary>The entry of an item, or null when the table holds none.</summary>
    public ItemProgression Find(string itemId) =>
        itemId != null && _byItem.TryGetValue(itemId, out var entry) ? entry : null;

    /// <summary>The family an item is counted in, or null when it is in none.</summary>
    public ItemFamily FamilyOf(string itemId) =>
        itemId != null && _families.TryGetValue(itemId, out var family) ? family : null;

    /// <summary>
    /// Reads a table, skipping blank lines and taking '#' lines as a comment.
    /// Its first five fields are the item, the biome, the depth, the uses and
    /// whether it prepares; a family's id and role and the material group may
    /// follow.
    /// </summary>
    public static ProgressionTable Parse(string text)
    {
        if (text == null) throw new ArgumentNullException(nameof(text));

        var entries = new List<(ItemProgression entry, ItemFamily family, MaterialGroup? group)>();
        // Splitting on '\n' and trimming '\r' reads both LF and CRLF text.
        var lines = text.Split('\n');
        for (var number = 0; number < lines.Length; number++)
        {
            var line = lines[number].TrimEnd('\r');
            // Only an empty line is blank; a line of spaces reaches Entry and makes Parse throw. A
            // comment's '#' must be the first character.
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }

            var parsed = Entry(line.Split('\t'));
            if (parsed == null)
            {
                // The number counts from 1 and includes the blank and comment lines, so it matches
                // the line in an editor.
                throw new FormatException($"Line {number + 1} of the progression table is malformed: '{line}'.");
            }

            entries.Add(parsed.Value);
        }

        return new ProgressionTable(entries);
    }

    // The names a family's role is written by, in the role's order.
    private static readonly string[] Roles = { "source", "ingot", "product" };

    // The material groups by their lower-case names.
    private static readonly Dictionary<string, MaterialGroup> Groups = Enum.GetValues(typeof(MaterialGroup))
        .Cast<MaterialGroup>()
        .ToDictionary(group => group.ToString().ToLowerInvariant(), group => group, StringComparer.Ordinal);

    /// <summary>The table's text, each line of the header led by '#', the family and group fields written only when there are any.</summary>
    public string Format(string header)
    {
        var builder = new StringBuilder();
        // Empty header lines are dropped.
        foreach (var line in (header ?? string.Empty).Split('\n').Where(line => line.Length > 0))
        {
            // The '#' lead makes Parse skip the header when the text is read back.
            builder.Append("# ").Append(line.TrimEnd('\r')).Append('\n');
        }

        foreach (var entry in Entries)
        {
            // A missing biome is written as "-", which TryBiome reads back as none.
            builder.Append(entry.ItemId).Append('\t')
                .Append(entry.Biome?.ToString() ?? "-").Append('\t')
                .Append(entry.Depth.ToString(CultureInfo.InvariantCulture)).Append('\t')
                .Append(entry.Uses.ToString(CultureInfo.InvariantCulture)).Append('\t')
                .Append(entry.ToPrepare ? '1' : '0');

            var family = FamilyOf(entry.ItemId);
            if (family != null)
            {
                // Roles is indexed by the role's value, so its order must match FamilyRole.
                builder.Append('\t').Append(family.Id).Append('\t').Append(Roles[(int)family.Role]);
            }

            var group = GroupOf(entry.ItemId);
            if (group is MaterialGroup assigned)
            {
                // Lower case matches the keys of Groups, so the name parses back.
                builder.Append('\t').Append(assigned.ToString().ToLowerInvariant());
            }

            // Lines always end in '\n', whatever the platform.
            builder.Append('\n');
        }

        return builder.ToString();
    }

    // One entry: the item, the biome, the depth and the uses, whether one of its
    // recipes prepares, when the family is there, its id and role, and when the
    // group is there, its name.
    private static (ItemProgression entry, ItemFamily family, MaterialGroup? group)? Entry(string[] fields)
    {
        // The field count decides what follows the first five: 5 is nothing, 6 a group, 7 a
        // family, and 8 a family then a group. The prepare flag must be exactly "0" or "1".
        if (fields.Length < 5 || fields.Length > 8 || fields[0].Length == 0 || (fields[4] != "0" && fields[4] != "1"))
        {
            return null;
        }

        // The group, when there is one, is the last field.
        MaterialGroup? group = null;
        // Only an even count carries a group, and it is always the last field.
        if (fields.Length == 6 || fields.Length == 8)
        {
            if (!Groups.TryGetValue(fields[fields.Length - 1], out var assigned))
            {
                return null;
            }

            group = assigned;
        }

        ItemFamily family = null;
        if (fields.Length >= 7)
        {
            // The position in Roles becomes the FamilyRole, so the names match case and all.
            var role = Array.IndexOf(Roles, fields[6]);
            if (fields[5].Length == 0 || role < 0)
            {
                return null;
            }

            family = new ItemFamily(fields[5], (FamilyRole)role);
        }

        // NumberStyles.None takes digits only, so "-1", "+2" or " 3" make the line malformed.
        if (!TryBiome(fields[1], out var biome)
            || !int.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out var depth)
            || !int.TryParse(fields[3], NumberStyles.None, CultureInfo.InvariantCulture, out var uses))
        {
            return null;
        }

        return (new ItemProgression(fields[0], biome, depth, uses, fields[4] == "1"), family, group);
    }

    // The biome's name or the dash for none. An unknown name is rejected rather
    // than read as none.
    private static bool TryBiome(string text, out Biome? biome)
    {
        biome = null;
        if (text == "-")
        {
            return true;
        }

        // An unknown or differently cased name fails the whole line.
        if (!Biomes.TryParse(text, out var named))
        {
            return false;
        }

        biome = named;
        return true;
    }

    /// <summary>The table a resource in an assembly holds.</summary>
    internal static ProgressionTable FromResource(Assembly assembly, string name)
    {
        // GetManifestResourceStream gives null for a missing name, which is turned into an
        // exception here.
        using var stream = assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"Missing resource {name}.");
        // The reader skips a byte order mark at the start of the resource.
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return Parse(reader.ReadToEnd());
    }
}
