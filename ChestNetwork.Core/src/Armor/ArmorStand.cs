using System;
using System.Collections.Generic;
using System.Linq;

namespace ChestNetwork.Core.Armor;

/// <summary>The mode is the one fact about a stand every dialog has to agree on, and it is
/// transient like everything else here: re-derived per interaction, never stored.</summary>
public static class ArmorStandModes
{
    /// <summary>Armor in any managed slot is the whole story.</summary>
    public static ArmorStandMode Of(IEnumerable<bool> managedSlotsOccupied) =>
        (managedSlotsOccupied ?? throw new ArgumentNullException(nameof(managedSlotsOccupied)))
            .Any(occupied => occupied) ? ArmorStandMode.Swap : ArmorStandMode.Fill;

    /// <summary>A mode holds only while the stand still says what the dialog was drawn from.
    /// One dialog drives both directions, so this single check is what stops a disarm from
    /// flowing into a stale Stock, and an emptied stand from stocking a fresh arrival that no
    /// panel ever showed.</summary>
    public static bool StillHolds(ArmorStandMode chosen, IEnumerable<bool> managedSlotsOccupied) =>
        Of(managedSlotsOccupied) == chosen;
}

/// <summary>
/// A stand-for-stand exchange. The dialog trades a whole list for a whole list, which is why
/// the arithmetic lives here and not on an inventory: would the exchange fit in the player's
/// free slots.
/// </summary>
public sealed class ArmorSwapPlan : INetworkPlan
{
    internal ArmorSwapPlan(
        IReadOnlyList<KeyValuePair<ArmorSlot, ArmorPiece>> toPlayer,
        IReadOnlyList<KeyValuePair<ArmorSlot, ArmorPiece>> toStand,
        int weaponsToInventory,
        int requiredFreeSlots,
        int freeSlots)
    {
        ToPlayer = toPlayer;
        ToStand = toStand;
        WeaponsToInventory = weaponsToInventory;
        RequiredFreeSlots = requiredFreeSlots;
        // Feasibility is fixed at construction from the free slots given then.
        IsFeasible = freeSlots >= requiredFreeSlots;
    }

    public IReadOnlyList<KeyValuePair<ArmorSlot, ArmorPiece>> ToPlayer { get; }
    public IReadOnlyList<KeyValuePair<ArmorSlot, ArmorPiece>> ToStand { get; }
    public int WeaponsToInventory { get; }
    public int RequiredFreeSlots { get; }
    public bool IsFeasible { get; }

    public IReadOnlyList<string> ContainersTouched => Array.Empty<string>();
    public bool IsEmpty => ToPlayer.Count == 0 && ToStand.Count == 0 && WeaponsToInventory == 0;

    /// <remarks>An outgoing piece meets an incoming one where the slots coincide, so only the
    /// net movement needs a slot; a weapon has nowhere to land but a free one.</remarks>
    internal static int RequiredSlots(int toPlayer, int toStand, int standWeapons) =>
        Math.Max(0, toPlayer - toStand) + Math.Max(0, standWeapons);
}

/// <summary>
/// Pure placement: which supported pieces move, neither side may hold two of a slot, and
/// whether the exchange fits in the player's free slots.
/// </summary>
public sealed class ArmorSwapPlanner
{
    public ArmorSwapPlan Plan(
        IReadOnlyDictionary<ArmorSlot, ArmorPiece> stand,
        IReadOnlyDictionary<ArmorSlot, ArmorPiece> worn,
        int standWeapons,
        int freeInventorySlots,
        IEnumerable<ArmorSlot> standSlots)
    {
        // Normalised, because `standSlots` is foreign data: a duplicate would bill the
        // arithmetic for the same slot twice and let an infeasible exchange through.
        var supported = ArmorSlots.Normalize(standSlots);

        // Only supported slots move; pieces in other slots stay where they were.
        var toPlayer = Pick(stand, supported);
        var toStand = Pick(worn, supported);
        // A negative weapon count is treated as zero so it cannot offset the armor requirement.
        var weapons = Math.Max(0, standWeapons);
        var required = ArmorSwapPlan.RequiredSlots(toPlayer.Count, toStand.Count, weapons);
        return new ArmorSwapPlan(toPlayer, toStand, weapons, required, freeInventorySlots);
    }

    /// <summary>
    /// Output follows the normalised slot order, and null maps or null pieces yield nothing for
    /// that slot.
    /// </summary>
    private static List<KeyValuePair<ArmorSlot, ArmorPiece>> Pick(
        IReadOnlyDictionary<ArmorSlot, ArmorPiece> pieces, SortedSet<ArmorSlot> supported) =>
        supported.Where(slot => pieces is not null && pieces.TryGetValue(slot, out var piece) && piece is not null)
            .Select(slot => new KeyValuePair<ArmorSlot, ArmorPiece>(slot, pieces[slot]))
            .ToList();
}
