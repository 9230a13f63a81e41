/*
 * Records for debts saved to a file: who owes how many units of which item, why, and at which
 * chests, plus the outcome of reading such a file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ChestNetwork.Core.Credit;

public sealed record WorldIdentity(string Name, long Uid);

public readonly record struct SavedChest(int Prefab, Vector3 Position);

public sealed record SavedDebt(long PlayerId, ItemKey Item, long Units,
    DebtCause Cause, IReadOnlyList<SavedChest> Chests)
{
    /// <summary>
    /// Compares Chests element by element, so two debts whose chests match are equal even when they
    /// are held in different lists.
    /// </summary>
    public bool Equals(SavedDebt? other) =>
        other is not null
        && PlayerId == other.PlayerId
        && Item == other.Item
        && Units == other.Units
        && Cause == other.Cause
        && Chests.SequenceEqual(other.Chests);

    /// <summary>
    /// Hashes only the chest count, which stays consistent with Equals because equal sequences
    /// always have equal counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(PlayerId, Item, Units, Cause, Chests.Count);
}

public sealed record DebtFileRead(DebtFileStatus Status, IReadOnlyList<SavedDebt> Debts);

/// <summary>What a read made of a debts file; only <see cref="Applied"/> carries debts.</summary>
public enum DebtFileStatus
{
    Missing,
    Unreadable,
    OtherVersion,
    OtherWorld,
    OtherSave,
    Applied,
}
