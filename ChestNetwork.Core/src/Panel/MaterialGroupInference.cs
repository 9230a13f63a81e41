/*
 * Infer assigns each material item id a MaterialGroup by looking at how the game data consumes it.
 * It first resolves every prefab to an id and a type. It then collects the ids that preparing
 * conversions take, the ids burned as furnace fuel, and the highest Value per id. Uses.Of tallies
 * how pieces and recipes spend each input, bucketed by tool, station and output category. GroupOf
 * reads those tallies in a fixed order of tests. Materials that a preparing conversion consumes
 * get no entry in the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ChestNetwork.Core.Panel;

/// <summary>
/// Sorts crafting materials into material groups by reading the data: what building
/// spends, what the cauldron takes, what smelting burns.
/// </summary>
public static class MaterialGroupInference
{
    /// <summary>
    /// A material counts as construction once at least this many hammer-built
    /// structural pieces take it.
    /// </summary>
    public const int Structural = 3;
    private const string MaterialType = "Material";
    private const string Hammer = "Hammer";
    private const string Feaster = "Feaster";

    /// <summary>
    /// Only hammer pieces in one of these categories add to the structural count; hammer pieces in
    /// other categories count as building.
    /// </summary>
    private static readonly HashSet<string> StructuralCategories = new(StringComparer.Ordinal)
        { "BuildingWorkbench", "BuildingStonecutter", "DeepNorth" };
    /// <summary>
    /// Pieces placed with either of these tools count as planting uses of their inputs.
    /// </summary>
    private static readonly HashSet<string> PlantingTools = new(StringComparer.Ordinal)
        { "Cultivator", "Hoe" };
    /// <summary>
    /// A recipe at one of these stations counts as cooking, whatever the category of its output.
    /// </summary>
    private static readonly HashSet<string> CookingStations = new(StringComparer.Ordinal)
        { "$piece_cauldron", "$piece_preptable", "$piece_meadcauldron" };

    public static IReadOnlyDictionary<string, MaterialGroup> Infer(
        GameData data, IReadOnlyDictionary<string, ItemFamily> families)
    {
        if (data is null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        if (families is null)
        {
            throw new ArgumentNullException(nameof(families));
        }

        // The id each prefab resolves to: the least among the items sharing it.
        var idOf = data.Items.Where(item => !string.IsNullOrEmpty(item.ItemId))
            .GroupBy(item => item.Prefab, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => FamilyInference.Least(group.Select(item => item.ItemId)),
                StringComparer.Ordinal);

        // The least type among the items sharing each prefab, null where none is recorded.
        var typeOf = data.Items.GroupBy(item => item.Prefab, StringComparer.Ordinal).ToDictionary(
            group => group.Key,
            group => LeastType(group.Where(item => item.ItemType != null)
                .Select(item => item.ItemType!).ToList()),
            StringComparer.Ordinal);

        // The ContainsKey test keeps the idOf indexer from throwing on a conversion whose From
        // prefab has no id.
        var prepared = data.Conversions.Where(conversion => conversion.Prepares && idOf.ContainsKey(conversion.From))
            .Select(conversion => idOf[conversion.From])
            .ToHashSet(StringComparer.Ordinal);
        // Only non-preparing conversions with a non-empty Fuel that resolves to an id contribute,
        // so fuel used by preparing conversions is not SmelterFuel.
        var furnaceFuel = data.Conversions
            .Where(conversion => !conversion.Prepares && conversion.Fuel is { Length: > 0 } && idOf.ContainsKey(conversion.Fuel!))
            .Select(conversion => idOf[conversion.Fuel!])
            .ToHashSet(StringComparer.Ordinal);

        var values = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var item in data.Items.Where(item => !string.IsNullOrEmpty(item.ItemId)))
        {
            values.TryGetValue(item.ItemId, out var held);
            values[item.ItemId] = Math.Max(held, item.Value);
        }

        // Uses resolves piece and recipe inputs through idOf, and output categories through
        // typeOf, so both must be built first.
        var uses = Uses.Of(data, idOf, typeOf);

        // Materials that a conversion prepares are left out of the grouping.
        var groups = new Dictionary<string, MaterialGroup>(StringComparer.Ordinal);
        foreach (var id in data.Items.Where(item => item.ItemType == MaterialType && !string.IsNullOrEmpty(item.ItemId))
            .Select(item => item.ItemId).Distinct(StringComparer.Ordinal).Where(id => !prepared.Contains(id)))
        {
            groups[id] = GroupOf(id, values[id] > 0, furnaceFuel.Contains(id), families.ContainsKey(id), uses);
        }

        return groups;
    }

    private static string? LeastType(List<string> types) =>
        types.Count == 0 ? null : FamilyInference.Least(types);

    /// <summary>
    /// The first test that matches wins. A material with a Value above zero is Treasures even if it
    /// is also furnace fuel or in a family.
    /// </summary>
    private static MaterialGroup GroupOf(string id, bool hasValue, bool isFuel, bool inFamily, Uses uses)
    {
        if (hasValue)
        {
            return MaterialGroup.Treasures;
        }

        if (isFuel)
        {
            return MaterialGroup.SmelterFuel;
        }

        if (inFamily)
        {
            return MaterialGroup.Metals;
        }

        // Three structural pieces make a material Construction; two fall through to the later
        // tests.
        if (uses.Structural(id) >= Structural)
        {
            return MaterialGroup.Construction;
        }

        // Seeds are materials that some planting piece takes and that no recipe takes at all.
        if (uses.Planting(id) >= 1 && uses.Recipes(id) == 0)
        {
            return MaterialGroup.Seeds;
        }

        // No gear recipe may use the material. Its cooking count must also beat each of its
        // building, planting and intermediate counts separately, so a tie with any of them fails.
        if (uses.Gear(id) == 0 && uses.IsMostlyCooking(id))
        {
            return MaterialGroup.Cooking;
        }

        if (uses.Gear(id) + uses.Intermediate(id) > 0)
        {
            // The lookup cannot miss: gear and intermediate counts are only raised in the recipe
            // loop, which also sets _maxAmount. Example: a recipe asking for 2 of the material
            // makes it Loot.
            if (uses.MaxAmount(id) > 1)
            {
                return MaterialGroup.Loot;
            }

            // An input whose every recipe output is a material nothing else uses
            // counts as Other.
            return uses.OnlyMakesDeadEnds(id) ? MaterialGroup.Other : MaterialGroup.Components;
        }

        return MaterialGroup.Other;
    }

    /// <summary>
    /// Per-id usage tallies built once by Of and then only read by GroupOf.
    /// </summary>
    private sealed class Uses
    {
        private readonly Dictionary<string, int> _structural = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _planting = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _building = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _cooking = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _gear = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _intermediate = new(StringComparer.Ordinal);
        /// <summary>
        /// Counts every recipe that takes the id, whatever the recipe's category.
        /// </summary>
        private readonly Dictionary<string, int> _recipes = new(StringComparer.Ordinal);
        /// <summary>
        /// The largest amount of the id that a single recipe asks for, after repeated inputs are
        /// summed.
        /// </summary>
        private readonly Dictionary<string, long> _maxAmount = new(StringComparer.Ordinal);
        /// <summary>
        /// Recipe outputs per input id; an output is listed once for each recipe that makes it.
        /// </summary>
        private readonly Dictionary<string, List<string>> _outputs = new(StringComparer.Ordinal);
        /// <summary>
        /// Ids consumed anywhere: by a conversion, a piece or a recipe.
        /// </summary>
        private readonly HashSet<string> _used = new(StringComparer.Ordinal);
        private readonly HashSet<string> _materials;

        private Uses(HashSet<string> materials) => _materials = materials;

        public int Structural(string id) => Count(_structural, id);
        public int Planting(string id) => Count(_planting, id);
        public int Recipes(string id) => Count(_recipes, id);
        public int Gear(string id) => Count(_gear, id);
        public int Intermediate(string id) => Count(_intermediate, id);

        /// <summary>
        /// True when cooking uses outnumber building, planting and intermediate uses.
        /// </summary>
        public bool IsMostlyCooking(string id)
        {
            var cooking = Count(_cooking, id);
            return cooking > Count(_building, id)
                && cooking > Count(_planting, id)
                && cooking > Count(_intermediate, id);
        }

        public long MaxAmount(string id) => _maxAmount[id];

        /// <summary>
        /// False when no recipe with a resolved output takes the id. Otherwise every output must be
        /// a material that nothing consumes. The lists are only created when an output is added, so
        /// All never sees an empty one.
        /// </summary>
        public bool OnlyMakesDeadEnds(string id) =>
            _outputs.TryGetValue(id, out var outputs) && outputs.All(output => _materials.Contains(output) && !_used.Contains(output));

        public static Uses Of(GameData data, Dictionary<string, string> idOf,
            Dictionary<string, string> typeOf)
        {
            var uses = new Uses(data.Items.Where(item => item.ItemType == MaterialType && !string.IsNullOrEmpty(item.ItemId))
                .Select(item => item.ItemId).ToHashSet(StringComparer.Ordinal));

            // Conversions only mark their input as used; they add to no tally.
            foreach (var conversion in data.Conversions.Where(conversion => idOf.ContainsKey(conversion.From)))
            {
                uses._used.Add(idOf[conversion.From]);
            }

            foreach (var piece in data.Pieces)
            {
                // Inputs merges repeated entries, so each distinct id counts once per piece.
                foreach (var (id, _) in Inputs(piece, idOf))
                {
                    uses._used.Add(id);
                    if (piece.Tool == Hammer && piece.Category != null && StructuralCategories.Contains(piece.Category))
                    {
                        Add(uses._structural, id);
                    }
                    else if (piece.Tool != null && PlantingTools.Contains(piece.Tool))
                    {
                        Add(uses._planting, id);
                    }
                    else if (piece.Tool == Feaster)
                    {
                        Add(uses._cooking, id);
                    }
                    else
                    {
                        Add(uses._building, id);
                    }
                }
            }

            foreach (var recipe in data.Recipes)
            {
                // When the output prefab has no id, the input still counts toward the tallies, but
                // no output is recorded for OnlyMakesDeadEnds.
                var output = idOf.TryGetValue(recipe.Output, out var outputId) ? outputId : null;
                // The panel category of the output; an unrecorded type reads as Misc.
                var type = typeOf.TryGetValue(recipe.Output, out var recorded)
                    ? PanelCategories.Of(recorded, false, false)
                    : PanelCategory.Misc;
                foreach (var (id, amount) in Inputs(recipe, idOf))
                {
                    uses._used.Add(id);
                    Add(uses._recipes, id);
                    // GetValueOrDefault starts an unseen id at 0, so the first recipe sets the
                    // amount directly.
                    uses._maxAmount[id] = Math.Max(uses._maxAmount.GetValueOrDefault(id), amount);
                    if (output != null)
                    {
                        if (!uses._outputs.TryGetValue(id, out var outputs))
                        {
                            uses._outputs[id] = outputs = new List<string>();
                        }

                        outputs.Add(output);
                    }

                    // The station test runs first. A potion brewed at a cooking station therefore
                    // counts once as cooking and never as gear.
                    if (recipe.Station != null && CookingStations.Contains(recipe.Station))
                    {
                        Add(uses._cooking, id);
                    }
                    else if (type is PanelCategory.Ammo or PanelCategory.Weapons or PanelCategory.Armor or PanelCategory.Tools)
                    {
                        Add(uses._gear, id);
                    }
                    else if (type == PanelCategory.MeadsAndPotions)
                    {
                        Add(uses._cooking, id);
                    }
                    else
                    {
                        Add(uses._intermediate, id);
                    }
                }
            }

            return uses;
        }

        /// <summary>
        /// Sums amounts per resolved id and drops inputs whose prefab has no id.
        /// </summary>
        private static Dictionary<string, long> Inputs(GameCraft craft, Dictionary<string, string> idOf)
        {
            var result = new Dictionary<string, long>(StringComparer.Ordinal);
            for (var i = 0; i < craft.Inputs.Count; i++)
            {
                if (idOf.TryGetValue(craft.Inputs[i], out var id))
                {
                    result.TryGetValue(id, out var held);
                    // A missing Amounts list, or one shorter than Inputs, makes that input count
                    // 1. Inputs [a, b, a] with Amounts [2] give a = 2 + 1 = 3 and b = 1.
                    result[id] = held + (craft.Amounts is { } amounts && i < amounts.Count ? amounts[i] : 1);
                }
            }

            return result;
        }

        private static void Add(Dictionary<string, int> counts, string id)
        {
            counts.TryGetValue(id, out var held);
            counts[id] = held + 1;
        }

        /// <summary>
        /// An id never tallied reads as 0, so lookups never throw.
        /// </summary>
        private static int Count(Dictionary<string, int> counts, string id) =>
            counts.TryGetValue(id, out var held) ? held : 0;
    }
}
