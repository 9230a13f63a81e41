/*
 * Base class for one container-network action that NetworkActionFlow drives through the
 * INetworkActionHost interface: Start runs the prepare pass, and CommitNow or a finished
 * NetworkTransaction runs the commit pass. Each pass asks this class to plan against a network
 * view, validate, request or reserve ownership, and apply. PlanWide stores its context in _wide
 * and PlanLocked stores its context in _locked. Validate needs the matching context already
 * planned, and Apply needs _locked, or they throw InvalidOperationException. Subclasses supply
 * only the planning, validation, application and reporting.
 */
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core;
using ChestNetwork.Core.Actions;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Telemetry;
using ChestNetwork.Telemetry;
using UnityEngine;

namespace ChestNetwork.Plugin.Ownership
{
    // One network action, taken through prepare and commit. The player's own acts take the
    // Player lane; background acts take the Background lane.
    internal abstract class NetworkAction<TPlan> : INetworkActionHost<TPlan> where TPlan : class, INetworkPlan
    {
        /// <summary>
        /// Context from the last PlanWide; unlocked validation reads it.
        /// </summary>
        private NetworkContext _wide;
        /// <summary>
        /// Context from the last PlanLocked; locked validation and Apply read it.
        /// </summary>
        private NetworkContext _locked;
        /// <summary>
        /// Plan last handed to Apply, kept so Reserve's telemetry can leave its own targets out of
        /// the count.
        /// </summary>
        private TPlan _applied;
        /// <summary>
        /// Zero when telemetry was off at Start or Start never ran, as with CommitNow; Commit then
        /// records no wait time.
        /// </summary>
        private long _startedAt;

        protected NetworkAction(Player player, string name, System.Func<Vector3> origin, ViewSource views,
            ZNetView target = null, string busyText = null, string preparingText = null,
            ActionLane lane = ActionLane.Player)
        {
            Player = player;
            Name = name;
            Origin = origin;
            Views = views;
            Target = target;
            BusyText = busyText;
            PreparingText = preparingText;
            Lane = lane;
        }

        protected abstract string Flow { get; }

        private Player Player { get; }
        private string Name { get; }
        private System.Func<Vector3> Origin { get; }
        private ViewSource Views { get; }
        private ZNetView Target { get; }
        private string BusyText { get; }
        private string PreparingText { get; }
        private ActionLane Lane { get; }

        /// <summary>
        /// Null when there is no target or it is no longer valid, so id comparisons elsewhere
        /// simply never match.
        /// </summary>
        public string TargetId =>
            Target != null && Target.IsValid() ? OwnershipCoordinator.IdOf(Target) : null;

        public PrepareOutcome Start()
        {
            _startedAt = ModTelemetry.IsOn ? Clock.Timestamp() : 0;
            PrepareOutcome outcome = NetworkActionFlow.Prepare(this);
            // State travels as a tuple so the lambda can be static and capture nothing.
            ModTelemetry.Record((this, outcome),
                static (m, s) => m.Actions.Add(1, s.Item1.Flow, "prepare", ChestNetworkMetrics.Label(s.Item2)));
            return outcome;
        }

        // Ownership requests for this candidate's reach, exactly as commit would derive them.
        // With fromOtherPlayers false, views another player owns are left alone.
        public IReadOnlyList<string> Anticipate(bool fromOtherPlayers = true, double? retryDelay = null)
        {
            NetworkContext context = WideView();
            // Without a retry delay the plan reads the requestable containers; with one it reads
            // the selected set.
            TPlan plan = Plan(Player, context, retryDelay == null ? context.Requestable() : context.Selected);
            if (plan == null || plan.IsEmpty)
                return System.Array.Empty<string>();

            IReadOnlyList<string> needed = NetworkActionFlow.Needed(plan, TargetId);
            foreach (ZNetView view in ViewsOf(needed))
            {
                // Only a valid view that has an owner other than this client is skipped; invalid
                // or unowned views are still requested.
                if (fromOtherPlayers || !view.IsValid() || !view.GetZDO().HasOwner() || view.IsOwner())
                    OwnershipCoordinator.RequestOwnership(view, Player, ActionLane.Player, retryDelay);
            }
            // The full needed list is returned, including ids whose request was skipped above.
            return needed;
        }

        // Commits at once, without the prepare step.
        public CommitOutcome CommitNow() => Commit();

        // Which live view an explicitly planned target's id names, or null to resolve it from
        // the registry.
        protected virtual ZNetView PlanTargetView(string id) => null;

