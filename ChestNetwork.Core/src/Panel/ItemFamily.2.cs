using System;
using System.Collections.Generic;
using System.Linq;

namespace ChestNetwork.Core.Panel;

/// <summary>What an item is to its family: a source smelted into the ingot, the ingot, or a product crafted from the ingot.</summary>
public enum FamilyRole
{
    Source,
    Ingot,
    Product,
}

/// <summary>The family an item is one of and what it is to it.</summary>
public sealed record ItemFamily(string Id, FamilyRole Role);

/// <summary>
/// The families of items that are one material at different stages: the
/// sources and the ingots they are converted into, and the products crafted
/// from the ingots.
/// </summary>
/// <remarks>
/// Two items are joined when a conversion that does not prepare turns one into
/// the other and the first is no ingredient of any recipe or piece. A product
/// is the output of a recipe whose principal ingredient is an ingot.
/// </remarks>
public static class FamilyInference
{
    /// <summary>The family each item is one of, by item id; an item of no family is left out.</summary>
    /// <remarks>
    /// A family is keyed by the ordinally smallest of its items that no
    /// conversion takes as a source, so it does not depend on the order anything
    /// came in.
    /// </remarks>
    public static IReadOnlyDictionary<string, ItemFamily> Infer(GameData data)
    {
        if (data == null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        // Items sharing a prefab all map to the ordinally smallest of their ids, so every recipe
        // input or conversion end that names the prefab lands on one id.
        var idOf = data.Items.Where(item => !string.IsNullOrEmpty(item.ItemId))
            .GroupBy(item => item.Prefab, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => Least(group.Select(item => item.ItemId)), StringComparer.Ordinal);
        // An input whose prefab names no item is ignored.
        var used = new HashSet<string>(data.Recipes.Concat(data.Pieces).SelectMany(craft => craft.Inputs).Where(idOf.ContainsKey).Select(input => idOf[input]), StringComparer.Ordinal);
        // Distinct drops repeated edges, such as one material smelted in two stations.
        var edges = data.Conversions.Where(conversion => !conversion.Prepares && idOf.ContainsKey(conversion.From) && idOf.ContainsKey(conversion.To))
            .Select(conversion => (from: idOf[conversion.From], to: idOf[conversion.To])).Distinct().ToList();
        // This is taken before the filter below, so every conversion output is left out of
        // products, even one that ends up in no family.
        var worked = new HashSet<string>(edges.Select(edge => edge.to), StringComparer.Ordinal);
        var families = new Dictionary<string, ItemFamily>(StringComparer.Ordinal);
        // Ingot families must exist before AddProducts runs, because products are found through
        // them.
        AddSmeltedFamilies(edges.Where(edge => !used.Contains(edge.from)).ToList(), families);
        AddProducts(data, idOf, worked, families);
        return families;
    }

    // The outputs of recipes whose principal ingredient is an ingot, other than
    // items a conversion produces and items that already have a family.
    private static void AddProducts(GameData data, Dictionary<string, string> idOf, HashSet<string> smelted, Dictionary<string, ItemFamily> families)
    {
        var candidates = new List<(string product, string ingot)>();
        foreach (var recipe in data.Recipes)
        {
            if (!idOf.TryGetValue(recipe.Output, out var product) || smelted.Contains(product) || families.ContainsKey(product))
            {
                continue;
            }

            var principal = Principal(recipe, idOf);
            // Candidates are only collected in this loop, so a product can never lead to another
            // product.
            if (principal != null && families.TryGetValue(principal, out var family) && family.Role == FamilyRole.Ingot)
            {
                candidates.Add((product, family.Id));
            }
        }

        // A product worked from more than one ingot keeps the family of its
        // smallest candidate's ingot, whatever order the recipes came in.
        foreach (var product in candidates.GroupBy(candidate => candidate.product, StringComparer.Ordinal))
        {
            // For example, a product with candidates in families "Iron" and "Copper" is given
            // "Copper".
            families[product.Key] = new ItemFamily(Least(product.Select(candidate => candidate.ingot)), FamilyRole.Product);
        }
    }

    // The ingredient in the greatest total amount, the smallest id on a tie.
    private static string Principal(GameCraft recipe, Dictionary<string, string> idOf)
    {
        var totals = new Dictionary<string, long>(StringComparer.Ordinal);
        for (var index = 0; index < recipe.Inputs.Count; index++)
        {
            if (idOf.TryGetValue(recipe.Inputs[index], out var input))
            {
                totals.TryGetValue(input, out var total);
                // An input repeated in a recipe adds up, and one without an amount counts 1. With
                // inputs A, B, A and amounts 2, 5, A totals 3 and B totals 5, so B is principal.
                totals[input] = total + (recipe.Amounts != null && index < recipe.Amounts.Count ? recipe.Amounts[index] : 1);
            }
        }

        // A recipe with no known input gives null.
        return totals.OrderByDescending(entry => entry.Value).ThenBy(entry => entry.Key, StringComparer.Ordinal)
            .Select(entry => entry.Key).FirstOrDefault();
    }

    // The connected components of the conversion edges, each keyed by its
    // smallest item that no edge leaves.
    private static void AddSmeltedFamilies(List<(string from, string to)> edges, Dictionary<string, ItemFamily> families)
    {
        var parent = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (from, to) in edges)
        {
            // Linking the roots joins the two components; after this, from and to share one root.
            parent[Root(from)] = Root(to);
            // Both ends are stored as keys so that each is grouped below. An item that is only
            // ever a target would otherwise not be a key.
            parent[from] = Root(from);
            parent[to] = Root(to);
        }

        var sources = new HashSet<string>(edges.Select(edge => edge.from), StringComparer.Ordinal);
        foreach (var group in parent.Keys.GroupBy(Root, StringComparer.Ordinal))
        {
            // A component in which every item is a source, such as a cycle, gets no family.
            var items = group.Where(item => !sources.Contains(item)).OrderBy(item => item, StringComparer.Ordinal).ToList();
            if (items.Count == 0)
            {
                continue;
            }

            foreach (var item in group)
            {
                // An item with an outgoing edge is a source and any other is an ingot, so a
                // component can have several ingots.
                families[item] = new ItemFamily(items[0], sources.Contains(item) ? FamilyRole.Source : FamilyRole.Ingot);
            }
        }

        // The root of an item's component.
        string Root(string item)
        {
            // The walk stops at an item that has no parent or is its own parent.
            while (parent.TryGetValue(item, out var next) && next != item)
            {
                item = next;
            }

            return item;
        }
    }

    // The ordinally smallest of the names.
    internal static string Least(IEnumerable<string> names) =>
        names.OrderBy(name => name, StringComparer.Ordinal).ElementAt(0);
}
