namespace ChestNetwork.Core.Internal;

/// <summary>
/// Item accounting shared by the request and filling planners.
/// </summary>
internal static class Stock
{
    /// <summary>
    /// Tallies positive stacks by identity. Zero and negative stacks are ignored.
    /// </summary>
    public static Dictionary<ItemKey, long> Tally(IEnumerable<ItemStack>? stacks, bool includeEquipped)
    {
        var tally = new Dictionary<ItemKey, long>();
        if (stacks is null)
            return tally;

        foreach (ItemStack stack in stacks)
        {
            // Null stacks, empty ids and non-positive amounts are skipped, so callers need not
            // filter them first.
            if (stack is null || string.IsNullOrEmpty(stack.ItemId) || stack.Amount <= 0)
                continue;
            // Equipped stacks count only when asked. Containers always pass true, and inventory
            // follows the configured setting.
            if (stack.IsEquipped && !includeEquipped)
                continue;

            // Stacks of the same item and quality merge. Example: stacks of 4 and 6 at quality 1
            // tally as 10.
            var key = new ItemKey(stack.ItemId, stack.Quality);
            tally.TryGetValue(key, out long amount);
            tally[key] = amount + stack.Amount;
        }
        return tally;
    }

    /// <summary>Inventory stacks honour the configured equipped-item setting.</summary>
    public static Dictionary<ItemKey, long> TallyInventory(
        IEnumerable<ItemStack>? inventory, ModConfig config) =>
        Tally(inventory, config.AllowEquippedItems);

    /// <summary>
    /// Container stacks are taken at face value, equipped or not.
    /// </summary>
    public static Dictionary<ItemKey, long> TallyContainer(ContainerSnapshot container) =>
        Tally(container.Items, includeEquipped: true);

    /// <summary>
    /// Judges a candidate's quality against the required one. Without a required quality every
    /// stack matches.
    /// </summary>
    public static bool Matches(QualityMatching matching, int stackQuality, int? requiredQuality) =>
        requiredQuality is not int required
            ? true
            : matching == QualityMatching.Exact
                ? stackQuality == required
                : stackQuality >= required;
}
