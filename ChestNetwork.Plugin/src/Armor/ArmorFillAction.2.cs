/*
 * Dresses an armor stand with pieces from the player's inventory and from nearby containers. Plan
 * first checks that the stand is still in fill mode. It then gathers candidate pieces and passes
 * them to ArmorFillPlanner together with the stand's empty slots. Validate rebuilds the piece list
 * from the containers the plan touched and compares it with the current snapshots. Apply moves
 * each chosen item onto the stand and returns the ids of the containers it took from. Plan sets
 * _dressedSince, which ReportNothing reads later.
 */
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core;
using ChestNetwork.Core.Actions;
using ChestNetwork.Core.Armor;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Net;
using ChestNetwork.Plugin.Ownership;
using ChestNetwork.Plugin.Telemetry;

namespace ChestNetwork.Plugin.Armor
{
    /// <summary>
    /// Fills an armor stand with its set. Confirmed by the owner of the stand
    /// and of every chest an item is going to leave.
    /// </summary>
    internal sealed class ArmorFillAction : NetworkAction<ArmorFillPlan>
    {
        private readonly ArmorStandView _view;
        /// <summary>
        /// When true, ReportNothing shows the busy message instead of the nothing-to-fill message.
        /// </summary>
        private bool _dressedSince;

        public ArmorFillAction(Player player, ArmorStandView view)
            : base(player, "Armor stand fill", () => player.transform.position, viewSource: ViewSource.Fresh,
                   view: view.View, lostOwnership: "$chestnetwork_armor_busy", preparing: "$chestnetwork_armor_preparing")
        {
            _view = view;
        }

        protected override string Flow => "armor_fill";

        protected override ArmorFillPlan Plan(Player player, NetworkContext context, IReadOnlyList<ContainerSnapshot> sources)
        {
            // The stand may have been dressed since the player asked: then there
            // is nothing left to fill.
            _dressedSince = !_view.StillIn(ArmorStandMode.Fill);
            if (_dressedSince) return null;

            var managed = _view.ManagedSlots();
            var touched = sources.Select(container => container.Id).ToList();

            // A piece is kept only if the stand manages its slot, the item at its recorded
            // position is still that same unworn piece, and the stand accepts it in that slot.
            var pieces = Pieces(context, touched).Where(piece =>
                managed.TryGetValue(piece.SlotType, out var slot)
                    && ArmorPieces.Find(context.InventoryOf(piece.ContainerId), piece) is var item
                    && item != null
                    && _view.CanPlace(slot, item)).ToList();

            var planner = new ArmorFillPlanner(ChestNetworkPlugin.Settings.ArmorSets, ChestNetworkPlugin.Settings.ArmorFillSettings);

            return planner.Plan(pieces, touched, FreeSlots(managed), player.GetInventory().GetWidth());
        }

        protected override ValidationResult Validate(ArmorFillPlan plan, NetworkContext context, IReadOnlyList<ContainerSnapshot> current)
        {
            var validator = new PlanValidator(NetworkSession.Config);

            // Pieces are read again from the live inventories, so the plan is checked against what
            // the containers hold now rather than at planning time.
            return validator.ValidateArmorFill(plan, Pieces(context, plan.ContainersTouched), current, FreeSlots(_view.ManagedSlots()), _view.Id);
        }

        private static List<ArmorPiece> Pieces(NetworkContext context, IEnumerable<string> containerIds)
        {
            // The player's own pieces come first and carry a null container id, which Apply leaves
            // out of its touched list.
            var pieces = new List<ArmorPiece>(ArmorPieces.In(context.InventoryOf(null), null));

            foreach (var containerId in containerIds)
            {
                pieces.AddRange(ArmorPieces.In(context.InventoryOf(containerId), containerId));
            }

            return pieces;
        }

        protected override void ReportNothing(Player player, ArmorFillPlan plan)
        {
            player.Message(MessageHud.MessageType.Center, _dressedSince ? "$chestnetwork_armor_busy" : "$chestnetwork_armor_nothing");
        }

        protected override IEnumerable<string> Apply(Player player, ArmorFillPlan plan, NetworkContext context)
        {
            var managed = _view.ManagedSlots();
            var touched = new List<string>();
            var placed = 0;

            foreach (var choice in plan.Choices)
            {
                // A null ContainerId resolves to the player's inventory, as in Pieces.
                var inventory = context.InventoryOf(choice.Value.ContainerId);
                var item = ArmorPieces.Find(inventory, choice.Value);
                // A piece that moved, changed or became worn after planning is skipped and not
                // counted in placed.
                if (item == null) continue;

                // The item leaves its chest before being put on. Should the mod
                // fail in between, it goes back where it was: nothing is lost.
                inventory.RemoveOneItem(item);

                try
                {
                    _view.Write(managed[choice.Key], item);
                }
                catch
                {
                    // The removed item is handed back to its inventory before the exception
                    // continues, so a failed write does not lose it.
                    ItemReturn.GiveBack(player, item, inventory);
                    throw;
                }

                placed++;

                // One entry is added per piece, so a chest that gave two pieces appears twice.
                if (choice.Value.ContainerId != null) touched.Add(choice.Value.ContainerId);
            }

            ModTelemetry.Record((action: this, placed: placed), (metrics, state) =>
            {
                metrics.ArmorSlotsFilled.Record(state.placed);
                metrics.ItemsMoved.Record(state.placed, state.action.Flow);
            });

            _view.PlayEffect();

            return touched;
        }

        /// <summary>The managed slots the stand holds nothing in yet.</summary>
        private List<ArmorSlot> FreeSlots(Dictionary<ArmorSlot, int> managed)
        {
            // managed maps each slot to the stand's index for it. A slot counts as free when the
            // stand holds nothing at that index.
            return managed.Where(slot => !_view.Has(slot.Value)).Select(slot => slot.Key).ToList();
        }
    }
}
