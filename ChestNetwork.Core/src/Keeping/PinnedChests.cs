using System;
using System.Collections.Generic;
using System.Linq;

namespace ChestNetwork.Core.Keeping;

public enum ReviewAction
{
	Keep,
	Unpin,
	Forget,
	Return,
}

/// <summary>
/// What the host can see about a pinned chest this frame: whether the chest
/// object exists, and the ownership facts `Decide` needs.
/// </summary>
public readonly struct PinnedState
{
	/// <summary>
	/// The default struct has Exists false, so Decide forgets it.
	/// </summary>
	public static readonly PinnedState Missing = default;

	/// <summary>False when there is no chest object: its host zone is unloaded or not instantiated.</summary>
	public bool Exists { get; }
	public bool NearPlayer { get; }
	public OwnerState Owner { get; }
	/// <summary>
	/// A connected client is working on this chest in place: open, or holding a grant
	/// for it. Such a chest stays pinned.
	/// </summary>
	public bool Engaged { get; }

	public PinnedState(bool nearPlayer, OwnerState owner, bool engaged = false)
	{
		Exists = true;
		NearPlayer = nearPlayer;
		Owner = owner;
		Engaged = engaged;
	}
}

/// <summary>
/// The pinned-chest set for the listen host, plus the pure review algorithm that
/// decides, frame by frame, what to do with each pinned chest. The front treats
/// returned actions as advice and revalidates against game state.
/// </summary>
public sealed class PinnedChests
{
	private readonly SortedSet<ObjectId> _ids = [];

	public int Count => _ids.Count;

	/// <returns>Id-ordered, so pin/unpin/eviction work is deterministic regardless of pinning order.</returns>
	public IReadOnlyList<ObjectId> Ids => _ids.ToList();

	public bool Contains(ObjectId id) => _ids.Contains(id);

	/// <returns>False if the id was already pinned (a no-op).</returns>
	public bool Pin(ObjectId id) => _ids.Add(id);

	public void Clear() => _ids.Clear();

	/// <summary>
	/// Re-decides each pinned chest; `Forget` and `Unpin` drop the id here, so the
	/// next review starts from the post-frame set.
	/// </summary>
	public List<(ObjectId Id, ReviewAction Action)> Review(
		bool enabled, Func<ObjectId, PinnedState> state)
	{
		List<(ObjectId, ReviewAction)> actions = new(_ids.Count);
		List<ObjectId> dropped = [];
		foreach (var id in _ids)
		{
			var action = Decide(enabled, state(id));
			actions.Add((id, action));
			if (action is ReviewAction.Unpin or ReviewAction.Forget)
				dropped.Add(id);
		}
		// Removal waits until the loop ends, because a SortedSet cannot change while it is
		// enumerated.
		_ids.ExceptWith(dropped);
		return actions;
	}

	private static ReviewAction Decide(bool enabled, PinnedState state)
	{
		// A missing chest is forgotten before the enabled check, so it leaves the set even with
		// the feature off.
		if (!state.Exists)
			return ReviewAction.Forget;
		if (!enabled)
		{
			// A chest held by a client in the area, or in use by one, stays pinned
			// even with the feature off.
			return state.Owner == OwnerState.ClientInArea || state.Engaged
				? ReviewAction.Keep
				: ReviewAction.Unpin;
		}
		// This shares ChestKeeping's rule, so both paths agree on which owners cause a return.
		if (ChestKeeping.Decide(true, state.Owner) == KeepAction.ReturnToServer)
			return ReviewAction.Return;
		// Past the return above, the owner is NotOwned or ClientInArea, so a client-held chest
		// always stays.
		return state.Owner != OwnerState.NotOwned || state.NearPlayer || state.Engaged
			? ReviewAction.Keep
			: ReviewAction.Unpin;
	}

	/// <summary>
	/// Pinned chests the host does not hold yet, in id order, capped at `budget`:
	/// instantiation is the expensive step the frame loop spaces out.
	/// </summary>
	public List<ObjectId> NextToInstantiate(Func<ObjectId, bool> instantiated, int budget)
	{
		List<ObjectId> batch = [];
		foreach (var id in _ids)
		{
			// The check runs before the callback, so a full batch stops probing. A budget of zero
			// or less yields an empty batch.
			if (batch.Count >= budget)
				break;
			if (!instantiated(id))
				batch.Add(id);
		}
		return batch;
	}
}
