using System;

namespace ChestNetwork.Core.Keeping;

/// <summary>
/// One kept chest's scalar state as its destruction meter reports it: damage,
/// support, and snow.
/// </summary>
public sealed record WearReport(
	ObjectId Chest,
	float Damage,
	float? Support,
	float? Snow,
	bool? PreSnow)
{
	/// <summary>
	/// Damage of 0 or less counts as no content; any present optional field, even 0 or false,
	/// counts as content.
	/// </summary>
	public bool HasContent => Damage > 0 || Support != null || Snow != null || PreSnow != null;
}

/// <summary>
/// Decisions and sanitising for the cross-peer wear feed, free of game types.
/// </summary>
public static class KeptWear
{
	public static bool ShouldCompute(
		bool serverKeepsChests, bool keepable, bool ownedByServer, bool localOwner) =>
		serverKeepsChests && keepable && ownedByServer && !localOwner;

	/// <remarks>
	/// Damage is clamped to 0..maxHealth, or zeroed when not finite. Support that is
	/// not finite or outside 0..maxSupport is dropped. Snow that is not finite or is
	/// negative is dropped, and otherwise capped at 1. A report left with no content
	/// yields null.
	/// </remarks>
	public static WearReport Settle(WearReport report, float maxHealth, float maxSupport)
	{
		if (report == null)
			throw new ArgumentNullException(nameof(report));
		// Example: damage 150 with a max of 100 settles to 100, and -3 settles to 0. A maxHealth
		// that is not finite zeroes the damage.
		var damage = IsFinite(report.Damage) && IsFinite(maxHealth)
			? Math.Max(0, Math.Min(report.Damage, maxHealth))
			: 0;
		// Support is dropped, not clamped; a NaN maxSupport fails the comparison and drops every
		// support value.
		var support = report.Support is { } s && IsFinite(s) && s >= 0 && s <= maxSupport
			? s : (float?)null;
		var snow = report.Snow is { } n && IsFinite(n) && n >= 0
			? Math.Min(n, 1f) : (float?)null;
		// PreSnow passes unchanged and on its own keeps the report from being null.
		var settled = report with { Damage = damage, Support = support, Snow = snow };
		return settled.HasContent ? settled : null;
	}

	private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
