using System;
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core.Credit;
using ChestNetwork.Core.Internal;

namespace ChestNetwork.Core.Panel;

// Splits banked pieces of gear from the quantities, each piece shown as one item of its own.
public static class NetworkPanelContent
{
    // One section per nonempty category, its items striking first by the age of the tier they belong
    // to so the inventory begins with what its holder can use now.
    public static IReadOnlyList<PanelSection> Build(
        IEnumerable<ContainerSnapshot> chests, int reserve, Func<string, ItemFacts?> facts, ProgressionTable table,
        Func<string, int, PieceFingerprint>? pieceOf = null)
    {
        // facts and table are required; without pieceOf every stack, gear included, is counted as
        // a quantity.
        if (facts == null) throw new ArgumentNullException(nameof(facts));
        if (table == null) throw new ArgumentNullException(nameof(table));

        // Each chest id is counted once, and only the part above the reserve is listed.
        var kept = Deduplication.ById(chests, chest => chest.Id)
            .Select(chest => chest with { Items = ChestReserve.Usable(chest.Items, reserve) })
            .ToList();
        var pieces = new List<(ItemStack Stack, string ChestId)>();
        // Pieces are split out only when pieceOf is given, since each one needs a fingerprint from
        // it.
        if (pieceOf != null)
            for (var chestIndex = 0; chestIndex < kept.Count; chestIndex++)
            {
                var chestId = kept[chestIndex].Id;
                pieces.AddRange(kept[chestIndex].Items
                    .Where(IsPiece)
                    .Select(stack => (stack, chestId)));
                // The pieces are removed from the chest so the count below never includes one that
                // is also shown on its own.
                kept[chestIndex] = kept[chestIndex] with { Items = kept[chestIndex].Items.Where(stack => !IsPiece(stack)).ToList() };
            }
        var stored = new ResourceCounter().Count(chests: kept).ByItemAndQuality;
        // Keeps the largest MaxStack seen per item and quality. Counted looks up every counted key
        // here, so each key must come from a stack in kept.
        var maxStack = new Dictionary<ItemKey, int>();
        foreach (var stack in kept.SelectMany(chest => chest.Items))
        {
            var key = new ItemKey(stack.ItemId, stack.Quality);
            maxStack.TryGetValue(key, out var seen);
            maxStack[key] = Math.Max(seen, stack.MaxStack);
        }

        PanelItem Counted(KeyValuePair<ItemKey, long> entry) => Item(entry.Key, entry.Value, maxStack[entry.Key], null);
        // Slot and pieceOf are non-null here because pieces holds only stacks that passed IsPiece,
        // and only when pieceOf was given.
        PanelItem Piece((ItemStack Stack, string ChestId) piece) => Item(
            new ItemKey(piece.Stack.ItemId, piece.Stack.Quality), 1, 1,
            new PanelPiece(new ChestSlot(piece.ChestId, piece.Stack.Slot!.Value),
                pieceOf!(piece.ChestId, piece.Stack.Slot.Value)));

        PanelItem Item(ItemKey key, long count, int max, PanelPiece? piece)
        {
            // facts may return null. The item then falls to Misc but still keeps its progression.
            var item = facts(key.ItemId);
            var progression = table.Find(key.ItemId);
            // Anything static data does not place, or that the informant has not described, has nowhere of
            // its own: it falls to the bucket the panels always had rather than guessing a category.
            var category = item == null ? PanelCategory.Misc
                : PanelCategories.Of(item.ItemType, item.IsFood, progression?.ToPrepare ?? false);
            return new PanelItem(key, count, max, category, progression, piece,
                category == PanelCategory.Materials ? table.GroupOf(key.ItemId) : null);
        }

        // A family's members strike together and in progression order, so holding a higher tier never
        // pushes the one below it down the inventory.
        return stored.Select(Counted).Concat(pieces.Select(Piece))
            .OrderBy(item => item.Category)
            .ThenBy(item => item.GroupRank)
            .ThenBy(item => Lead(item, table).Biome)
            .ThenBy(item => Lead(item, table).Depth)
            .ThenByDescending(item => Lead(item, table).Uses)
            .ThenBy(item => Lead(item, table).Family, StringComparer.Ordinal)
            .ThenBy(item => FamilyOf(item, table)?.Role ?? FamilyRole.Source)
            .ThenBy(item => (int?)item.Progression?.Biome ?? int.MaxValue)
            .ThenBy(item => item.Progression?.Depth ?? 0)
            .ThenByDescending(item => item.Progression?.Uses ?? 0)
            .ThenBy(item => item.Item.ItemId, StringComparer.Ordinal)
            .ThenBy(item => item.Item.Quality)
            .ThenBy(item => item.Piece?.Slot.Chest, StringComparer.Ordinal)
            .ThenBy(item => item.Piece?.Slot.Slot ?? 0)
            .GroupBy(item => item.Category)
            .Select(group => new PanelSection(group.Key, group.ToList()))
            .ToList();
    }

    /// <summary>
    /// A material joins a family only when the table places the family's own id; otherwise it leads
    /// itself.
    /// </summary>
    private static ItemFamily? FamilyOf(PanelItem item, ProgressionTable table) =>
        item.Category == PanelCategory.Materials && table.FamilyOf(item.Item.ItemId) is { } family &&
        table.Find(family.Id) != null ? family : null;

    /// <summary>
    /// Every member of a family gets the family's biome, depth, uses and id here, so they sort as
    /// one block. An item without a family uses its own id.
    /// </summary>
    private static (int Biome, int Depth, int Uses, string Family) Lead(PanelItem item, ProgressionTable table)
    {
        var family = FamilyOf(item, table);
        var progression = family == null ? item.Progression : table.Find(family.Id);
        // An unplaced biome becomes int.MaxValue, so unplaced items sort after every placed one.
        return ((int?)progression?.Biome ?? int.MaxValue, progression?.Depth ?? 0, progression?.Uses ?? 0,
            family?.Id ?? item.Item.ItemId);
    }

    // A piece of gear is a stack of one that remembers its slot.
    private static bool IsPiece(ItemStack stack) => stack.MaxStack == 1 && stack.Slot != null;
}
