/*
 * Wraps the pure sequence in NetworkActionFlow with the live game: an action plans on a wide view
 * of reachable containers, then on a locked view whose touched containers are reread before
 * validation. Start may first ask ActionCredits for credit and resume Prepare from its callback.
 * The flow later calls Request, which hands the needed views to NetworkTransaction, whose
 * completion callback runs Commit. Views, the applied plan, credit and the start stamp live in
 * fields across these calls, so a view must be planned before Validate and PlanLocked must run
 * before Apply. Credit is finished when Prepare ends in anything but Started, or after Commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core;
using ChestNetwork.Core.Actions;
using ChestNetwork.Core.Credit;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Consumption;
using ChestNetwork.Plugin.Net;
using ChestNetwork.Plugin.Telemetry;
using ChestNetwork.Telemetry;
using UnityEngine;

namespace ChestNetwork.Plugin.Ownership;

/// <summary>The plugin side of a network action: live state, credit, ownership and chat around
/// the pure sequence in <see cref="NetworkActionFlow"/>.</summary>
internal abstract class NetworkAction<TPlan> : INetworkActionHost<TPlan> where TPlan : class, INetworkPlan
{
    /// <summary>
    /// Null when there is no target or Unity reports it destroyed or invalid; otherwise the
    /// coordinator's id, which ViewsOf and the Reserve telemetry compare ids against.
    /// </summary>
    public string? TargetId => Target != null && Target.IsValid() ? OwnershipCoordinator.IdOf(Target) : null;

    /// <summary>
    /// Source of Validate when the check is not locked.
    /// </summary>
    private NetworkContext? _wide;
    /// <summary>
    /// Set by the latest PlanLocked; Apply requires it and PlannedLocked tests it.
    /// </summary>
    private NetworkContext? _locked;
    /// <summary>
    /// Kept only so the Reserve telemetry can exclude the plan's own targets.
    /// </summary>
    private TPlan? _applied;
    /// <summary>
    /// Set by the credit callback; while non-null, both views are built credited and Start does not
    /// ask again.
    /// </summary>
    private ActionCredit? _credit;
    /// <summary>
    /// Zero when telemetry was off at Start, which makes Commit skip the wait metric.
    /// </summary>
    private long _startedAt;

    /// <summary>The action family, as telemetry names it.</summary>
    protected abstract string Flow { get; }

    /// <summary>
    /// May return null; Start then asks for credit with no chests and no pieces.
    /// </summary>
    protected abstract TPlan? Plan(Player player, NetworkContext context, IReadOnlyList<ContainerSnapshot> sources);

    /// <summary>
    /// Gets the view's selection for a wide check, or containers freshly reread from the world for
    /// a locked one.
    /// </summary>
    protected abstract ValidationResult Validate(TPlan plan, NetworkContext context,
        IReadOnlyList<ContainerSnapshot> current);

    /// <summary>
    /// Only ever given the locked view.
    /// </summary>
    protected abstract IEnumerable<string> Apply(Player player, TPlan plan, NetworkContext context);

    /// <summary>
    /// Origin is a function so each view is built around the position at that moment, not at
    /// construction.
    /// </summary>
    protected NetworkAction(Player player, string name, Func<Vector3> origin, ZNetView? target = null,
        string? busyText = null, string? preparingText = null)
    {
        Player = player;
        Name = name;
        Origin = origin;
        Target = target;
        BusyText = busyText;
        PreparingText = preparingText;
    }

    private Player Player { get; }
    private string Name { get; }
    private Func<Vector3> Origin { get; }
    private ZNetView? Target { get; }
    private string? BusyText { get; }
    private string? PreparingText { get; }

    public PrepareOutcome Start()
    {
        _startedAt = ModTelemetry.IsOn ? Clock.Timestamp() : 0;

        // Credit is asked once: a first plan on the wide view, with each chest's items cut by the
        // configured reserve, yields the withdrawals and pieces to cover, and Prepare resumes when
        // the answer arrives while the caller already sees Started.
        if (_credit is null && PaysWithCredit)
        {
            var wide = WideView();
            var reserve = NetworkSession.Config.ChestReserve;
            var plan = Plan(Player, wide, wide.Selected
                .Select(chest => chest with { Items = ChestReserve.Usable(chest.Items, reserve) })
                .ToList());
            // A plan that withdraws nothing asks for no chest credit.
            ActionCredits.Ask(plan is IWithdrawingPlan withdrawing
                    ? ActionCredit.FromChests(
                        withdrawing.Withdrawals,
                        withdrawing.FirstUse)
                    : [],
                plan is null ? [] : CreditPieces(plan, wide),
                credit =>
                {
                    _credit = credit;
                    Prepare();
                });
            return PrepareOutcome.Started;
        }

        return Prepare();
    }

    /// <summary>The pieces a plan builds that the credit must cover. Empty unless an action
    /// overrides it.</summary>
    protected virtual IReadOnlyList<PiecePin> CreditPieces(TPlan plan, NetworkContext wide) => [];

    /// <summary>The view for a plan target id other than the action's own target; null when none.</summary>
    protected virtual ZNetView? PlanTargetView(string id) => null;

    /// <summary>Whether the plan came from the locked view.</summary>
    protected bool PlannedLocked => _locked is not null;

    /// <summary>
    /// Hook for telling the player a plan did nothing; silent by default.
    /// </summary>
    protected virtual void ReportNothing(Player player, TPlan plan)
    {
    }

    /// <summary>Runs the prepare step and counts its outcome; credit is released unless the action
    /// still waits.</summary>
    private PrepareOutcome Prepare()
    {
        var outcome = NetworkActionFlow.Prepare(this);
        ModTelemetry.Record((this, outcome),
            static (metrics, state) => metrics.Actions.Add(1, state.Item1.Flow, "prepare",
                ChestNetworkMetrics.Label(state.Item2)));
        // Any outcome but Started ends the action here, so credit is released now; a Started
        // action keeps it until Commit.
        if (outcome != PrepareOutcome.Started) FinishCredit();
        return outcome;
    }

    private void FinishCredit()
    {
        if (_credit is not null) ActionCredits.Finish(_credit);
    }

    /// <summary>
    /// Off by default, so Start goes straight to Prepare.
    /// </summary>
    protected virtual bool PaysWithCredit => false;

    protected virtual InvalidReaction OnInvalid(Player player, ValidationResult result) =>
        InvalidReaction.RetryOnFreshView;

    TargetState INetworkActionHost<TPlan>.CheckTarget()
    {
        // A reference check: no target at all counts as Ready. The next line's Unity check catches a
        // target that was set but has since been destroyed.
        if (Target is null) return TargetState.Ready;
        if (Target == null || !Target.IsValid()) return TargetState.Gone;
        // A valid target stays Busy until the coordinator reports it committable.
        return OwnershipCoordinator.IsCommittable(Target) ? TargetState.Ready : TargetState.Busy;
    }

    TPlan INetworkActionHost<TPlan>.PlanWide()
    {
        var capturedSince = ModTelemetry.IsOn ? Clock.Timestamp() : 0;
        // With credit the view is built from it, unlocked; without, it is the same view WideView
        // gives.
        _wide = _credit is null ? WideView() : NetworkContext.Credited(Player, Origin(), _credit, locked: false);
        RecordView(_wide, "wide", capturedSince);
        return Plan(Player, _wide, _wide.Selected);
    }

    TPlan INetworkActionHost<TPlan>.PlanLocked(bool freshView)
    {
        var capturedSince = ModTelemetry.IsOn ? Clock.Timestamp() : 0;
        // True only when no view exists yet, so a locked plan after a wide one, or a retry,
        // records resolve time but not the network sizes again.
        var first = _wide is null && _locked is null;
        _locked = _credit is null
            ? NetworkContext.At(Player, Origin())
            : NetworkContext.Credited(Player, Origin(), _credit, locked: true);
        RecordView(first ? _locked : null, "locked", capturedSince);

        return Plan(Player, _locked, _locked.Selected);
    }

    ValidationResult INetworkActionHost<TPlan>.Validate(TPlan plan, bool locked)
    {
        var view = locked ? _locked : _wide;
        if (view is null) throw new InvalidOperationException("Validation before planning.");

        // A locked check rereads only the containers the plan touched; a wide check reuses the
        // snapshots planning used.
        var current = locked ? view.Reread(plan.ContainersTouched) : view.Selected;
        return Validate(plan, view, current);
    }

    InvalidReaction INetworkActionHost<TPlan>.OnInvalid(ValidationResult result, bool locked)
    {
        // Labelled commit when the failure came from the locked check, and by the first issue's
        // kind when there is any.
        ModTelemetry.Record((this, result, locked), static (metrics, state) => metrics.ValidationFailures.Add(
            1,
            state.Item1.Flow,
            state.Item3 ? "commit" : "prepare",
            state.Item2.Issues.Count > 0 ? ChestNetworkMetrics.Label(state.Item2.Issues[0].Kind) : null));
        return OnInvalid(Player, result);
    }

    void INetworkActionHost<TPlan>.Request(IReadOnlyList<string> objectIds)
    {
        // True means every needed view was already settled and Commit ran at once; false means the
        // wait continues until NetworkTransaction ticks it through, so the player sees the
        // preparing text.
        if (NetworkTransaction.Begin(Player, ViewsOf(objectIds), _ => Commit()) is false)
        {
            if (PreparingText is not null) Player.Message(MessageHud.MessageType.Center, PreparingText);
        }
    }

    IEnumerable<string> INetworkActionHost<TPlan>.Apply(TPlan plan)
    {
        _applied = plan;
        // Remembered first so Reserve's telemetry can read the plan's targets.
        return Apply(Player, plan, _locked ?? throw new InvalidOperationException("Application before planning."));
    }

    void INetworkActionHost<TPlan>.Reserve(IReadOnlyList<string> objectIds)
    {
        ModTelemetry.Record((this, objectIds), static (metrics, state) =>
        {
            var target = state.Item1.TargetId;
            var planTargets = state.Item1._applied is ITargetingPlan targeting
                ? targeting.TargetsTouched : Array.Empty<string>();
            // Counts only containers beyond the action target and plan targets: ids [T, P, A, B]
            // with target T and plan target P count 2.
            metrics.ContainersTouched.Record(state.Item2.Count(id =>
                id != target && !planTargets.Contains(id)), state.Item1.Flow);
        });
        OwnershipCoordinator.Reserve(objectIds);
    }

    void INetworkActionHost<TPlan>.Invalidate() => NetworkContext.Invalidate();

    void INetworkActionHost<TPlan>.ReportNothing(TPlan plan) => ReportNothing(Player, plan);

    void INetworkActionHost<TPlan>.ReportBusy()
    {
        if (BusyText is not null) Player.Message(MessageHud.MessageType.Center, BusyText);
    }

    void INetworkActionHost<TPlan>.LogInvalid(ValidationResult result) =>
        ChestNetworkPlugin.Log.LogInfo($"{Name} invalidated before commit: " + string.Join("; ", result.Issues));
    void INetworkActionHost<TPlan>.LogFailure(Exception exception)
    {
        ModTelemetry.Record((this, exception), static (metrics, state) => metrics.Exceptions.Add(
            1, state.Item1.Flow, ChestNetworkMetrics.ExceptionType(state.Item2)));
        ChestNetworkPlugin.Log.LogError($"{Name} failed: {exception}");
    }

    private CommitOutcome Commit()
    {
        var outcome = NetworkActionFlow.Commit(this);
        // Credit is released after the commit whatever its outcome.
        FinishCredit();
        ModTelemetry.Record((this, outcome), static (metrics, state) =>
        {
            metrics.Actions.Add(1, state.Item1.Flow, "commit", ChestNetworkMetrics.Label(state.Item2));
            if (state.Item1._startedAt is not 0)
            {
                // Divided by 1000, so a start 2,500,000 microseconds ago records 2500.
                metrics.ActionWait.Record(Clock.MicrosecondsSince(state.Item1._startedAt) / 1000, state.Item1.Flow);
            }
        });
        return outcome;
    }

    /// <summary>Counts a probe of the world — chosen by whoever invokes it, never by the body:
    /// the commit would otherwise re-count the view planning already measured.</summary>
    private static void RecordView(NetworkContext? counted, string view, long capturedSince)
    {
        ModTelemetry.Record((counted, view, capturedSince), static (metrics, state) =>
        {
            if (state.Item3 is not 0) metrics.ResolveTime.Record(Clock.MicrosecondsSince(state.Item3), state.Item2);
            if (state.Item1 is { } c)
            {
                metrics.Stations.Record(c.Network.Stations.Count);
                metrics.Containers.Record(c.Selected.Count, "eligible");
                // Counts every live container in the registry, not only the selected ones.
                metrics.Containers.Record(ContainerRegistry.Live().Count, "loaded");
            }
        });
    }

    private NetworkContext WideView() => NetworkContext.At(Player, Origin());

    private List<ZNetView> ViewsOf(IReadOnlyList<string> ids)
    {
        var targetId = TargetId;
        var views = new List<ZNetView>();
        // The action's own target leads the list when requested; other ids resolve through
        // PlanTargetView and are dropped when it gives null, so [T, B, C] with only B resolvable
        // gives [Target, B's view].
        if (targetId is not null && ids.Contains(targetId)) views.Add(Target!);
        foreach (var id in ids.Where(id => id != targetId))
        {
            if (PlanTargetView(id) is { } view) views.Add(view);
        }
        return views;
    }
}
