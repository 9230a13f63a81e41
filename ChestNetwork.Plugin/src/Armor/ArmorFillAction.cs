/*
 * Fills an armor stand's free slots from the player's inventory and from network chests. The file
 * also holds two small stand-only actions: one shows the fill verdict message and one opens the
 * stand panel. ArmorFillAction plans against chest snapshots. Because it pays with credit,
 * CreditPieces pins each chosen chest piece and keeps a cloned snapshot of it in _asked, and
 * Pieces, ItemOf and Apply then read those snapshots instead of the live chest. Pieces from the
 * player's own inventory have no pin, so they go through the live path: they are removed from the
 * inventory and then written to the stand. Apply returns the chest ids it drew from, one entry per
 * piece moved.
 */
using System.Collections.Generic;

using System.Linq;

using ChestNetwork.Core;

using ChestNetwork.Core.Armor;

using ChestNetwork.Core.Credit;

using ChestNetwork.Plugin.Adapters;

using ChestNetwork.Plugin.Consumption;

using ChestNetwork.Plugin.Ownership;

using ChestNetwork.Plugin.Telemetry;



namespace ChestNetwork.Plugin.Armor
{
    internal sealed class ArmorFillAction : NetworkAction<ArmorFillPlan>
    {
        private readonly ArmorStandView _view;
        /// <summary>
        /// Set by Plan when the stand has left Fill mode since the click. ReportNothing reads it
        /// to choose its message.
        /// </summary>
        private bool _dressedSince;
        /// <summary>
        /// Maps each credit pin to its planned piece and a clone of the chest item taken when the
        /// pin was made. Pieces looks held pins up here with the indexer, so every held pin must
        /// have come from CreditPieces.
        /// </summary>
        private readonly Dictionary<PiecePin, (ArmorPiece Piece, ItemDrop.ItemData Snapshot)> _asked =
            new Dictionary<PiecePin, (ArmorPiece, ItemDrop.ItemData)>();

        public ArmorFillAction(Player player, ArmorStandView view)
            : base(player, "Armor stand fill", () => player.transform.position, view.View,
                "$chestnetwork_armor_busy", "$chestnetwork_armor_preparing")
        {
            _view = view;
        }

        protected override string Flow => "armor_fill";

        protected override bool PaysWithCredit => true;

        /// <summary>
        /// Only chest pieces are pinned: player-inventory choices (null ContainerId) are skipped,
        /// and so are slots that no longer hold the same unequipped item. Each pin carries the
        /// item's fingerprint, and the stored clone is what gets placed on the stand if the credit
        /// is later spent.
        /// </summary>
        protected override IReadOnlyList<PiecePin> CreditPieces(ArmorFillPlan plan, NetworkContext wide)
        {
            var pins = new List<PiecePin>();
            foreach (var piece in plan.Choices.Select(choice => choice.Value).Where(piece => piece.ContainerId != null))
            {
                var item = ArmorPieces.Find(wide.InventoryOf(piece.ContainerId), piece);
                if (item == null) continue;
                var pin = new PiecePin(piece.ContainerId, piece.Slot, GameSnapshots.Fingerprint(item));
                _asked[pin] = (piece, item.Clone());
                pins.Add(pin);
            }
            return pins;
        }

