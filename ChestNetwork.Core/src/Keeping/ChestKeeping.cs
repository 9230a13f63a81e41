using System;

namespace ChestNetwork.Core.Keeping;

public enum KeepAction
{
	Vanilla,
	Keep,
	ReturnToServer,
}

/// <summary>
/// Who holds a chest, as the host sees it: NotOwned when no client holds it (the host does),
/// None when nobody connected does, ClientInArea when a client near it does.
/// </summary>
public enum OwnerState
{
	NotOwned,
	None,
	ClientInArea,
	RemotePeer,
}

/// <summary>
/// Pure decisions behind keeping world chests loaded and adopting loose ones
/// near players, free of game and network types.
/// </summary>
public static class ChestKeeping
{
	public static bool ShouldPin(bool enabled, bool eligible, bool nearPlayer) =>
		enabled && eligible && nearPlayer;

	/// <summary>
	/// The load zones, relative to the host's current zone, around which chests are
	/// kept loaded for `near`: the square around the host in classic mode, and the
	/// circle of radius near + 0.5 without the square's corners otherwise. The
	/// arithmetic is done in 64 bits, or a starting offset of int.MinValue would
	/// overflow.
	/// </summary>
	public static bool InLoadedArea(int zoneDx, int zoneDz, int near, bool classic)
	{
		// Widen before Abs: Math.Abs on int.MinValue as an int throws, while as a long it gives
		// 2147483648.
		long offsetX = Math.Abs((long)zoneDx);
		long offsetZ = Math.Abs((long)zoneDz);
		// Both offsets are at most near from here on, so the squares below cannot overflow a long.
		if (offsetX > near || offsetZ > near)
			return false;
		// Example: near 2 gives a limit of 2.5, squared 6.25. Offset (2,1) has 5 and stays; offset
		// (2,2) has 8 and is dropped.
		var limit = near + 0.5;
		return classic || offsetX * offsetX + offsetZ * offsetZ < limit * limit;
	}

	/// <summary>
	/// Any owner other than NotOwned or ClientInArea sends a pinned chest back to the server.
	/// </summary>
	public static KeepAction Decide(bool pinned, OwnerState owner) =>
		!pinned
			? KeepAction.Vanilla
			: owner is OwnerState.NotOwned or OwnerState.ClientInArea
				? KeepAction.Keep
				: KeepAction.ReturnToServer;

	public static bool Announced(bool setting, bool server) => setting && server;

	public static bool HeldAwayFromHost(bool dedicated, bool outsideHostArea) =>
		!dedicated && outsideHostArea;

	public static bool SimulatedByHost(bool dedicated, bool outsideHostArea) =>
		!dedicated && !outsideHostArea;

	/// <remarks>
	/// Return happens only when idle; closing returns a chest that is in use.
	/// </remarks>
	public static bool ShouldReturnIdle(
		bool serverKeepsChests, bool keepable, bool localOwner, bool inUse) =>
		serverKeepsChests && keepable && localOwner && !inUse;

	public static bool ShouldReturnOnClose(bool enabled, bool eligible, bool localOwner) =>
		enabled && eligible && localOwner;
}
