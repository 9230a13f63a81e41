using System;
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core.Internal;

namespace ChestNetwork.Core;

/// <summary>
/// The withdrawals one consumption requires, and the container ids those withdrawals touch.
/// </summary>
public sealed class ConsumptionPlan : INetworkPlan
{
    /// <summary>The plan of a consumption that spends nothing.</summary>
    /// <remarks>
    /// Shared, so every empty plan is the same instance.
    /// </remarks>
    public static ConsumptionPlan Empty { get; } = new ConsumptionPlan(Array.Empty<Withdrawal>());

    /// <summary>
    /// Gathers the withdrawals, and from them the containers they touch.
    /// </summary>
    internal ConsumptionPlan(IReadOnlyList<Withdrawal> withdrawals)
    {
        // The withdrawals list is kept as given, not copied, so the planner must not change it
        // after building the plan.
        Withdrawals = withdrawals;
        // The touched ids come from the same withdrawals, so the two properties describe one set
        // of draws. An inventory draw contributes a null id.
        ContainersTouched = ContainerIds.Touched(withdrawals.Select(w => w.ContainerId));
    }

    /// <summary>
    /// What is taken from each source.
    /// </summary>
    public IReadOnlyList<Withdrawal> Withdrawals { get; }

    /// <summary>
    /// The containers the withdrawals came from.
    /// </summary>
    public IReadOnlyList<string?> ContainersTouched { get; }

    /// <summary>Whether the consumption spends nothing at all.</summary>
    public bool IsEmpty => Withdrawals.Count == 0;

    /// <summary>The number of units the plan takes of one item.</summary>
    public long TotalFor(string itemId) => WithdrawalTotals.TotalFor(Withdrawals, itemId);
}
