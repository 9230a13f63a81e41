using System;
using System.Collections.Generic;
using System.Linq;

namespace ChestNetwork.Core.Actions
{
    public enum PrepareOutcome
    {
        Started,
        NothingToDo,
        Invalid,
        Failed,
    }

    public enum CommitOutcome
    {
        Committed,
        NothingToDo,
        TargetGone,
        TargetBusy,
        Invalid,
        Failed,
        ApplyFailed,
    }

    public enum InvalidReaction
    {
        Abort,
        RetryOnFreshView,
    }

    /// <summary>
    /// A container op awaiting its objects, at most one at a time, remembering how long
    /// it may wait. Replacing whatever was pending is deliberate: the latest intent wins.
    /// </summary>
    /// <typeparam name="T">The adapter's own action record.</typeparam>
    public sealed class ActionSlot<T> where T : class
    {
        private T _pending;
        private double _deadline;

        public bool HasPending => _pending != null;

        /// <summary>The action being waited for.</summary>
        public T Pending => _pending;

        public void Begin(T action, double now, double timeout)
        {
            // The negated comparison also rejects NaN. Zero is allowed and makes the action ready
            // to take on the next call.
            if (!(timeout >= 0) || double.IsInfinity(timeout))
                throw new ArgumentOutOfRangeException(nameof(timeout));
            // An earlier pending action is dropped without notice, and its deadline is replaced
            // too.
            _pending = action ?? throw new ArgumentNullException(nameof(action));
            _deadline = now + timeout;
        }

        /// <summary>
        /// Takes the pending action if it has settled or given up waiting. On false the
        /// caller keeps waiting and nothing has changed.
        /// </summary>
        public bool TryTake(double now, Func<T, bool> isSettled, out T action)
        {
            action = null;
            var pending = _pending;
            // Past the deadline the action is handed back even if unsettled, so callers must check
            // settlement again themselves. isSettled is not called once the deadline has passed.
            if (pending == null || (now < _deadline && !isSettled(pending)))
                return false;

            // Cleared before returning so the same action is never taken twice.
            _pending = null;
            action = pending;
            return true;
        }
    }

    /// <summary>What the target container of an operation looks like at commit time.</summary>
    public enum TargetState
    {
        Ready,
        Busy,

        /// <summary>The target is no longer there.</summary>
        Gone,
    }

    /// <summary>
    /// What an adapter supplies so that <see cref="NetworkActionFlow"/> can run a
    /// plan-driven container operation.
    /// </summary>
    public interface INetworkActionHost<TPlan> where TPlan : class, INetworkPlan
    {
        string TargetId { get; }

        TargetState CheckTarget();

        TPlan PlanWide();

        /// <summary>
        /// freshView is true only on the single retry after a locked validation failure.
        /// </summary>
        TPlan PlanLocked(bool freshView);

        ValidationResult Validate(TPlan plan, bool locked);

        InvalidReaction OnInvalid(ValidationResult result, bool locked);

        void Request(IReadOnlyList<string> objectIds);

        IEnumerable<string> Apply(TPlan plan);

        void Reserve(IReadOnlyList<string> objectIds);

        void Invalidate();

        void ReportNothing(TPlan plan);

        void ReportBusy();

        void LogInvalid(ValidationResult result);

        void LogFailure(Exception exception);
    }

    /// <summary>
    /// The order one plan-driven container operation follows: plan and request the
    /// objects it needs, then plan again under lock, validate, apply and reserve.
    /// </summary>
    public static class NetworkActionFlow
    {
        /// <summary>The target first, then every other object the plan touches, each once.</summary>
        public static IReadOnlyList<string> Needed(INetworkPlan plan, string targetId) =>
            Distinct(targetId, TargetsOf(plan ?? throw new ArgumentNullException(nameof(plan))).Concat(plan.ContainersTouched));