        protected override ArmorFillPlan Plan(Player player, NetworkContext context,
            IReadOnlyList<ContainerSnapshot> sources)
        {
            // Checked first so that a stand switched out of Fill mode since the click plans
            // nothing.
            _dressedSince = !_view.StillIn(ArmorStandMode.Fill);
            if (_dressedSince) return null;

            var managed = _view.ManagedSlots();
            var chestIds = sources.Select(c => c.Id).ToList();
            // Without credit, a chest piece must also appear in a source snapshot with matching
            // item id and quality. With credit, that check is skipped, because the pieces come
            // from held pins.
            bool asking = context.Credit == null;
            // A piece is kept only if the stand manages its slot type, its item can still be read,
            // and the stand accepts that item in the managed slot. For example, a helmet is
            // dropped when no Helmet entry is managed.
            var pieces = Pieces(context, chestIds).Where(piece =>
                managed.TryGetValue(piece.SlotType, out var stand)
                && ItemOf(context, piece) is ItemDrop.ItemData item
                && _view.CanPlace(stand, item)
                && (!asking || piece.ContainerId == null || sources.Any(chest => chest.Id == piece.ContainerId
                    && chest.Items.Any(stack => stack.ItemId == piece.ItemId
                        && stack.Quality == piece.Quality)))).ToList();
            // The planner sees only the managed slots that are still free, plus the width of the
            // player's inventory.
            return new ArmorFillPlanner(ChestNetworkPlugin.Settings.ArmorSets,
                    ChestNetworkPlugin.Settings.ArmorFillSettings)
                .Plan(pieces, chestIds, FreeSlots(managed), player.GetInventory().GetWidth());
        }

        /// <summary>
        /// Revalidates using pieces from just the containers the plan touched, checked against
        /// current snapshots and the stand's current free slots.
        /// </summary>
        protected override ValidationResult Validate(ArmorFillPlan plan, NetworkContext context,
            IReadOnlyList<ContainerSnapshot> current)
            => new PlanValidator(Net.NetworkSession.Config).ValidateArmorFill(plan,
                Pieces(context, plan.ContainersTouched), current, FreeSlots(_view.ManagedSlots()), _view.Id);

        /// <summary>
        /// Player-inventory pieces come first. Then, for each container, the pieces come either
        /// from a live scan or, under credit, from the pieces behind that chest's held pins.
        /// </summary>
        private List<ArmorPiece> Pieces(NetworkContext context, IEnumerable<string> containerIds)
        {
            var pieces = new List<ArmorPiece>(ArmorPieces.In(context.InventoryOf(null), null));
            foreach (var id in containerIds)
                pieces.AddRange(context.Credit == null
                    ? ArmorPieces.In(context.InventoryOf(id), id)
                    : context.Credit.HeldPieces.Where(pin => pin.Chest == id).Select(pin => _asked[pin].Piece));
            return pieces;
        }

        /// <summary>
        /// Matches on chest and slot only, not on fingerprint, and gives null for player-inventory
        /// pieces.
        /// </summary>
        private PiecePin PinOf(ArmorPiece piece)
            => piece.ContainerId == null ? null
                : _asked.Keys.FirstOrDefault(pin => pin.Chest == piece.ContainerId && pin.Slot == piece.Slot);

        /// <summary>
        /// Under credit, a pinned piece reads its cloned snapshot. Otherwise, or when no pin
        /// matches, it reads the live slot, which gives null if the slot no longer holds the
        /// planned unequipped armor.
        /// </summary>
        private ItemDrop.ItemData ItemOf(NetworkContext context, ArmorPiece piece)
        {
            if (context.Credit != null)
            {
                var pin = PinOf(piece);
                if (pin != null) return _asked[pin].Snapshot;
            }
            return ArmorPieces.Find(context.InventoryOf(piece.ContainerId), piece);
        }

        protected override void ReportNothing(Player player, ArmorFillPlan plan)
        {
            // If the stand left Fill mode, the busy message shows at once. If PlannedLocked is
            // set, the nothing message shows at once. Otherwise a verdict action rechecks the
            // stand mode before choosing the message.
            if (!_dressedSince && !PlannedLocked) new ArmorFillVerdict(player, _view).Start();
            else player.Message(MessageHud.MessageType.Center,
                _dressedSince ? "$chestnetwork_armor_busy" : "$chestnetwork_armor_nothing");
        }