        protected abstract TPlan Plan(Player player, NetworkContext context, IReadOnlyList<ContainerSnapshot> sources);

        protected abstract ValidationResult Validate(TPlan plan, NetworkContext context,
            IReadOnlyList<ContainerSnapshot> current);

        protected abstract IEnumerable<string> Apply(Player player, TPlan plan, NetworkContext context);

        protected virtual void ReportNothing(Player player, TPlan plan)
        {
        }

        protected virtual InvalidReaction OnInvalid(Player player, ValidationResult result) =>
            InvalidReaction.Stand;

        TargetState INetworkActionHost<TPlan>.CheckTarget()
        {
            // `is null` tests the reference only, so no target at all gives NoTarget, while
            // Unity's `==` below also catches a destroyed one, which gives Gone.
            if (Target is null) return TargetState.NoTarget;
            if (Target == null || !Target.IsValid()) return TargetState.Gone;
            // A committable target blocks nothing, so it is reported the same as having none.
            return OwnershipCoordinator.IsCommittable(Target)
                ? TargetState.NoTarget
                : TargetState.AtRisk;
        }

        TPlan INetworkActionHost<TPlan>.PlanWide()
        {
            // Resolve time is measured only when the view is read live.
            bool wasLiveRead = ModTelemetry.IsOn && Views == ViewSource.Fresh;
            long capturedSince = wasLiveRead ? Clock.Timestamp() : 0;
            _wide = WideView();
            RecordView(_wide, "wide", capturedSince);
            // The wide pass plans from requestable containers, not only the selected ones.
            return Plan(Player, _wide, _wide.Requestable());
        }

        TPlan INetworkActionHost<TPlan>.PlanLocked(bool freshView)
        {
            // The view is counted only when no earlier pass of this action planned one.
            bool wasLiveRead = ModTelemetry.IsOn && (Views == ViewSource.Fresh || freshView);
            long capturedSince = wasLiveRead ? Clock.Timestamp() : 0;
            bool timedOutside = _wide == null && _locked == null;
            // Cached views come from the committable context; otherwise the view is rebuilt
            // strictly at the origin, unlike the non-strict wide view.
            _locked = Views == ViewSource.Cached
                ? NetworkContext.Committable(Player, freshView)
                : NetworkContext.At(Player, Origin(), strict: true);
            RecordView(timedOutside ? _locked : null, "locked", capturedSince);
            // The locked pass plans only from the selected containers.
            return Plan(Player, _locked, _locked.Selected);
        }

        ValidationResult INetworkActionHost<TPlan>.Validate(TPlan plan, bool locked)
        {
            NetworkContext view = locked ? _locked : _wide;
            if (view == null) throw new System.InvalidOperationException("Validation before planning.");
            NetworkContext context = view;
            // Locked validation rereads just the containers the plan touches; the wide pass reuses
            // its selected snapshot.
            IReadOnlyList<ContainerSnapshot> current =
                locked ? context.Reread(plan.ContainersTouched) : context.Selected;
            return Validate(plan, context, current);
        }

        InvalidReaction INetworkActionHost<TPlan>.OnInvalid(ValidationResult result, bool locked)
        {
            // Labelled "commit" for a locked failure and "prepare" otherwise, tagged with the
            // first issue's kind or null when there are none.
            ModTelemetry.Record((this, result, locked),
                static (m, s) => m.ValidationFailures.Add(1, s.Item1.Flow, s.Item3 ? "commit" : "prepare",
                    s.Item2.Issues.Count > 0 ? ChestNetworkMetrics.Label(s.Item2.Issues[0].Kind) : null));
            return OnInvalid(Player, result);
        }

        void INetworkActionHost<TPlan>.Request(IReadOnlyList<string> objectIds)
        {
            // Begin returns true when it committed at once, so the preparing text appears only
            // while the action waits. The commit callback ignores its player argument because this
            // action already holds one.
            if (!NetworkTransaction.Begin(Lane, Player, ViewsOf(objectIds), _ => Commit()) &&
                PreparingText != null)
                Player.Message(MessageHud.MessageType.Center, PreparingText);
        }

        IEnumerable<string> INetworkActionHost<TPlan>.Apply(TPlan plan)
        {
            // Stored before applying so Reserve, which follows, can read the plan's targets.
            _applied = plan;
            return Apply(Player, plan, _locked ?? throw new System.InvalidOperationException(
                "Application before planning."));
        }