        /// <summary>
        /// Plans over the whole network and, if the plan holds, requests the objects it needs.
        /// </summary>
        public static PrepareOutcome Prepare<TPlan>(INetworkActionHost<TPlan> host) where TPlan : class, INetworkPlan
        {
            if (host == null)
                throw new ArgumentNullException(nameof(host));

            try
            {
                var plan = host.PlanWide();
                // A null plan counts as nothing to do, and ReportNothing then receives null.
                if (plan == null || plan.IsEmpty)
                {
                    host.ReportNothing(plan);
                    return PrepareOutcome.NothingToDo;
                }

                var validation = host.Validate(plan, locked: false);
                if (!validation.IsValid)
                {
                    host.LogInvalid(validation);
                    // Before the lock, the reaction is ignored: an invalid wide plan always ends
                    // the prepare.
                    host.OnInvalid(validation, locked: false);
                    return PrepareOutcome.Invalid;
                }

                // The target id goes first and each id appears once, so the request never asks for
                // the same object twice.
                host.Request(Needed(plan, host.TargetId));
                return PrepareOutcome.Started;
            }
            catch (Exception ex)
            {
                host.LogFailure(ex);
                return PrepareOutcome.Failed;
            }
        }

        /// <summary>
        /// Plans again under lock, retrying once on a fresh view if the host asks for it,
        /// then applies the plan and reserves every object it touched.
        /// </summary>
        public static CommitOutcome Commit<TPlan>(INetworkActionHost<TPlan> host) where TPlan : class, INetworkPlan
        {
            if (host == null)
                throw new ArgumentNullException(nameof(host));

            TPlan plan;
            try
            {
                var state = host.CheckTarget();
                // Busy is reported to the player; Gone returns quietly without any report.
                if (state == TargetState.Busy)
                {
                    host.ReportBusy();
                    return CommitOutcome.TargetBusy;
                }

                if (state == TargetState.Gone)
                    return CommitOutcome.TargetGone;

                plan = host.PlanLocked(freshView: false);
                bool retried = false;
                while (true)
                {
                    // The retried plan goes through the same empty check, so a fresh view that
                    // finds nothing ends as NothingToDo rather than Invalid.
                    if (plan == null || plan.IsEmpty)
                    {
                        host.ReportNothing(plan);
                        return CommitOutcome.NothingToDo;
                    }

                    var validation = host.Validate(plan, locked: true);
                    if (validation.IsValid)
                        break;

                    host.LogInvalid(validation);
                    // At most one retry: a second failure returns Invalid even if the host asks to
                    // retry again.
                    if (host.OnInvalid(validation, locked: true) != InvalidReaction.RetryOnFreshView || retried)
                        return CommitOutcome.Invalid;

                    plan = host.PlanLocked(freshView: true);
                    retried = true;
                }
            }
            catch (Exception ex)
            {
                host.LogFailure(ex);
                return CommitOutcome.Failed;
            }

            try
            {
                // Apply's sequence is copied before reserving, so a lazily built sequence runs
                // once and any throw falls into the apply-failure path.
                var moved = new List<string>(host.Apply(plan));
                // Reserved ids are the target, then the plan's targets, then what Apply reports as
                // moved; ContainersTouched is not reserved unless Apply returns it.
                host.Reserve(Distinct(host.TargetId, TargetsOf(plan).Concat(moved)));
                // Invalidate runs on success and failure alike once Apply has been called, since
                // the containers may have changed partway.
                host.Invalidate();
                return CommitOutcome.Committed;
            }
            catch (Exception ex)
            {
                host.LogFailure(ex);
                // Invalidate is guarded on its own so its failure is logged and the result is
                // still ApplyFailed rather than a thrown exception.
                try
                {
                    host.Invalidate();
                }
                catch (Exception inner)
                {
                    host.LogFailure(inner);
                }

                return CommitOutcome.ApplyFailed;
            }
        }

        /// <summary>
        /// Plans that do not name targets add nothing, leaving only the target id and containers.
        /// </summary>
        private static IEnumerable<string> TargetsOf(INetworkPlan plan) =>
            plan is ITargetingPlan targeting ? targeting.TargetsTouched : Enumerable.Empty<string>();

        private static IReadOnlyList<string> Distinct(string first, IEnumerable<string> others)
        {
            var result = new List<string>();
            // Ordinal comparison: ids differing only in case count as different objects.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Null ids are skipped everywhere, so an adapter with no target id gets a list of only
            // the other objects.
            if (first != null && seen.Add(first))
                result.Add(first);

            foreach (var id in others)
            {
                if (id != null && seen.Add(id))
                    result.Add(id);
            }

            return result;
        }
    }
}