        protected override IEnumerable<string> Apply(Player player, ArmorFillPlan plan,
            NetworkContext context)
        {
            var managed = _view.ManagedSlots();
            var touched = new List<string>();
            var moved = 0;
            foreach (var choice in plan.Choices)
            {
                if (context.Credit != null)
                {
                    var pin = PinOf(choice.Value);
                    if (pin != null)
                    {
                        // A failed spend skips the piece, and nothing is written to the stand for
                        // it.
                        if (!ActionCredits.SpendPiece(context.Credit, pin)) continue;
                        var item = _asked[pin].Snapshot;
                        try
                        {
                            _view.Write(managed[choice.Key], item);
                        }
                        catch
                        {
                            // The snapshot goes to the player's inventory, not back to the chest,
                            // and the error then propagates to the caller.
                            ItemReturn.GiveBack(player, item, player.GetInventory());
                            throw;
                        }
                        moved++;
                        touched.Add(pin.Chest);
                        continue;
                    }
                }
                // Live path: always taken for player-inventory pieces, and for chest pieces when
                // there is no credit or no matching pin.
                var inventory = context.InventoryOf(choice.Value.ContainerId);
                var source = ArmorPieces.Find(inventory, choice.Value);
                // The slot changed since planning, so the piece is skipped.
                if (source == null) continue;
                // The item is removed before the write, so the catch below puts it back into the
                // same inventory if the write throws.
                inventory.RemoveOneItem(source);
                try
                {
                    _view.Write(managed[choice.Key], source);
                }
                catch
                {
                    ItemReturn.GiveBack(player, source, inventory);
                    throw;
                }
                moved++;
                // Player-inventory pieces add nothing here. A chest is added once per piece taken
                // from it, so touched can contain duplicates.
                if (choice.Value.ContainerId != null) touched.Add(choice.Value.ContainerId);
            }
            // The action and the moved count travel as state, so the lambda captures nothing.
            ModTelemetry.Record((this, moved),
                (metrics, state) =>
                {
                    metrics.ArmorSlotsFilled.Record(state.Item2);
                    metrics.ItemsMoved.Record(state.Item2, state.Item1.Flow);
                });
            _view.PlayEffect();
            return touched;
        }

        /// <summary>
        /// Each managed entry maps a slot type to a stand slot index. A slot counts as free when
        /// the stand holds nothing at that index.
        /// </summary>
        private List<ArmorSlot> FreeSlots(Dictionary<ArmorSlot, int> managed)
            => managed.Where(slot => !_view.Has(slot.Value)).Select(slot => slot.Key).ToList();
    }

    /// <summary>
    /// Runs after a fill found nothing to place, and rechecks the stand mode at apply time so the
    /// message matches the stand's current state.
    /// </summary>
    internal sealed class ArmorFillVerdict : StandOnlyAction
    {
        private readonly ArmorStandView _view;

        public ArmorFillVerdict(Player player, ArmorStandView view)
            : base(player, "Armor stand fill verdict", view.View, "$chestnetwork_armor_busy", null)
        {
            _view = view;
        }

        protected override string Flow => "armor_fill_verdict";

        protected override IEnumerable<string> Apply(Player player, StandPanelOpening plan, NetworkContext context)
        {
            player.Message(MessageHud.MessageType.Center,
                _view.StillIn(ArmorStandMode.Fill) ? "$chestnetwork_armor_nothing" : "$chestnetwork_armor_busy");
            return System.Array.Empty<string>();
        }
    }

    /// <summary>
    /// Opens the stand's panel through the stand-only action flow, using the same busy and
    /// preparing messages as a fill.
    /// </summary>
    internal sealed class ArmorPanelOpenAction : StandOnlyAction
    {
        private readonly ArmorStand _stand;

        public ArmorPanelOpenAction(Player player, ArmorStand stand)
            : base(player, "Armor stand panel", stand.m_nview,
                "$chestnetwork_armor_busy", "$chestnetwork_armor_preparing")
        {
            _stand = stand;
        }

        protected override string Flow => "armor_panel";

        protected override IEnumerable<string> Apply(Player player, StandPanelOpening plan, NetworkContext context)
        {
            ArmorStandPanel.Show(player, _stand);
            return System.Array.Empty<string>();
        }
    }
}
