/*
 * Infers, for each item, the earliest biome it can be obtained in and how many same-biome crafting
 * or conversion steps lie behind it. Infer places items that sources yield, then repeatedly
 * spreads biomes through conversions, recipes and pieces, guessing biomes for recipe inputs that
 * no source yields. Depths then counts steps within each item's biome, and Table groups prefabs by
 * ItemId into ItemProgression rows with use counts. Lower numbers count as earlier throughout, and
 * values in each map only ever drop, which is what lets the fixed-point loops end.
 */
using System.Collections.Generic;
using System.Linq;

namespace ChestNetwork.Core.Panel;

/// <summary>
/// Reproduces the gating a prefab data file does not carry: when an item
/// becomes craftable, and the earliest biome from which a spawn yields it.
/// </summary>
public static class ProgressionInference
{
    /// <summary>
    /// Sources listing this many biomes or more only place items that no narrower source reaches.
    /// </summary>
    private const int WideSource = 3;
    public static ProgressionTable Infer(GameData data)
    {
        if (data == null)
        {
            throw new System.ArgumentNullException(nameof(data));
        }
        // Several yield entries for one prefab are merged, so all of their items and spawns count.
        var yields = data.Yields.GroupBy(
                entry => entry.Prefab,
                System.StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => new GameYield(
                    group.Key,
                    group.SelectMany(entry => entry.Items).ToList(),
                    group.SelectMany(entry => entry.Spawns).ToList()),
                System.StringComparer.Ordinal);

        var narrow = new Dictionary<string, int>(System.StringComparer.Ordinal);
        var wide = new Dictionary<string, int>(System.StringComparer.Ordinal);
        foreach (GameSource source in data.Sources)
        {
            List<int> biomes = Biomes(source.Biomes);
            if (biomes.Count == 0)
            {
                continue;
            }
            // Each item a source yields, directly or through spawns, is placed at the lowest biome
            // among that source's flags.
            Dictionary<string, int> bucket = biomes.Count >= WideSource ? wide : narrow;
            foreach (string item in Yielded(source.Prefab, yields))
            {
                Lower(bucket, item, biomes.Min());
            }
        }

        // Narrow placements win outright: an item a two-biome source puts at 3 stays at 3 even if
        // a wide source lists biome 0.
        var biome = new Dictionary<string, int>(narrow, System.StringComparer.Ordinal);
        foreach (KeyValuePair<string, int> entry in wide.Where(
                     entry => !narrow.ContainsKey(entry.Key)))
        {
            biome[entry.Key] = entry.Value;
        }
        // Snapshot of source placements before propagation; Depths uses it to find items that kept
        // their source biome.
        var seed = new Dictionary<string, int>(biome, System.StringComparer.Ordinal);
        var guessed = new HashSet<string>(System.StringComparer.Ordinal);
        // Recipe inputs that no source yields are resolved from what is known:
        // gating the output on an unknown ingredient would hide every recipe
        // that uses it.
        while (true)
        {
            PropagateBiomes(data, yields, biome);
            Dictionary<string, int> guesses = WithKnownIngredients(data, biome);
            // Each round adds only inputs absent from biome, so the loop ends once no recipe has
            // an unplaced input next to a placed one.
            if (guesses.Count == 0)
            {
                break;
            }
            foreach (KeyValuePair<string, int> guess in guesses)
            {
                biome[guess.Key] = guess.Value;
                guessed.Add(guess.Key);
            }
        }
        return Table(data, biome, Depths(data, yields, biome, seed, guessed));
    }

