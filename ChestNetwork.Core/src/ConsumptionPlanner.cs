using System.Collections.Generic;
using ChestNetwork.Core.Internal;

namespace ChestNetwork.Core;

/// <summary>
/// Decides where each requirement will be drawn from, before a single item leaves a container.
/// </summary>
public sealed class ConsumptionPlanner
{
    private readonly ModConfig _config;
    // Whether the draw keeps one unit of an item back in the containers it draws from.
    private readonly bool _keepOnePerContainer;
    // Whether only the containers that are open (in use) are drawn from.
    private readonly bool _openChestOnly;

    /// <summary>Creates a planner against a validated configuration.</summary>
    /// <param name="config">The effective configuration, or <see langword="null"/> for defaults.</param>
    /// <param name="keepOnePerContainer">
    /// Whether the draw keeps one unit of an item back in the containers it draws from.
    /// </param>
    /// <param name="openChestOnly">Whether only the containers that are open are drawn from.</param>
    public ConsumptionPlanner(ModConfig? config = null, bool keepOnePerContainer = false, bool openChestOnly = false)
    {
        // The configuration is validated once, here, so that Plan can read the QualityMatching
        // setting without checking it again.
        _config = ModConfig.Validate(config);
        _keepOnePerContainer = keepOnePerContainer;
        _openChestOnly = openChestOnly;
    }

    /// <summary>
    /// Plans one consumption against a snapshot of both pools.
    /// </summary>
    /// <param name="requirements">What the consumer needs.</param>
    /// <param name="inventory">The player's stacks, drawn from first; none when null.</param>
    /// <param name="sources">
    /// The network, in the order the caller wants it drawn: index 0 reached before index 1.
    /// </param>
    public PlanResult Plan(
        IEnumerable<Requirement> requirements,
        IEnumerable<ItemStack>? inventory = null,
        IEnumerable<ContainerSnapshot>? sources = null)
    {
        var requested = new List<Requirement>();
        var invalid = new List<Requirement>();
        if (requirements != null)
        {
            foreach (var requirement in requirements)
            {
                // A null slot is skipped rather than failed.
                if (requirement == null)
                {
                    continue;
                }

                requested.Add(requirement);
                // The requirement is still added to requested, but that list is only used once the
                // invalid check has passed. Any invalid entry fails the whole call before anything
                // is grouped.
                if (string.IsNullOrEmpty(requirement.ItemId) || requirement.Amount < 0)
                {
                    invalid.Add(requirement);
                }
            }
        }

        // Every invalid requirement is reported together, not only the first one. An Amount of
        // zero is valid here.
        if (invalid.Count > 0)
        {
            return PlanResult.Invalid(invalid);
        }

        // Grouping also makes the result independent of the order and duplication of the
        // requirements. For example, two requests of 3 for the same item and grade become one
        // demand of 6.
        var demands = GroupDemands(requested);
        if (demands.Count == 0)
        {
            // A consumption that asks for nothing is vacuously covered. It spends nothing and
            // touches nothing, which keeps the mutation layer away from empty requests entirely.
            return PlanResult.Success(ConsumptionPlan.Empty);
        }

        // This runs after the empty-demand return, so a request for nothing never walks the
        // container list at all.
        var uniqueContainers = Deduplication.ById(
            _openChestOnly ? sources?.Where(c => c != null && c.IsInUse) : sources, c => c.Id);

        // Source index 0 is the inventory. Indices 1..N are containers, laid out in the order
        // the caller supplied them; each container is tallied the first time it is reached.
        var stocks = new SourceStock[uniqueContainers.Count + 1];
        stocks[0] = new SourceStock(containerId: null, Stock.TallyInventory(inventory, _config));

        // Withdrawals are keyed on source, item and quality, so two demands that draw the same
        // grade of an item from the same source coalesce into one entry instead of two.
        var taken = new Dictionary<WithdrawalKey, long>();
        var shortages = new List<Shortage>();

        foreach (var demand in demands)
        {
            // Matches is local because it captures this demand's quality. Both FindStock and Take
            // have to apply the same rule, or the draw could count units that it then cannot take.
            bool Matches(int quality) => Stock.Matches(_config.QualityMatching, quality, demand.Quality);

            long FindStock(SourceStock source) => source.Available(demand.ItemId, Matches);

            void Take(int index, SourceStock source, long units)
            {
                source.Take(
                    demand.ItemId,
                    units,
                    Matches,
                    (quality, amount) => Accumulation.Accumulate(taken, new WithdrawalKey(index, demand.ItemId, quality), amount));
            }

            // Draw returns the units it covered, so the shortfall is what is left over. For
            // example, a demand of 10 that finds 7 leaves a shortfall of 3, and the shortage
            // records Required 10 and Available 7.
            long shortfall = demand.Amount - SourceDraw.Draw(
                demand.Amount,
                stocks.Length,
                CreateSource,
                demand.ItemId,
                _keepOnePerContainer,
                FindStock,
                Take);

            if (shortfall > 0)
            {
                shortages.Add(new Shortage(demand.ItemId, demand.Quality, demand.Amount, demand.Amount - shortfall));
            }

            // Containers are tallied lazily, and only when a draw first reaches them. A demand
            // that the inventory covers on its own never tallies the network, and each cell, once
            // built, is reused by later demands.
            SourceStock CreateSource(int index)
            {
                // The cell is taken by reference so that the ??= writes the new stock back into
                // the array. A copy would be tallied again on every demand.
                ref var cell = ref stocks[index];
                return cell ??= new SourceStock(
                    uniqueContainers[index - 1].Id,
                    Stock.TallyContainer(uniqueContainers[index - 1]));
            }
        }

        // Every demand has been drawn by this point, even the ones after a failure, so the list
        // names every shortfall rather than just the first.
        if (shortages.Count > 0)
        {
            // Nothing is drawn. A half-collected consumption would be worse than a refused one.
            return PlanResult.Insufficient(shortages);
        }

        // Taken holds nonzero entries only for sources that were actually drawn from. The stocks
        // array may contain null cells for containers that were never reached, but ToWithdrawals
        // only indexes the keys it holds.
        return PlanResult.Success(new ConsumptionPlan(ToWithdrawals(taken, stocks)));
    }

