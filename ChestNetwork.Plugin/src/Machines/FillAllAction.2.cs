using System;
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core;
using ChestNetwork.Core.Filling;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Net;
using ChestNetwork.Plugin.Ownership;
using UnityEngine;

namespace ChestNetwork.Plugin.Machines;

/// Fills every machine of one kind, spending one pool of materials among them.
///
/// Where `FillAction` works one machine at a time, this gives each slot of every machine of the
/// kind what it will take -- ore and fuel, across a furnace's several slots -- until the chests
/// run out or every slot is full. The machine the player aimed at is handed to the planner.
///
/// All of that happens in `NetworkFillPlanner`, one pass over everything. Each slot is then
/// settled on its own, exactly as a single fill is.
internal sealed class FillAllAction : NetworkAction<NetworkFillPlan>
{
    private readonly string _family;
    private readonly string _aimedId;
    private int _busy;
    private int _refused;

    /// The machines this plan targets, by id, for `PlanTargetView` and the settlement.
    private readonly Dictionary<string, Machine> _machines = new(StringComparer.Ordinal);

    /// The machines the last plan drawn before commit reached.
    private IReadOnlyList<string> _wideTargets = Array.Empty<string>();

    public FillAllAction(Player player, Machine aimed, Func<Vector3> origin)
        : base(player, "Network machine fill", origin, ViewSource.Fresh, null, null, FillFeedback.Preparing, ActionLane.Player)
    {
        _family = aimed.Family;
        _aimedId = aimed.Id;
    }

    protected override string Flow => "fill_all";

    protected override NetworkFillPlan Plan(Player player, NetworkContext context, IReadOnlyList<ContainerSnapshot> sources)
    {
        _machines.Clear();
        // A new round of planning before commit resets the refused count; at commit the earlier
        // count is kept.
        if (!context.IsCommittable)
            _refused = 0;
        // Busy restarts from the machines already refused before commit, so a machine counted then
        // is not lost at commit.
        _busy = _refused;

        var targets = new List<FillTarget>();
        var priority = ChestNetworkPlugin.Settings.FillOrePriority;
        foreach (var machine in Machine.OfFamily(_family))
        {
            var id = machine.Id;

            // Before commit, an unavailable machine that still wants something is counted busy.
            // At commit, a machine that cannot be committed counts as busy only when the earlier
            // plan reached it.
            var excluded = context.IsCommittable
                ? !OwnershipCoordinator.IsCommittable(machine.View)
                : OwnershipCoordinator.IsUnavailable(machine.View);
            if (excluded)
            {
                // At commit only machines the earlier plan actually reached count as busy, so one
                // that was never going to receive anything does not inflate the count.
                var wanted = context.IsCommittable
                    ? _wideTargets.Contains(id)
                    : machine.Slots.Any(slot => slot.RemainingCapacity() > 0);
                if (wanted)
                {
                    _busy++;
                    // Remembered across the commit re-plan, where `_busy` starts from this value.
                    if (!context.IsCommittable)
                        _refused++;
                }
                continue;
            }

            _machines[id] = machine;
            var position = machine.Position.ToNumerics();
            for (var index = 0; index < machine.Slots.Count; index++)
            {
                var slot = machine.Slots[index];
                var capacity = slot.RemainingCapacity();
                // A NaN capacity marks a slot that cannot be filled; it is left out rather than
                // given a target.
                if (double.IsNaN(capacity))
                    continue;

                targets.Add(new FillTarget(id, index, position, capacity, slot.AcceptedItems(priority)));
            }
        }

        var plan = new NetworkFillPlanner(NetworkSession.Config, ChestNetworkPlugin.Settings.FillSettings, ChestNetworkPlugin.Settings.KeepOnePerChest).Plan(
            context.Network,
            player.transform.position.ToNumerics(),
            targets,
            GameSnapshots.Items(player.GetInventory()),
            sources,
            _aimedId);

        // Only the pre-commit plan sets which machines were reached; the commit plan is judged
        // against it.
        if (!context.IsCommittable)
            _wideTargets = plan.TargetsTouched;

        return plan;
    }

    protected override ValidationResult Validate(NetworkFillPlan plan, NetworkContext context, IReadOnlyList<ContainerSnapshot> current)
    {
        return new PlanValidator(NetworkSession.Config).ValidateNetworkFill(
            plan, GameSnapshots.Items(context.Player.GetInventory()), current);
    }

    protected override void ReportNothing(Player player, NetworkFillPlan plan)
    {
        if (plan != null)
        {
            Record(plan, null);
            RecordMachines(0, plan.MachinesShort.Count, _busy);
            FillFeedback.ShowAll(player, plan, System.Array.Empty<Withdrawal>(), 0, _busy);
        }
    }

    protected override ZNetView? PlanTargetView(string id)
    {
        return _machines.TryGetValue(id, out var machine) ? machine.View : null;
    }

    protected override IEnumerable<string> Apply(Player player, NetworkFillPlan plan, NetworkContext context)
    {
        var withdrawals = new List<Withdrawal>();
        var filledIds = new HashSet<string>(StringComparer.Ordinal);
        long accepted = 0;

        foreach (var slot in plan.Slots)
        {
            // Empty slot plans are skipped so they withdraw nothing and never look up a machine.
            if (slot.Plan.IsEmpty)
                continue;

            // Every slot in the plan came from a machine put in `_machines` by the same planning
            // pass, so this lookup is expected to hit.
            var machine = _machines[slot.Target.MachineId];
            var settlement = FillAction.ApplySlot(player, machine.Slots[slot.Target.Slot], slot.Plan, context);
            withdrawals.AddRange(settlement.Inserted);

            var filled = FillAction.Accepted(settlement);
            accepted += filled;
            // A machine counts as filled only if some slot really accepted something, not merely
            // because it was planned.
            if (filled > 0)
                filledIds.Add(slot.Target.MachineId);
        }

        Record(plan, accepted);
        RecordMachines(filledIds.Count, plan.MachinesShort.Count, _busy);
        FillFeedback.ShowAll(player, plan, withdrawals, filledIds.Count, _busy);
        return plan.ContainersTouched;
    }

    /// How many machines were filled, left short and found busy.
    private static void RecordMachines(int filled, int shortCount, int busy) =>
        ModTelemetry.Record((filled, shortCount, busy), static (metrics, s) =>
        {
            metrics.FillAllMachines.Record(s.Item1, "filled");
            metrics.FillAllMachines.Record(s.Item2, "short");
            metrics.FillAllMachines.Record(s.Item3, "busy");
        });

    /// One fill per slot in the plan, and the items moved when anything was accepted.
    private void Record(NetworkFillPlan plan, long? accepted)
    {
        foreach (var slot in plan.Slots)
        {
            // Slots whose machine is no longer mapped are left out of telemetry rather than
            // failing.
            if (!_machines.TryGetValue(slot.Target.MachineId, out var machine))
                continue;

            FillAction.RecordSlot(machine.Slots[slot.Target.Slot], slot.Plan.Status);
        }

        if (accepted != null)
            ModTelemetry.Record((this, accepted.Value), static (metrics, s) => metrics.ItemsMoved.Record(s.Item2, s.Item1.Flow));
    }
}