    private static ProgressionTable Table(
        GameData data,
        Dictionary<string, int> biome,
        Dictionary<string, int> depth)
    {
        // Counts every appearance as an input across recipes and pieces, so an item listed twice
        // in one craft counts twice.
        var uses = new Dictionary<string, int>(System.StringComparer.Ordinal);
        foreach (string input in data.Recipes.Concat(data.Pieces)
                     .SelectMany(craft => craft.Inputs))
        {
            uses.TryGetValue(input, out int count);
            uses[input] = count + 1;
        }
        var prepared = new HashSet<string>(
            data.Conversions.Where(conversion => conversion.Prepares)
                .Select(conversion => conversion.From),
            System.StringComparer.Ordinal);
        IReadOnlyDictionary<string, ItemFamily> families = FamilyInference.Infer(data);
        IReadOnlyDictionary<string, MaterialGroup> materialGroups =
            MaterialGroupInference.Infer(data, families);
        return ProgressionTable.Of(
            data.Items.Where(item => !string.IsNullOrEmpty(item.ItemId))
                .GroupBy(item => item.ItemId!, System.StringComparer.Ordinal)
                .Select(group =>
                {
                    // Tuples compare biome first, then depth: placements (2,3), (2,1) and (3,0)
                    // give (2,1). An ItemId with no placed prefab gets a null biome and depth 0.
                    var placements = group.Where(item => biome.ContainsKey(item.Prefab))
                        .Select(item => (Biome: biome[item.Prefab], Depth: depth[item.Prefab]))
                        .ToList();
                    (int, int)? first = placements.Count == 0
                        ? null
                        : placements.Min();
                    return new ItemProgression(
                        group.Key,
                        first == null ? null : (Biome)first.Value.Item1,
                        first?.Item2 ?? 0,
                        group.Sum(item => uses.TryGetValue(item.Prefab, out int n) ? n : 0),
                        group.Any(item => prepared.Contains(item.Prefab)));
                })
                .ToList(),
            families,
            materialGroups);
    }

    /// <summary>
    /// Unparsed or repeated flags are dropped and first-seen order is kept; null flags give an
    /// empty list, which makes Infer skip the source.
    /// </summary>
    internal static List<int> Biomes(string? flags)
    {
        var parsed = new List<int>();
        foreach (string candidate in flags?.Split(',') ?? System.Array.Empty<string>())
        {
            if (Panel.Biomes.TryParse(candidate.Trim(), out Biome biome) &&
                !parsed.Contains((int)biome))
            {
                parsed.Add((int)biome);
            }
        }
        return parsed;
    }

    /// <summary>
    /// Walks spawn links depth-first and yields the items of each prefab reached; the seen set
    /// stops spawn cycles, though an item still comes out more than once if several prefabs yield
    /// it.
    /// </summary>
    private static IEnumerable<string> Yielded(
        string prefab,
        Dictionary<string, GameYield> yields)
    {
        var seen = new HashSet<string>(System.StringComparer.Ordinal);
        var pending = new Stack<string>();
        pending.Push(prefab);
        while (pending.Count > 0)
        {
            string current = pending.Pop();
            if (!seen.Add(current) ||
                !yields.TryGetValue(current, out GameYield? entry))
            {
                continue;
            }
            foreach (string item in entry.Items)
            {
                yield return item;
            }
            foreach (string spawn in entry.Spawns)
            {
                pending.Push(spawn);
            }
        }
    }

    /// <summary>
    /// Repeats until a full pass lowers nothing: a conversion places its product no later than its
    /// source, a recipe places its output at the latest biome among its inputs, and a piece places
    /// everything it yields at its own cost.
    /// </summary>
    private static void PropagateBiomes(
        GameData data,
        Dictionary<string, GameYield> yields,
        Dictionary<string, int> biome)
    {
        bool changed = true;
        while (changed)
        {
            changed = false;
            foreach (GameConversion conversion in data.Conversions)
            {
                if (biome.TryGetValue(conversion.From, out int source))
                {
                    changed |= Lower(biome, conversion.To, source);
                }
            }
            foreach (GameCraft recipe in data.Recipes)
            {
                if (Needs(recipe, biome) is { } cost)
                {
                    changed |= Lower(biome, recipe.Output, cost);
                }
            }
            foreach (GameCraft piece in data.Pieces)
            {
                if (Needs(piece, biome) is not { } cost)
                {
                    continue;
                }
                foreach (string grown in Yielded(piece.Output, yields))
                {
                    changed |= Lower(biome, grown, cost);
                }
            }
        }
    }