    // Identity of one demand under the configured rule. Under Ignore the quality is not part
    // of what is being matched at all, so it is not part of the key either.
    private readonly record struct DemandKey(string ItemId, int? Quality);

    // One grouped demand: an item under this configuration's matching rule, and the number of
    // units wanted. Under a rule that ignores quality the quality is dropped, so two demands
    // for the same item in different grades are one demand, not two.
    private readonly record struct Demand(string ItemId, int? Quality, long Amount);

    private List<Demand> GroupDemands(List<Requirement> requested)
    {
        bool ignoring = _config.QualityMatching == QualityMatching.Ignore;

        var grouped = new Dictionary<DemandKey, long>();
        foreach (var requirement in requested)
        {
            // Under Ignore the quality is set to null in the key, so grades of the same item merge
            // into a single demand.
            var key = new DemandKey(requirement.ItemId, ignoring ? null : requirement.Quality);
            Accumulation.Accumulate(grouped, key, requirement.Amount);
        }

        var demands = new List<Demand>(grouped.Count);
        foreach (var entry in grouped)
        {
            demands.Add(new Demand(entry.Key.ItemId, entry.Key.Quality, entry.Value));
        }

        // A total order, so the same set of requirements always plans the same way regardless
        // of the order the caller listed them in.
        demands.Sort((a, b) => CompareDemands(a, b));
        return demands;
    }

    private static int CompareDemands(Demand a, Demand b)
    {
        int byItem = string.CompareOrdinal(a.ItemId, b.ItemId);
        if (byItem != 0)
        {
            return byItem;
        }

        // None (the null) sorts after any quality, and higher qualities come first. Presence
        // is compared separately, because 0 would otherwise tie with the null.
        int byQuality = (b.Quality != null).CompareTo(a.Quality != null);
        // The non-null qualities are compared in descending order. For example, the order is 3,
        // then 1, then 0, then null.
        return byQuality != 0 ? byQuality : (b.Quality ?? 0).CompareTo(a.Quality ?? 0);
    }

    // Identity of one withdrawal: which source, which item, which grade. The quality is
    // included because a single demand can be met from more than one grade of the same item.
    private readonly record struct WithdrawalKey(int SourceIndex, string ItemId, int Quality);

    // Ordered, so a success plan comes out the same for the same snapshot. Source index 0 is
    // the player's own inventory and sorts first; the network follows in the order the caller
    // supplied it.
    private static List<Withdrawal> ToWithdrawals(
        Dictionary<WithdrawalKey, long> taken,
        SourceStock[] sources)
    {
        var keys = new List<WithdrawalKey>(taken.Keys);
        // An ordinal string compare, not a culture one, so the order does not depend on the
        // locale the game was started under.
        keys.Sort((a, b) =>
        {
            int bySource = a.SourceIndex.CompareTo(b.SourceIndex);
            if (bySource != 0)
            {
                return bySource;
            }

            int byItem = string.CompareOrdinal(a.ItemId, b.ItemId);
            return byItem != 0 ? byItem : a.Quality.CompareTo(b.Quality);
        });

        var withdrawals = new List<Withdrawal>(keys.Count);
        foreach (var key in keys)
        {
            // The source index is mapped back to a container id, and index 0 gives null for the
            // inventory.
            withdrawals.Add(new Withdrawal(sources[key.SourceIndex].ContainerId, key.ItemId, key.Quality, taken[key]));
        }

        return withdrawals;
    }
}
