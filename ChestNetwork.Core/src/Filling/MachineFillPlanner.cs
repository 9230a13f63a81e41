namespace ChestNetwork.Core.Filling;

/// <summary>
/// Plans taking stored items out of containers and the rider's inventory to
/// top up one crafting or fuel station.
/// </summary>
/// <remarks>
/// The sources are the containers and, first or last as configured, the rider's
/// own inventory.
/// </remarks>
public sealed class MachineFillPlanner
{
    private readonly ModConfig _config;
    private readonly FillSettings _settings;
    private readonly HashSet<string> _forbidden;
    private readonly bool _keepOnePerContainer;

    public MachineFillPlanner(ModConfig? config = null, FillSettings? settings = null, bool keepOnePerContainer = false)
    {
        _config = ModConfig.Validate(config);
        _settings = settings ?? FillSettings.Default;
        _keepOnePerContainer = keepOnePerContainer;
        // A cast can produce a value outside the enum, and rejecting it here stops it before any
        // planning runs.
        if (!Enum.IsDefined(typeof(InventoryUse), _settings.InventoryUse))
            throw new ArgumentOutOfRangeException(nameof(settings), _settings.InventoryUse, "Unknown inventory use.");
        if (!Enum.IsDefined(typeof(ReserveScope), _settings.ReserveScope))
            throw new ArgumentOutOfRangeException(nameof(settings), _settings.ReserveScope, "Unknown reserve scope.");
        // A null list forbids nothing. Names match ordinally, so case counts.
        _forbidden = new HashSet<string>(_settings.ForbiddenItems ?? Array.Empty<string>(), StringComparer.Ordinal);
    }

    /// <param name="remainingCapacity">How much has to go in: the station's output capacity minus what it already holds.</param>
    /// <param name="acceptedItems">What the station will take, in preference order.</param>
    public FillPlan Plan(
        double remainingCapacity,
        IEnumerable<string> acceptedItems,
        IEnumerable<ItemStack> inventory,
        IEnumerable<ContainerSnapshot> containers)
        => Plan(remainingCapacity, acceptedItems,
            BuildSources(inventory, containers));

    /// <summary>
    /// Like <see cref="Plan(double,IEnumerable{string},IEnumerable{ItemStack},IEnumerable{ContainerSnapshot})"/> but over source
    /// stock read once up front, so the network planner can plan several stations
    /// against the same sources.
    /// </summary>
    internal FillPlan Plan(double remainingCapacity, IEnumerable<string>? acceptedItems,
        List<Internal.SourceStock> sources)
    {
        // Unusable capacity gives NoAction, which is reported apart from a station that is already
        // full.
        if (double.IsNaN(remainingCapacity) || double.IsInfinity(remainingCapacity) || remainingCapacity < 0)
            return new FillPlan(FillStatus.NoAction, 0, Array.Empty<Withdrawal>());

        // Doubles at or above 2^63 do not fit in a long, so they clamp to long.MaxValue. Anything
        // smaller is floored, so 3.7 gives 3.
        var room = remainingCapacity >= 9.223372036854776E18 ? long.MaxValue : (long)Math.Floor(remainingCapacity);
        if (_settings.MaxPerAction is { } max) room = Math.Min(room, max);
        // A capacity under one, such as 0.5, or a per-action cap of zero, ends here as
        // AlreadyFull.
        if (room == 0) return new FillPlan(FillStatus.AlreadyFull, 0, Array.Empty<Withdrawal>());

        var withdrawals = new List<Withdrawal>();
        var left = room;

        // Items go in preference order, and each is offered only the room the earlier ones left.
        foreach (var item in Accepted(acceptedItems))
            left -= TakeItem(item, left, sources, withdrawals);

        // Left unchanged means nothing was found. Anything between zero and the full room is
        // Partial.
        return new FillPlan(left == 0 ? FillStatus.Filled : left == room ? FillStatus.NothingAvailable : FillStatus.Partial,
            room, withdrawals);
    }

    /// <summary>
    /// The accepted names in order, without empty names, forbidden items and repeats.
    /// </summary>
    private List<string> Accepted(IEnumerable<string>? acceptedItems)
    {
        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var name in acceptedItems ?? Array.Empty<string>())
        {
            // The checks run before seen.Add, so empty or forbidden names never enter the set.
            if (string.IsNullOrEmpty(name) || _forbidden.Contains(name) || !seen.Add(name)) continue;
            names.Add(name);
        }
        return names;
    }

    /// <summary>
    /// Container contents are read once, up front, with duplicate snapshots collapsed
    /// by id. The rider's inventory goes first or last, as configured.
    /// </summary>
    internal List<Internal.SourceStock> BuildSources(IEnumerable<ItemStack> inventory, IEnumerable<ContainerSnapshot> containers)
    {
        var sources = new List<Internal.SourceStock>();
        // Duplicate snapshots would otherwise count the same stock twice.
        foreach (var container in Internal.Deduplication.ById(containers, c => c.Id))
            sources.Add(new Internal.SourceStock(container.Id, Internal.Stock.TallyContainer(container)));
        if (_settings.InventoryUse != InventoryUse.Never)
        {
            var rider = new Internal.SourceStock(null, Internal.Stock.TallyInventory(inventory, _config));
            // Index 0 puts the inventory before every container, and Count puts it after them.
            sources.Insert(_settings.InventoryUse == InventoryUse.First ? 0 : sources.Count, rider);
        }
        return sources;
    }

    /// <summary>Takes one item type out of the sources, in source order, without going
    /// under the reserve, either per container or across the network as configured.
    /// The rider's inventory keeps no reserve.</summary>
    private long TakeItem(string item, long room, List<Internal.SourceStock> sources, List<Withdrawal> withdrawals)
    {
        var reserve = _settings.MinimumReserve;
        var networkScope = _settings.ReserveScope == ReserveScope.Network;
        // In per-container scope the budget stays at long.MaxValue and never limits anything.
        var networkBudget = long.MaxValue;
        if (networkScope)
        {
            long totalForReserve = 0;
            foreach (var source in sources)
                if (source.ContainerId != null) totalForReserve += source.Total(item);
            // Only containers count. With 7 and 5 in stock and a reserve of 4, the budget is 8
            // across the whole network, however it is split.
            networkBudget = Math.Max(0, totalForReserve - reserve);
        }

        // Keyed by source, then quality. Withdrawals therefore come out in source order, and
        // repeated takes from one source and quality merge into one.
        var taken = new SortedDictionary<(int Source, int Quality), long>();
        var drawn = Internal.SourceDraw.Draw(
            room, sources.Count, i => sources[i], item, _keepOnePerContainer,
            source =>
            {
                var available = source.Total(item);
                if (source.ContainerId == null) return available;   // the rider's inventory has no cap
                // Each container keeps its own reserve. With a reserve of 4, a container holding 7
                // offers 3, and one holding 2 offers 0.
                if (!networkScope) return Math.Max(0, available - reserve);
                return Math.Min(available, networkBudget);
            },
            (i, source, units) =>
            {
                source.Take(item, units, _ => true,
                    (q, n) => Internal.Accumulation.Accumulate(taken, (i, q), n));
                // Only container takes spend the budget, matching the total it was built from.
                if (source.ContainerId != null) networkBudget -= units;
            });
        foreach (var (key, n) in taken)
            withdrawals.Add(new Withdrawal(sources[key.Source].ContainerId, item, key.Quality, n));
        return drawn;
    }
}
