using System;
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core.Actions;
using ChestNetwork.Plugin.Net;
using UnityEngine;

namespace ChestNetwork.Plugin.Ownership;

/// <summary>The single pending action, waiting on the exact containers it must lock.</summary>
internal static class NetworkTransaction
{
    private sealed class Pending
    {
        public Pending(Player player, IReadOnlyList<ZNetView> needed, Action<Player> commit)
        {
            Player = player;
            Needed = needed;
            Commit = commit;
        }

        public Player Player { get; }
        public IReadOnlyList<ZNetView> Needed { get; }
        public Action<Player> Commit { get; }
    }

    /// <summary>
    /// Seconds of Unity game time, compared against Time.time.
    /// </summary>
    private const float PreparationTimeout = 3.5f;
    private static readonly ActionSlot<Pending> Slot = new();

    /// <summary>False while the action still waits for ownership.</summary>
    public static bool Begin(Player player, IReadOnlyList<ZNetView> needed, Action<Player> commit)
    {
        Slot.Begin(new Pending(player, needed, commit), Time.time, PreparationTimeout);

        // Ownership is requested before the first check, so containers that are already
        // committable can commit within Begin.
        foreach (var view in needed) OwnershipCoordinator.RequestOwnership(view, player);

        return TryComplete();
    }

    public static bool IsWaiting => Slot.HasPending;

    /// <summary>What the queue is waiting on; empty when idle.</summary>
    public static IEnumerable<ZNetView> Engaged => Slot.Pending?.Needed ?? Array.Empty<ZNetView>();

    public static void Tick()
    {
        // With features off, a pending action stays in the slot untouched.
        if (!NetworkSession.FeaturesEnabled) return;
        TryComplete();
    }

    private static bool TryComplete()
    {
        if (!Slot.TryTake(Time.time, static waiting => waiting.Needed.All(IsSettled), out var waiting)) return false;
        // If the player is destroyed, the action is still taken from the slot but not committed.
        if (waiting.Player != null) waiting.Commit(waiting.Player);
        return true;
    }

    /// <summary>A needed container is settled once it is gone, committable or unavailable.</summary>
    private static bool IsSettled(ZNetView? view) =>
        view == null || !view.IsValid() || OwnershipCoordinator.IsCommittable(view) ||
        OwnershipCoordinator.IsUnavailable(view);
}
