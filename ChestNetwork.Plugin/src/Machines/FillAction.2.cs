using System.Collections.Generic;
using System;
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

/// Fills one machine from every chest this client may empty.
/// One detached operation from view and planning to preparation, proof, mutation and reporting.
///
/// Every item moves through the network's transactional gate. Whatever a machine will not take
/// is given back.
internal sealed class FillAction : NetworkAction<FillPlan>
{
    private readonly MachineSlot _slot;
    private readonly bool _refuel;

    public FillAction(Player player, MachineSlot slot, Func<Vector3> origin)
        : base(player, "Machine fill", origin, ViewSource.Fresh, slot.View, FillFeedback.MachineBusy, FillFeedback.Preparing, ActionLane.Player) =>
        _slot = slot;

    /// Topped up once a machine has burned its own units down (see `AutoRefuel`).
    ///
    /// Runs on the background lane with no messages, so a refill stays out of the way of the
    /// player's own actions.
    private FillAction(Player player, MachineSlot slot)
        : base(player, "Fuel refill", () => slot.Transform.position, ViewSource.Fresh, slot.View, null, null, ActionLane.Background)
    {
        _slot = slot;
        _refuel = true;
    }

    protected override string Flow => _refuel ? "auto_refuel" : "fill";

    /// View ownership is checked by the caller.
    public static FillAction Refuel(Player player, MachineSlot slot) => new(player, slot);

    protected override FillPlan Plan(Player player, NetworkContext context, IReadOnlyList<ContainerSnapshot> sources)
    {
        var settings = ChestNetworkPlugin.Settings.FillSettings;
        var keepOne = ChestNetworkPlugin.Settings.KeepOnePerChest;
        if (_refuel)
        {
            // A refuel never draws from the player's inventory and always leaves one item per
            // chest, whatever the player's fill settings say.
            settings = NetworkSession.Config.AutoRefuelSettings with { InventoryUse = InventoryUse.Never };
            keepOne = true;

            // A refuel must not take from a chest the player's own transaction has engaged.
            var engaged = new HashSet<string>(
                NetworkTransaction.Engaged(ActionLane.Player)
                    .Where(view => view != null && view.IsValid())
                    .Select(OwnershipCoordinator.IdOf),
                StringComparer.Ordinal);
            // Without this a background refuel could withdraw from a chest the player's own
            // transaction is about to commit against.
            sources = sources.Where(container => !engaged.Contains(container.Id)).ToList();
        }

        return new MachineFillPlanner(NetworkSession.Config, settings, keepOne).Plan(
            _slot.RemainingCapacity(),
            _slot.AcceptedItems(ChestNetworkPlugin.Settings.FillOrePriority),
            GameSnapshots.Items(player.GetInventory()),
            sources);
    }

    protected override ValidationResult Validate(FillPlan plan, NetworkContext context, IReadOnlyList<ContainerSnapshot> current) =>
        new PlanValidator(NetworkSession.Config).ValidateFill(plan, GameSnapshots.Items(context.Player.GetInventory()), current);

    protected override void ReportNothing(Player player, FillPlan plan)
    {
        // Telemetry is recorded even when the plan is null, so a fill that never planned still
        // counts under a null status.
        RecordFill(plan?.Status, null);
        if (plan != null && !_refuel)
            FillFeedback.Show(player, plan.Status, Array.Empty<Withdrawal>());
    }

    protected override IEnumerable<string> Apply(Player player, FillPlan plan, NetworkContext context)
    {
        // Only a refuel asks for give-back to the origin first, which for a refill is the
        // machine's position.
        var settlement = ApplySlot(player, _slot, plan, context, _refuel);
        RecordFill(plan.Status, Accepted(settlement));
        if (!_refuel)
            // `ApplySlot` returns what the machine accepted, not what was planned.
            FillFeedback.Show(player, plan.Status, settlement.Inserted);
        return plan.ContainersTouched;
    }

    /// Withdraws everything a plan asks of its source chests, hands it to one slot and gives back
    /// whatever it refused. Shared with `FillAllAction`.
    public static FillSettlement ApplySlot(Player player, MachineSlot slot, FillPlan plan, NetworkContext context, bool originFirst = false)
    {
        // Items leave the chests before the machine is asked, so anything it refuses must be
        // returned below or it is lost.
        context.Withdraw(plan.Withdrawals);

        // Withdrawals of one item from several chests are summed so the slot sees one amount per
        // item, e.g. 3 coal from one chest and 5 from another become 8 coal.
        var amounts = plan.Withdrawals.GroupBy(withdrawal => withdrawal.ItemId)
            .Select(group => new KeyValuePair<string, long>(group.Key, group.Aggregate(0L, (sum, withdrawal) => sum + withdrawal.Amount)))
            .ToList();

        var accepted = slot.Insert(amounts);
        var settlement = plan.Settle(accepted);

        foreach (var withdrawal in settlement.Refunded)
        {
            // A refund whose chest is unknown or absent from the context goes back with no
            // container.
            Container? container = withdrawal.ContainerId != null
                && context.EntriesById.TryGetValue(withdrawal.ContainerId, out var entry)
                    ? entry.Container
                    : null;

            ItemReturn.GiveBack(player, withdrawal.ItemId, withdrawal.Quality, withdrawal.Amount, container, originFirst);
        }

        // A refusal is logged as a warning since the plan expected the slot to take every planned
        // unit.
        if (settlement.Refunded.Count > 0)
            ChestNetworkPlugin.Log.LogWarning($"Machine accepted {accepted} of {plan.TotalInserted} planned units; the rest was given back.");

        return settlement;
    }

    /// What the machine took rather than what was planned.
    public static long Accepted(FillSettlement settlement) =>
        settlement.Inserted.Aggregate(0L, (sum, withdrawal) => sum + withdrawal.Amount);

    /// Telemetry for one machine slot filled by any flow of this kind. The planned status goes in
    /// the label, so a fill that could not fetch anything still counts with its reason.
    public static void RecordSlot(MachineSlot slot, FillStatus? status) =>
        ModTelemetry.Record((slot, status), static (metrics, s) =>
        {
            var view = s.slot.View;
            var prefab = view != null ? Utils.GetPrefabName(view.gameObject) : null;
            metrics.Fills.Add(1, ChestNetworkMetrics.Machine(prefab), s.slot.Kind,
                ChestNetworkMetrics.Label(s.status));
        });

    private void RecordFill(FillStatus? status, long? accepted)
    {
        RecordSlot(_slot, status);

        if (accepted != null)
            ModTelemetry.Record((this, accepted.Value), static (metrics, s) => metrics.ItemsMoved.Record(s.Item2, s.Item1.Flow));
    }
}
