using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core.Actions;
using UnityEngine;

namespace ChestNetwork.Plugin.Ownership
{
    // Holds a committed act until every container it needs is settled, then commits it.
    internal static class NetworkTransaction
    {
        /// <summary>
        /// Seconds of game time, matched against Time.time.
        /// </summary>
        private const float PreparationTimeout = 3.5f;

        // One pending transaction per lane, so player and background work do not overwrite
        // one another.
        private static readonly ActionSlot<Pending>[] Slots = { new ActionSlot<Pending>(), new ActionSlot<Pending>() };

        private sealed class Pending
        {
            public Pending(Player player, IReadOnlyList<ZNetView> needed,
                System.Action<Player> commit)
            {
                Player = player;
                Needed = needed;
                Commit = commit;
            }

            public Player Player { get; }
            public IReadOnlyList<ZNetView> Needed { get; }
            public System.Action<Player> Commit { get; }
        }

        // Commits now unless waiting is needed; otherwise Tick commits once every needed view
        // is settled. Returns whether it committed now.
        public static bool Begin(ActionLane lane, Player player, IReadOnlyList<ZNetView> needed,
            System.Action<Player> commit)
        {
            // Starting a new pending act in a lane replaces what the slot held, with a fresh
            // timeout.
            Slots[(int)lane].Begin(new Pending(player, needed, commit),
                Time.time, PreparationTimeout);

            // Ownership is requested after the slot is filled, so a request that settles at once
            // is seen by the TryComplete below.
            foreach (ZNetView view in needed)
                OwnershipCoordinator.RequestOwnership(view, player, lane);

            return TryComplete(lane);
        }

        public static bool IsWaiting(ActionLane lane) => Slots[(int)lane].HasPending;

        // Views the pending transaction of this lane depends on.
        public static IEnumerable<ZNetView> Engaged(ActionLane lane) =>
            Slots[(int)lane].Pending?.Needed ?? System.Array.Empty<ZNetView>();

        public static void Tick()
        {
            // With network features off nothing commits, and pending acts only wait or time out.
            if (!Net.NetworkSession.FeaturesEnabled) return;
            TryComplete(ActionLane.Player);
            TryComplete(ActionLane.Background);
        }

        private static bool TryComplete(ActionLane lane)
        {
            // TryTake removes the pending act once all needed views are settled, or on timeout, so
            // each commit runs at most once.
            if (!Slots[(int)lane].TryTake(Time.time,
                    waiting => waiting.Needed.All(IsSettled), out Pending ready))
                return false;

            // A player gone meanwhile drops the commit.
            if (ready.Player != null) ready.Commit(ready.Player);
            return true;
        }

        // Committable, unavailable, or gone: none of them can progress by waiting further.
        private static bool IsSettled(ZNetView view) =>
            view == null || !view.IsValid() || OwnershipCoordinator.IsCommittable(view) ||
            OwnershipCoordinator.IsUnavailable(view);

    }
}
