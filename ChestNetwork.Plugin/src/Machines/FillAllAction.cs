using System;
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core;
using ChestNetwork.Core.Filling;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Net;
using ChestNetwork.Plugin.Ownership;
using ChestNetwork.Plugin.Telemetry;
using ChestNetwork.Telemetry;
using UnityEngine;

namespace ChestNetwork.Plugin.Machines;

/// <summary>Planning, validating and applying the fill of every connected machine of one family.</summary>
/// <remarks>Gates and menus are evaluated at planning time, exactly as the single fill does, and each slot's
/// insert goes through the single fill's <c>ApplySlot</c>.</remarks>
internal sealed class FillAllAction : NetworkAction<NetworkFillPlan>
{
    private readonly string _family;
    private readonly string _aimedId;

    /// <summary>Machines counted as busy in the current planning pass.</summary>
    private int _busy;

    /// <summary>Machines refused in the first, unlocked pass; carried into the locked pass.</summary>
    private int _refused;

    /// <summary>The machines the last plan could target, by id.</summary>
    private readonly Dictionary<string, Machine> _machines = new(StringComparer.Ordinal);

    /// <summary>The targets the first, unlocked pass touched.</summary>
    private IReadOnlyList<string> _wideTargets = Array.Empty<string>();

    public FillAllAction(Player player, Machine aimed, Func<Vector3> origin)
        : base(player, "Network machine fill", origin, null, null, FillFeedback.Preparing) => (_family, _aimedId) = (aimed.Family, aimed.Id);

    protected override string Flow => "fill_all";
    protected override bool PaysWithCredit => true;

    protected override NetworkFillPlan Plan(Player player, NetworkContext context, IReadOnlyList<ContainerSnapshot> sources)
    {
        // The table is rebuilt on every pass. Apply and PlanTargetView then resolve only machines
        // this pass offered to the planner.
        _machines.Clear();
        // Refusals counted in the unlocked pass carry over into the locked one.
        if (!context.IsLocked)
            _refused = 0;
        // In the locked pass, busy starts from the first pass's refusals. For example, 2 refused
        // while unlocked plus 1 wide target not committable while locked gives 3.
        _busy = _refused;
        var targets = new List<FillTarget>();
        var priority = ChestNetworkPlugin.Settings.FillOrePriority;
        foreach (var machine in Machine.OfFamily(_family))
        {
            var id = machine.Id;
            // The unlocked pass skips machines that are unavailable. The locked pass skips any
            // machine it cannot commit.
            if (context.IsLocked ? !OwnershipCoordinator.IsCommittable(machine.View)
                                 : OwnershipCoordinator.IsUnavailable(machine.View))
            {
                // Locked: busy if the first pass targeted it. Unlocked: busy if it still had room.
                if (context.IsLocked ? _wideTargets.Contains(id) : machine.Slots.Any(slot => slot.RemainingCapacity() > 0))
                {
                    _busy++;
                    // Refusals are counted only in the unlocked pass, so the locked pass does not
                    // count them twice.
                    _refused += context.IsLocked ? 0 : 1;
                }
                continue;
            }

            _machines[id] = machine;
            var position = machine.Position.ToNumerics();
            for (var index = 0; index < machine.Slots.Count; index++)
            {
                var slot = machine.Slots[index];
                var remaining = slot.RemainingCapacity();
                // A NaN capacity marks a slot that cannot be filled. The loop index is still used
                // as the slot number, so FillTarget.Slot always matches machine.Slots.
                if (double.IsNaN(remaining)) continue;
                targets.Add(new FillTarget(id, index, position, remaining, slot.AcceptedItems(priority)));
            }
        }

        var plan = new NetworkFillPlanner(NetworkSession.Config, FillAction.SettingsFor(context), ChestNetworkPlugin.Settings.KeepOnePerChest)
            .Plan(context.Network, context.Player.transform.position.ToNumerics(), targets, GameSnapshots.Items(player.GetInventory()), sources, _aimedId);

        // Only the first pass is the wide one.
        if (!context.IsLocked) _wideTargets = plan.TargetsTouched;
        return plan;
    }

    /// <summary>This action's targets are connected machines, not an aimed one, so a target id is resolved
    /// through the last plan's table.</summary>
    protected override ZNetView PlanTargetView(string id) => _machines.TryGetValue(id, out var machine) ? machine.View : null;

    protected override ValidationResult Validate(NetworkFillPlan plan, NetworkContext context, IReadOnlyList<ContainerSnapshot> current) =>
        new PlanValidator(NetworkSession.Config).ValidateNetworkFill(plan, GameSnapshots.Items(context.Player.GetInventory()), current);

    protected override void ReportNothing(Player player, NetworkFillPlan plan)
    {
        // With no plan, nothing is recorded and nothing is shown.
        if (plan is null) return;
        Record(plan, null);
        // Nothing was applied, so no machine counts as filled.
        RecordMachines(0, plan.MachinesShort.Count, _busy);
        FillFeedback.ShowAll(player, plan, Array.Empty<Withdrawal>(), 0, _busy);
    }

    protected override IEnumerable<string> Apply(Player player, NetworkFillPlan plan, NetworkContext context)
    {
        var inserted = new List<Withdrawal>();
        var filled = new HashSet<string>(StringComparer.Ordinal);
        var accepted = 0L;
        foreach (var slot in plan.Slots)
        {
            // Empty slot plans are skipped, so nothing is withdrawn for them.
            if (slot.Plan.IsEmpty) continue;
            // The indexer throws if a slot names a machine missing from this pass's table. That
            // table holds every machine whose slots were offered to the planner.
            var settlement = FillAction.ApplySlot(player, _machines[slot.Target.MachineId].Slots[slot.Target.Slot], slot.Plan, context);
            inserted.AddRange(settlement.Inserted);
            var units = FillAction.Accepted(settlement);
            accepted += units;
            // A machine counts as filled once any of its slots accepts at least one unit. The set
            // counts a machine with several slots only once.
            if (units > 0) filled.Add(slot.Target.MachineId);
        }

        Record(plan, accepted);
        RecordMachines(filled.Count, plan.MachinesShort.Count, _busy);
        FillFeedback.ShowAll(player, plan, inserted, filled.Count, _busy);
        return plan.ContainersTouched;
    }

    /// <summary>How many machines this fill filled, left short, or found busy.</summary>
    private static void RecordMachines(int filled, int shortCount, int busy) => ModTelemetry.Record((filled, shortCount, busy), static (m, s) =>
    {
        m.FillAllMachines.Record(s.filled, "filled");
        m.FillAllMachines.Record(s.shortCount, "short");
        m.FillAllMachines.Record(s.busy, "busy");
    });

    /// <summary>One `Fills` observation per planned slot whose machine is known, and the units moved when the
    /// plan was applied.</summary>
    private void Record(NetworkFillPlan plan, long? accepted)
    {
        foreach (var slot in plan.Slots)
            if (_machines.TryGetValue(slot.Target.MachineId, out var machine))
                FillAction.RecordSlot(machine.Slots[slot.Target.Slot], slot.Plan.Status);

        if (accepted is { } units)
            ModTelemetry.Record((this, units), static (m, s) => m.ItemsMoved.Record(s.units, s.Item1.Flow));
    }
}
