using System.Numerics;

namespace ChestNetwork.Core.Filling;

/// <summary>How one station slot will be topped up: what is being delivered and how much is left over.</summary>
public sealed class SlotFill
{
    internal SlotFill(FillTarget target, FillPlan plan)
    {
        Target = target;
        Plan = plan;
    }

    public FillTarget Target { get; }
    public FillPlan Plan { get; }
    /// <summary>
    /// NoAction and AlreadyFull are not short. Only a fill that wanted more than it got counts.
    /// </summary>
    public bool IsShort => Plan.Status is FillStatus.Partial or FillStatus.NothingAvailable;
}

/// <summary>
/// Result of topping up a supplied network: every station and furnace slot in range
/// that has somewhere to put something, and what will go into it.
/// </summary>
/// <remarks>The caller can ask it which containers and machines it touched.</remarks>
public sealed class NetworkFillPlan : ITargetingPlan, INetworkPlan, IWithdrawingPlan
{
    internal NetworkFillPlan(IReadOnlyList<SlotFill> slots)
    {
        Slots = slots;
        var withdrawals = new List<Withdrawal>();
        // When several slots draw the same container, item and quality, those draws become one
        // withdrawal, kept where it first appeared.
        var positions = new Dictionary<(string Container, string Item, int Quality), int>();
        foreach (var withdrawal in slots.SelectMany(slot => slot.Plan.Withdrawals))
        {
            var key = (withdrawal.ContainerId, withdrawal.ItemId, withdrawal.Quality);
            if (positions.TryGetValue(key, out var index))
                withdrawals[index] = withdrawals[index] with { Amount = withdrawals[index].Amount + withdrawal.Amount };
            else
            {
                positions.Add(key, withdrawals.Count);
                withdrawals.Add(withdrawal);
            }
        }
        Withdrawals = withdrawals;
        TotalInserted = Internal.WithdrawalTotals.Total(withdrawals);
        ContainersTouched = Internal.ContainerIds.Touched(withdrawals.Select(w => w.ContainerId));
        // Only targets that receive something count as touched.
        TargetsTouched = Internal.ContainerIds.Touched(
            slots.Where(slot => !slot.Plan.IsEmpty).Select(slot => slot.Target.MachineId));
        // Machines whose fill comes up short or finds nothing at all.
        MachinesShort = Internal.ContainerIds.Touched(
            slots.Where(slot => slot.IsShort).Select(slot => slot.Target.MachineId));
    }

    public IReadOnlyList<SlotFill> Slots { get; }
    public IReadOnlyList<Withdrawal> Withdrawals { get; }
    /// <summary>
    /// Returns the unmerged withdrawals of the first slot that receives something, which is the
    /// nearest such slot. When no slot does, it returns the merged list, which is then empty.
    /// </summary>
    IReadOnlyList<Withdrawal> IWithdrawingPlan.FirstUse =>
        Slots.Select(slot => slot.Plan).FirstOrDefault(plan => !plan.IsEmpty)?.Withdrawals ?? Withdrawals;
    public long TotalInserted { get; }
    public IReadOnlyList<string> ContainersTouched { get; }
    public IReadOnlyList<string> TargetsTouched { get; }
    public IReadOnlyList<string> MachinesShort { get; }
    public bool IsEmpty => Withdrawals.Count == 0;
}

/// <summary>
/// Plans one organise action: for every station in range, nearest first, which stock
/// to take and where it goes.
/// </summary>
/// <remarks>
/// Sources are the containers, with the rider's own inventory first or last per
/// <see cref="FillSettings.InventoryUse"/>; they are read once and shared by all stations.
/// </remarks>
public sealed class NetworkFillPlanner
{
    private readonly ModConfig _config;
    private readonly MachineFillPlanner _slotPlanner;

    public NetworkFillPlanner(ModConfig? config = null, FillSettings? settings = null, bool keepOnePerContainer = false)
    {
        _config = ModConfig.Validate(config);
        _slotPlanner = new MachineFillPlanner(_config, settings, keepOnePerContainer);
    }

    /// <param name="network">The network to fill.</param>
    /// <param name="player">Who it was grouped around; the nearest machines are filled first.</param>
    /// <param name="aimedMachineId">Keeps the aimed machine in range whatever the network boundary says.</param>
    public NetworkFillPlan Plan(
        StationNetwork network,
        Vector3 player,
        IEnumerable<FillTarget> targets,
        IEnumerable<ItemStack> inventory,
        IEnumerable<ContainerSnapshot> containers,
        string? aimedMachineId = null)
    {
        if (network == null) throw new ArgumentNullException(nameof(network));

        var nearby = new List<int>();
        var inRange = new List<KeyValuePair<double, FillTarget>>();
        // Machine id and slot together form the key. Slots of one machine stay separate, while a
        // repeated slot is dropped.
        foreach (var target in Internal.Deduplication.ById(targets, t => t.MachineId == null ? null : $"{t.MachineId}\n{t.Slot}"))
        {
            // The aimed machine bypasses the boundary check. It is kept even outside the network
            // or when the network is empty.
            var held = aimedMachineId != null && string.Equals(target.MachineId, aimedMachineId, StringComparison.Ordinal);
            if (!held && !(!network.IsEmpty && network.Contains(target.Position, _config.InclusiveBoundaries, nearby))) continue;
            // Squared distance gives the same order as distance, without a square root.
            inRange.Add(new KeyValuePair<double, FillTarget>(Internal.Geometry.DistanceSquared(player, target.Position), target));
        }
        inRange.Sort(CompareByDistanceThenMachineThenSlot);

        // Every slot uses this one source list, and the slots are planned nearest first.
        var sources = _slotPlanner.BuildSources(inventory, containers);
        var slots = new List<SlotFill>(inRange.Count);
        foreach (var kv in inRange)
        {
            var target = kv.Value;
            slots.Add(new SlotFill(target, _slotPlanner.Plan(
                remainingCapacity: target.RemainingCapacity,
                acceptedItems: target.AcceptedItems,
                sources)));
        }
        return new NetworkFillPlan(slots);
    }

    /// <summary>
    /// Nearest first, ties broken by machine then slot, so the order does not depend on
    /// the order the targets arrived in. The .NET sort is not stable, so without every
    /// tiebreak it would.
    /// </summary>
    private static int CompareByDistanceThenMachineThenSlot(
        KeyValuePair<double, FillTarget> a,
        KeyValuePair<double, FillTarget> b)
    {
        var byDistance = a.Key.CompareTo(b.Key);
        if (byDistance != 0) return byDistance;
        // CompareOrdinal accepts null ids and orders them first.
        var byMachine = string.CompareOrdinal(a.Value.MachineId, b.Value.MachineId);
        return byMachine == 0 ? a.Value.Slot.CompareTo(b.Value.Slot) : byMachine;
    }
}
