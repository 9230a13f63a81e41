using System.Linq;
using ChestNetwork.Core;
using ChestNetwork.Core.Deposit;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Net;
using ChestNetwork.Plugin.Ownership;

namespace ChestNetwork.Plugin.Storage
{
    /// <summary>
    /// Decides whether a quick stack press belongs to the mod.
    /// </summary>
    internal static class QuickStackCoordinator
    {
        /// <summary>
        /// Returns true whenever the mod takes over the press, including when it only shows a
        /// refusal message, and false to leave the press to the game: when the features or the
        /// quick stack setting are off, when the container is not loaded, or when the registry has
        /// no entry for it.
        /// </summary>
        public static bool TryStart(Player player, Container target)
        {
            if (!NetworkSession.FeaturesEnabled || !ChestNetworkPlugin.Settings.QuickStackEnabled ||
                !IsLoaded(target))
            {
                return false;
            }

            ContainerRegistry.Entry entry = ContainerRegistry.Find(GameSnapshots.IdOf(target));
            // The snapshot is built for this player and for whether the local player has the
            // container open, so its accessibility reflects who is asking.
            ContainerSnapshot addressed = entry == null
                ? null
                : GameSnapshots.Container(entry, player.GetPlayerID(), GameSnapshots.OpenedByLocalPlayer());
            if (addressed == null)
            {
                return false;
            }

            // An inaccessible chest still consumes the press, so the game's own quick stack does
            // not run on it.
            if (!addressed.IsAccessible)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_cantopen");
                return true;
            }

            NetworkContext context = NetworkContext.At(player, player.transform.position);
            // The selector is run on a copy of the chest marked not in use, so a chest the player
            // currently has open is not excluded from the network only because it is open.
            bool inNetwork = new ContainerSelector(NetworkSession.Config)
                .Select(context.Network, new[] { addressed with { IsInUse = false } }).Count > 0;
            if (!inNetwork)
            {
                player.Message(MessageHud.MessageType.Center, "$chestnetwork_store_not_in_network");
                return true;
            }

            new StoreAction(player).Start();
            return true;
        }

        /// <summary>
        /// A chest counts as a network chest only if its id matches one of the snapshots selected
        /// by the wide context, and only if its net view is valid.
        /// </summary>
        public static bool IsNetworkChest(Player player, Container container) =>
            IsLoaded(container) && NetworkContext.Wide(player).Selected.Any(snapshot => snapshot.Id == GameSnapshots.IdOf(container));

