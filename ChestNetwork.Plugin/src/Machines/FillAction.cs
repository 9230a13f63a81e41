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
using static ChestNetwork.Plugin.ChestNetworkPlugin;

namespace ChestNetwork.Plugin.Machines;

/// <summary>Planning, validating and applying a single slot's fill.</summary>
/// <remarks>
/// Capacity is read at planning time; the insert itself goes through `MachineSlot.Insert`, and whatever the
/// machine does not accept is given back to the player.
/// </remarks>
internal sealed class FillAction : NetworkAction<FillPlan>
{
    private readonly MachineSlot _slot;

    public FillAction(Player player, MachineSlot slot, Func<Vector3> origin)
        : base(player, "Machine fill", origin, slot.View, FillFeedback.MachineBusy, FillFeedback.Preparing) => _slot = slot;

    protected override string Flow => "fill";
    protected override bool PaysWithCredit => true;

    protected override FillPlan Plan(Player player, NetworkContext context, IReadOnlyList<ContainerSnapshot> sources) =>
        new MachineFillPlanner(NetworkSession.Config, SettingsFor(context), ChestNetworkPlugin.Settings.KeepOnePerChest)
            .Plan(_slot.RemainingCapacity(), _slot.AcceptedItems(ChestNetworkPlugin.Settings.FillOrePriority), GameSnapshots.Items(player.GetInventory()), sources);

    /// <summary>The fill settings for a plan over <paramref name="context"/>. A credit holds only what the chests
    /// could spare, their reserve kept when it was asked for, so a plan over it keeps none again.</summary>
    public static FillSettings SettingsFor(NetworkContext context) => context.Credit is null
        ? ChestNetworkPlugin.Settings.FillSettings
        : ChestNetworkPlugin.Settings.FillSettings with { MinimumReserve = 0 };

    protected override ValidationResult Validate(FillPlan plan, NetworkContext context, IReadOnlyList<ContainerSnapshot> current) =>
        new PlanValidator(NetworkSession.Config).ValidateFill(plan, GameSnapshots.Items(context.Player.GetInventory()), current);

    protected override void ReportNothing(Player player, FillPlan plan)
    {
        // The plan may be null here. The outcome is still recorded, with a null status, but the
        // player sees feedback only when a plan exists.
        RecordFill(plan?.Status, null);
        if (plan != null) FillFeedback.Show(player, plan.Status, Array.Empty<Withdrawal>());
    }

    protected override IEnumerable<string> Apply(Player player, FillPlan plan, NetworkContext context)
    {
        var settlement = ApplySlot(player, _slot, plan, context);
        RecordFill(plan.Status, Accepted(settlement));
        FillFeedback.Show(player, plan.Status, settlement.Inserted);
        return plan.ContainersTouched;
    }

    /// <summary>Withdraw, insert, settle and refund one plan into its slot. Shared with the <c>fill the
    /// network</c> batch, whose per-slot step is exactly this.</summary>
    public static FillSettlement ApplySlot(Player player, MachineSlot slot, FillPlan plan, NetworkContext context)
    {
        // Items leave the chests before the insert. Whatever the slot rejects is therefore no
        // longer in any chest, and it is handed to the player rather than put back.
        context.Withdraw(plan.Withdrawals);

        // Withdrawals of one item from several chests become one request. For example, 3 from one
        // chest and 5 from another become a single request for 8.
        var wanted = plan.Withdrawals.GroupBy(w => w.ItemId)
            .Select(group => new KeyValuePair<string, long>(group.Key, group.Aggregate(0L, (sum, w) => sum + w.Amount))).ToList();
        var accepted = slot.Insert(wanted);

        // Settle splits the plan into inserted and refunded parts, using the count the slot
        // actually accepted.
        var settlement = plan.Settle(accepted);
        foreach (var refund in settlement.Refunded)
            ItemReturn.GiveBack(player, refund.ItemId, refund.Quality, refund.Amount);

        if (settlement.Refunded.Count > 0)
            Log.LogWarning($"Machine accepted {accepted} of {plan.TotalInserted} planned units; the rest was given back.");

        return settlement;
    }

    /// <summary>
    /// This sums as a long and is 0 when nothing was inserted.
    /// </summary>
    public static long Accepted(FillSettlement settlement) => settlement.Inserted.Aggregate(0L, (sum, w) => sum + w.Amount);

    /// <summary>One `Fills` observation for one slot's outcome, labelled by machine, slot kind and status.
    /// Shared with the per-machine batch.</summary>
    public static void RecordSlot(MachineSlot slot, FillStatus? status) => ModTelemetry.Record((slot, status), static (m, s) =>
    {
        // A slot without a view is labelled with a null prefab.
        var prefab = s.slot.View != null ? Utils.GetPrefabName(s.slot.View.gameObject) : null;
        m.Fills.Add(1, ChestNetworkMetrics.Machine(prefab), s.slot.Kind, ChestNetworkMetrics.Label(s.status));
    });

    /// <summary>One planned attempt: the slot's outcome, and the units moved when it was applied.</summary>
    private void RecordFill(FillStatus? status, long? accepted)
    {
        RecordSlot(_slot, status);
        // A null count means nothing was applied, so only the slot outcome is recorded.
        if (accepted is { } units)
            ModTelemetry.Record((this, units), static (m, s) => m.ItemsMoved.Record(s.units, s.Item1.Flow));
    }
}
