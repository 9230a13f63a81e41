using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core;
using ChestNetwork.Core.Actions;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Net;
using ChestNetwork.Plugin.Ownership;
using ChestNetwork.Plugin.Telemetry;
using ChestNetwork.Telemetry;

namespace ChestNetwork.Plugin.Consumption
{
    /// <summary>
    /// Crafting and building may need more materials than the inventory holds.
    /// What the inventory does not cover is taken from nearby containers and
    /// confirmed by the owner of every touched container.
    /// </summary>
    internal sealed class ConsumeAction : NetworkAction<ConsumptionPlan>
    {
        private readonly IReadOnlyList<Requirement> _needs;
        private readonly Player _player;
        private readonly object _requirements;
        private string _flow;
        private PlanStatus _status;

        public ConsumeAction(Player player, IReadOnlyList<Requirement> needs, object requirements = null)
            : base(player, "Consumption", () => player.transform.position)
        {
            _needs = needs;
            _player = player;
            _requirements = requirements;
        }

        /// <summary>
        /// Whether the work being paid for is a construction piece or not. It is
        /// not known by whoever asks, who may be either the crafting HUD or the
        /// build hammer, and it only matters for the metrics.
        /// </summary>
        protected override string Flow => _flow ?? (_flow = _player.InPlaceMode() && !InventoryGui.IsVisible() ? "build" : "craft");

        protected override ConsumptionPlan Plan(Player player, NetworkContext context, IReadOnlyList<ContainerSnapshot> sources)
        {
            // Settings are read on every plan, so a change to KeepOnePerChest applies from the
            // next attempt without rebuilding the action.
            var planner = new ConsumptionPlanner(NetworkSession.Config, ChestNetworkPlugin.Settings.KeepOnePerChest);
            var result = planner.Plan(_needs, GameSnapshots.Items(player.GetInventory()), sources);
            // Kept even when planning fails, so the fallback metric and the warning can name why.
            _status = result.Status;

            // A failed plan yields null instead of a partial one; ReportNothing then counts it as
            // a vanilla fallback.
            return result.IsSuccess ? result.Plan : null;
        }

        protected override ValidationResult Validate(ConsumptionPlan plan, NetworkContext context, IReadOnlyList<ContainerSnapshot> current)
        {
            var validator = new PlanValidator(NetworkSession.Config);

            // Checked against the inventory as it is now, since it may have changed while the
            // owners were asked.
            return validator.Validate(plan, GameSnapshots.Items(context.Player.GetInventory()), current);
        }

        protected override InvalidReaction OnInvalid(Player player, ValidationResult result)
        {
            // Any stale plan is planned once more on a fresh view (the inventory and chests as they
            // are now) instead of being reported as a failure.
            return InvalidReaction.RetryOnFreshView;
        }

        protected override void ReportNothing(Player player, ConsumptionPlan plan)
        {
            // A non-null plan here took nothing, so only a failed plan is recorded and logged.
            if (plan == null)
            {
                ModTelemetry.Record<ConsumeAction>(this, (metrics, action)
                    => metrics.VanillaFallbacks.Add(1, action.Flow, ChestNetworkMetrics.Label(action._status)));

                ChestNetworkPlugin.Log.LogWarning($"No complete plan ({_status}), falling back to vanilla consumption.");
            }
        }

        protected override IEnumerable<string> Apply(Player player, ConsumptionPlan plan, NetworkContext context)
        {
            // Materials are withdrawn before any metric is recorded, so a failing withdrawal
            // records nothing.
            context.Withdraw(plan.Withdrawals);

            ModTelemetry.Record((action: this, plan: plan), (metrics, state) =>
            {
                var fromInventory = state.plan.Withdrawals.Where(withdrawal => withdrawal.IsFromInventory).Sum(withdrawal => withdrawal.Amount);
                var fromContainers = state.plan.Withdrawals.Where(withdrawal => !withdrawal.IsFromInventory).Sum(withdrawal => withdrawal.Amount);

                metrics.ConsumedUnits.Add(fromInventory, state.action.Flow, "inventory");
                metrics.ConsumedUnits.Add(fromContainers, state.action.Flow, "container");
                // A plan the inventory covered alone touches no container and is counted as
                // "inventory_only".
                metrics.ConsumeSources.Add(1, state.action.Flow, state.plan.ContainersTouched.Count > 0 ? "network" : "inventory_only");
                metrics.ItemsMoved.Record(fromInventory + fromContainers, state.action.Flow);
                ModTelemetry.RecordConsumptionWait(metrics, state.action._requirements, state.action.Flow);
            });

            if (plan.ContainersTouched.Count > 0)
            {
                ChestNetworkPlugin.Log.LogInfo($"Resources taken from {plan.ContainersTouched.Count} container(s) of the network.");
            }

            // Only the containers actually drawn from are returned; an inventory-only plan returns
            // an empty list.
            return plan.ContainersTouched;
        }
    }
}
