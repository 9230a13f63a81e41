namespace ChestNetwork.Core.Armor;

/// <summary>What one armor piece brings to a set: which set, and at which tier.</summary>
/// <remarks>
/// <see cref="IsKnown"/> says whether the set is vouched for or only guessed at.
/// </remarks>
public readonly record struct ArmorIdentity(string SetKey, int Tier, bool IsKnown);
