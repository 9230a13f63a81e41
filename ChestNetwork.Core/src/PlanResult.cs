using System;
using System.Collections.Generic;

namespace ChestNetwork.Core;

/// <summary>
/// The outcome of planning one consumption.
/// </summary>
/// <remarks>
/// A plan is green or it consumes nothing at all. When every requirement is covered the plan is
/// returned whole. When any cannot be, the failure carries every shortage found, so the player
/// sees the whole picture at once rather than one missing ingredient per attempt.
/// </remarks>
public sealed class PlanResult
{
    /// <summary>
    /// The constructor is private so that only the three factories can set Status. That is what
    /// keeps Plan, Shortages and InvalidRequirements consistent with the status.
    /// </summary>
    private PlanResult(
        PlanStatus status,
        ConsumptionPlan? plan,
        IReadOnlyList<Shortage> shortages,
        IReadOnlyList<Requirement> invalid)
    {
        Status = status;
        Plan = plan;
        Shortages = shortages;
        InvalidRequirements = invalid;
    }

    /// <summary>How the plan is to be read.</summary>
    public PlanStatus Status { get; }

    /// <summary>Whether the whole consumption is covered.</summary>
    public bool IsSuccess => Status == PlanStatus.Success;

    /// <summary>The withdrawals to apply. Only present on success.</summary>
    public ConsumptionPlan? Plan { get; }

    /// <summary>What still could not be covered. Only present on <c>InsufficientResources</c>.</summary>
    public IReadOnlyList<Shortage> Shortages { get; }

    /// <summary>The invalid requirements that caused the failure. Only for <c>InvalidRequirements</c>.</summary>
    public IReadOnlyList<Requirement> InvalidRequirements { get; }

    /// <summary>
    /// The two lists are set empty and never null, so a caller can enumerate them without checking
    /// the status first.
    /// </summary>
    internal static PlanResult Success(ConsumptionPlan plan) =>
        new PlanResult(PlanStatus.Success, plan, Array.Empty<Shortage>(), Array.Empty<Requirement>());

    /// <summary>
    /// There is no plan and no shortages here, because the request was rejected before any stock
    /// was counted.
    /// </summary>
    internal static PlanResult Invalid(IReadOnlyList<Requirement> invalid) =>
        new PlanResult(PlanStatus.InvalidRequirements, null, Array.Empty<Shortage>(), invalid);

    /// <summary>
    /// Plan is null on this path, so a caller that reads it without checking IsSuccess gets null
    /// rather than a partial set of draws.
    /// </summary>
    internal static PlanResult Insufficient(IReadOnlyList<Shortage> shortages) =>
        new PlanResult(PlanStatus.InsufficientResources, null, shortages, Array.Empty<Requirement>());
}