        void INetworkActionHost<TPlan>.Reserve(IReadOnlyList<string> objectIds)
        {
            ModTelemetry.Record((this, objectIds), static (m, s) =>
            {
                string target = s.Item1.TargetId;
                IReadOnlyList<string> planTargets = s.Item1._applied is ITargetingPlan reserving
                    ? reserving.TargetsTouched
                    : System.Array.Empty<string>();
                // Counts reserved ids other than the target and plan targets: with ids [t, a, b],
                // target t and plan target a, the count is 1.
                m.ContainersTouched.Record(s.Item2.Count(id =>
                    id != target && !planTargets.Contains(id)), s.Item1.Flow);
            });

            // Background work gives ownership back instead of holding it.
            if (Lane == ActionLane.Background) OwnershipCoordinator.Release(objectIds);
            else OwnershipCoordinator.Reserve(objectIds);
        }

        void INetworkActionHost<TPlan>.Invalidate() => NetworkContext.Invalidate();

        void INetworkActionHost<TPlan>.ReportNothing(TPlan plan) => ReportNothing(Player, plan);

        void INetworkActionHost<TPlan>.ReportBusy()
        {
            if (BusyText != null) Player.Message(MessageHud.MessageType.Center, BusyText);
        }

        void INetworkActionHost<TPlan>.LogInvalid(ValidationResult result)
        {
            ChestNetworkPlugin.Log.LogInfo($"{Name} invalidated before commit: {string.Join("; ", result.Issues)}");
        }

        void INetworkActionHost<TPlan>.LogFailure(System.Exception exception)
        {
            ModTelemetry.Record((this, exception), static (m, s) =>
                m.Exceptions.Add(1, s.Item1.Flow, ChestNetworkMetrics.ExceptionType(s.Item2)));
            ChestNetworkPlugin.Log.LogError($"{Name} failed: {exception}");
        }

        private CommitOutcome Commit()
        {
            CommitOutcome outcome = NetworkActionFlow.Commit(this);
            ModTelemetry.Record((this, outcome), static (m, s) =>
            {
                m.Actions.Add(1, s.Item1.Flow, "commit", ChestNetworkMetrics.Label(s.Item2));
                // Wait time runs from Start to the end of commit, converted from microseconds to
                // milliseconds by dividing by 1000.
                if (s.Item1._startedAt != 0)
                    m.ActionWait.Record(Clock.MicrosecondsSince(s.Item1._startedAt) / 1000, s.Item1.Flow);
            });
            return outcome;
        }

        private static void RecordView(NetworkContext counted, string view, long capturedSince)
        {
            ModTelemetry.Record((counted, view, capturedSince), static (m, s) =>
            {
                // A zero start time means nothing was timed, so no resolve time is recorded.
                if (s.Item3 != 0)
                    m.ResolveTime.Record(Clock.MicrosecondsSince(s.Item3), s.Item2);
                // One view serves one action, so it is counted once per action.
                if (s.Item1 != null)
                {
                    // Network sizes are recorded only for a view passed as counted; a null view
                    // records timing alone.
                    m.Stations.Record(s.Item1.Network.Stations.Count);
                    m.Containers.Record(s.Item1.Selected.Count, "eligible");
                    m.Containers.Record(ContainerRegistry.Live().Count, "loaded");
                }
            });
        }

        /// <summary>
        /// Origin is called afresh on each call, so a moving origin yields a current view.
        /// </summary>
        private NetworkContext WideView() =>
            Views == ViewSource.Cached
                ? NetworkContext.Wide(Player)
                : NetworkContext.At(Player, Origin(), strict: false);

        // Live views for the given ids: the target's own if it is among them, then any view a
        // plan names, then the registry's for the rest.
        private List<ZNetView> ViewsOf(IReadOnlyList<string> ids)
        {
            string target = TargetId;
            List<ZNetView> targeted = new List<ZNetView>();
            // The action's own Target view is used for its id, ahead of any other lookup.
            if (target != null && ids.Contains(target)) targeted.Add(Target);

            List<string> unresolved = new List<string>();
            // The target id is skipped here so it is not resolved a second time.
            foreach (string id in ids.Where(id => id != target))
            {
                // A subclass may name the view for a planned target; otherwise the id falls
                // through to the registry.
                ZNetView planned = PlanTargetView(id);
                if (planned != null) targeted.Add(planned);
                else unresolved.Add(id);
            }

            // Registry views come last, giving the order target, plan-named views, then registry.
            targeted.AddRange(ContainerRegistry.ViewsOf(unresolved));
            return targeted;
        }
    }
}