    /// <summary>
    /// Roots at depth 0 are guessed items, items still at their source biome, and items a piece
    /// yields at exactly its cost. Example: ore seeded at 2 has depth 0, a conversion at 2 gives
    /// bar depth 1, and a recipe of bar plus wood (biome 1, depth 0) needing 2 gives its output
    /// depth 2. A step whose cost differs from its output's biome is not followed.
    /// </summary>
    private static Dictionary<string, int> Depths(
        GameData data,
        Dictionary<string, GameYield> yields,
        Dictionary<string, int> biome,
        Dictionary<string, int> seeded,
        HashSet<string> guessed)
    {
        var depth = new Dictionary<string, int>(System.StringComparer.Ordinal);
        foreach (KeyValuePair<string, int> entry in biome)
        {
            if (guessed.Contains(entry.Key) ||
                (seeded.TryGetValue(entry.Key, out int place) && place == entry.Value))
            {
                depth[entry.Key] = 0;
            }
        }
        foreach (GameCraft piece in data.Pieces)
        {
            if (Needs(piece, biome) is not { } needs)
            {
                continue;
            }
            foreach (string grown in Yielded(piece.Output, yields)
                         .Where(grown => biome[grown] == needs))
            {
                depth[grown] = 0;
            }
        }
        bool changed = true;
        while (changed)
        {
            changed = false;
            foreach (GameConversion conversion in data.Conversions)
            {
                if (biome.TryGetValue(conversion.From, out int source) &&
                    source == biome[conversion.To] &&
                    depth.TryGetValue(conversion.From, out int input))
                {
                    changed |= Lower(depth, conversion.To, input + 1);
                }
            }
            foreach (GameCraft recipe in data.Recipes)
            {
                if (Needs(recipe, biome) is not { } needs ||
                    needs != biome[recipe.Output])
                {
                    continue;
                }
                if (recipe.Inputs.All(depth.ContainsKey))
                {
                    changed |= Lower(
                        depth,
                        recipe.Output,
                        recipe.Inputs.Max(input => depth[input]) + 1);
                }
            }
        }
        return depth;
    }

    /// <summary>
    /// Null when there are no inputs or any input is unplaced, so no craft is costed from partial
    /// knowledge; otherwise the latest input biome.
    /// </summary>
    private static int? Needs(GameCraft craft, Dictionary<string, int> biome)
    {
        if (craft.Inputs.Count == 0 || craft.Inputs.Any(input => !biome.ContainsKey(input)))
        {
            return null;
        }
        return craft.Inputs.Max(input => biome[input]);
    }

    /// <summary>
    /// Each unplaced input is guessed at the latest placed input's biome, keeping the lowest guess
    /// across recipes: inputs A at 2, B at 4 and unplaced C give C 4, and another recipe of C with
    /// D at 1 lowers it to 1.
    /// </summary>
    private static Dictionary<string, int> WithKnownIngredients(
        GameData data,
        Dictionary<string, int> biome)
    {
        var guesses = new Dictionary<string, int>(System.StringComparer.Ordinal);
        // Unknown inputs are derived only from recipes with known ingredients.
        foreach (GameCraft recipe in data.Recipes)
        {
            List<int> knownCost = recipe.Inputs.Where(biome.ContainsKey)
                .Select(input => biome[input]).ToList();
            if (knownCost.Count == 0)
            {
                continue;
            }
            foreach (string input in recipe.Inputs.Where(
                         input => !biome.ContainsKey(input)))
            {
                Lower(guesses, input, knownCost.Max());
            }
        }
        return guesses;
    }

    /// <summary>
    /// Stores candidate only when the key is absent or candidate is strictly lower, and reports
    /// whether it stored: with x at 3, Lower(x, 2) sets 2 and returns true, while Lower(x, 3)
    /// returns false.
    /// </summary>
    private static bool Lower(
        Dictionary<string, int> values,
        string item,
        int candidate)
    {
        if (values.TryGetValue(item, out int current) && current <= candidate)
        {
            return false;
        }
        values[item] = candidate;
        return true;
    }
}
