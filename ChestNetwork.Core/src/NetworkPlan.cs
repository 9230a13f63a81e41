using System.Collections.Generic;

namespace ChestNetwork.Core
{
    /// <summary>How containers are joined into one network.</summary>
    public enum ConnectionRule
    {
        OverlappingZones,
        StationInsideZone,
    }

    public enum ContainerKind
    {
        Chest,
        Cart,
        Ship,
        Other,
    }

    /// <summary>A plan for one network operation, naming the containers it touches.</summary>
    public interface INetworkPlan
    {
        /// <summary>
        /// Commit only reserves these through what Apply reports; Needed uses them for requesting.
        /// </summary>
        IReadOnlyList<string> ContainersTouched { get; }

        /// <summary>
        /// An empty plan stops both prepare and commit before validation.
        /// </summary>
        bool IsEmpty { get; }
    }

    /// <summary>A plan that draws items out of containers.</summary>
    public interface IWithdrawingPlan
    {
        IReadOnlyList<Withdrawal> Withdrawals { get; }

        /// <summary>The withdrawals the first use needs, which chest credit must cover at least.</summary>
        IReadOnlyList<Withdrawal> FirstUse { get; }
    }

    /// <summary>A plan that also names the targets it touches.</summary>
    public interface ITargetingPlan : INetworkPlan
    {
        /// <summary>
        /// Listed after the target id and before the containers in the requested and reserved
        /// lists.
        /// </summary>
        IReadOnlyList<string> TargetsTouched { get; }
    }

    public enum PlanStatus
    {
        Success,
        /// <summary>
        /// Kept apart from InsufficientResources so the two reasons a plan fails can be reported
        /// differently.
        /// </summary>
        InvalidRequirements,
        InsufficientResources,
    }

    public enum QualityMatching
    {
        Ignore,
        /// <summary>
        /// Exact and AtLeast differ only in whether a higher quality also matches.
        /// </summary>
        Exact,
        AtLeast,
    }

    public enum ValidationIssueKind
    {
        ContainerMissing,
        ContainerInUse,
        ContainerInaccessible,
        ContainerExcluded,
        InsufficientQuantity,
        SlotUnavailable,
        /// <summary>
        /// A container can exist and be accessible yet still not be a valid target.
        /// </summary>
        NotATarget,
        InventoryFull,
    }
}