        private static bool IsLoaded(Container container) => container != null && container.m_nview != null && container.m_nview.IsValid();
    }

    /// <summary>
    /// A quick stack press that deposits the player's items into the chests of the network and
    /// reports what was stored and what found no room.
    /// </summary>
    internal sealed class StoreAction : NetworkAction<DepositPlan>
    {
        /// <summary>
        /// The position is passed as a lambda, so it is read when the base class calls it rather
        /// than fixed at the moment of the press.
        /// </summary>
        public StoreAction(Player player)
            : base(player, "Quick stack",
                () => player.transform.position,
                ViewSource.Fresh,
                statusKey: "$chestnetwork_store_preparing")
        {
        }

        protected override string Flow => "store";

        protected override DepositPlan Plan(Player player, NetworkContext context, System.Collections.Generic.IReadOnlyList<ContainerSnapshot> sources)
        {
            Inventory inventory = player.GetInventory();
            // The inventory width lets the filter relate each item to its slot in the grid.
            System.Collections.Generic.IReadOnlyList<ItemStack> selected = new DepositFilter(ChestNetworkPlugin.Settings.DepositSettings)
                .Select(GameSnapshots.CategorizedItems(inventory), inventory.GetWidth());
            return new DepositPlanner().Plan(selected, sources);
        }

        protected override ValidationResult Validate(DepositPlan plan, NetworkContext context, System.Collections.Generic.IReadOnlyList<ContainerSnapshot> current)
        {
            // Validation compares the plan against the player's current items and the current
            // snapshots, not the ones the plan was built from.
            return new PlanValidator(NetworkSession.Config).ValidateDeposit(plan, GameSnapshots.Items(context.Player.GetInventory()), current);
        }

        protected override void ReportNothing(Player player, DepositPlan plan)
        {
            // With a plan but nothing to apply, the report still lists the stacks that found no
            // room and shows the nothing-stored summary.
            if (plan != null)
            {
                Report(player, plan, 0, 0);
            }
        }

        protected override System.Collections.Generic.IEnumerable<string> Apply(Player player, DepositPlan plan, NetworkContext context)
        {
            Inventory inventory = player.GetInventory();
            int inventoryWidth = inventory.GetWidth();
            long stored = 0;
            System.Collections.Generic.HashSet<string> touched = new System.Collections.Generic.HashSet<string>();

            foreach (StackDeposit deposit in plan.Deposits)
            {
                // Slot indexes are converted to grid positions with the width of the inventory
                // they belong to: the player's here, the target's below.
                Vector2i position = GameSnapshots.GridPosOf(deposit.SourceSlot, inventoryWidth);
                ItemDrop.ItemData item = inventory.GetItemAt(position.x, position.y);
                // The item must still carry the planned stack key, so a slot that was emptied or
                // refilled since planning is not moved.
                if (item == null || GameSnapshots.StackKey(item) != deposit.StackKey)
                {
                    // The slot no longer holds the planned stack, so this deposit is skipped.
                    continue;
                }

                Inventory target = context.InventoryOf(deposit.ContainerId);
                Vector2i destination = GameSnapshots.GridPosOf(deposit.TargetSlot, target.GetWidth());
                int held = item.m_stack;
                // The amount is capped at what the slot holds, so a planned 30 from a slot now
                // holding 20 asks for 20.
                target.MoveItemToThis(inventory, item, (int)System.Math.Min(deposit.Amount, held), destination.x, destination.y);
                // The count moved is taken from the stack before and after the call, because the
                // target may accept less than was asked; with 50 held and 30 accepted, 20 remain
                // and moved is 30.
                int moved = held - item.m_stack;
                if (moved > 0)
                {
                    stored += moved;
                    // Only containers that received at least one item are counted and returned,
                    // each once.
                    touched.Add(deposit.ContainerId);
                }
            }

            Telemetry.ModTelemetry.Record((this, stored), (metrics, s) => metrics.ItemsMoved.Record(s.stored, s.Item1.Flow));
            Report(player, plan, stored, touched.Count);
            return touched;
        }

        private static void Report(Player player, DepositPlan plan, long stored, int chests)
        {
            Telemetry.ModTelemetry.Record((plan, stored), (metrics, s) =>
            {
                metrics.StoredUnits.Add(s.stored, "stored");
                // Leftovers are summed per reason, so units with no room and units with no target
                // are reported apart from what was stored.
                metrics.StoredUnits.Add(s.plan.NoRoom.Sum(remainder => remainder.Amount), "no_room");
                metrics.StoredUnits.Add(s.plan.NoTarget.Sum(remainder => remainder.Amount), "no_target");
            });
            foreach (DepositRemainder remainder in plan.NoRoom)
            {
                string item = Localization.instance.Localize(remainder.ItemId);
                player.Message(MessageHud.MessageType.TopLeft,
                    Localization.instance.Localize("$chestnetwork_store_full", item));
            }

            // The counts use the invariant culture, so the numbers passed to the message are
            // formatted the same whatever the system locale.
            string summary = stored > 0
                ? Localization.instance.Localize("$chestnetwork_store_done",
                    stored.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    chests.ToString(System.Globalization.CultureInfo.InvariantCulture))
                : "$chestnetwork_store_nothing";
            player.Message(MessageHud.MessageType.Center, summary);
        }
    }
}
