namespace ChestNetwork.Core.Armor;

/// <summary>One armor item standing in storage or in the player's inventory.</summary>
/// <remarks>
/// A record of ids, a slot type and a few values, no game object in it. The
/// set key and tier are not stored: they are resolved from this piece.
/// </remarks>
public sealed record ArmorPiece(
    string? ContainerId,
    int Slot,
    string PrefabName,
    string ItemId,
    int Quality,
    ArmorSlot SlotType,
    string? SetName = null,
    double Armor = 0,
    bool IsEquipped = false)
{
    /// <summary>Whether another piece is the same item at the same quality.</summary>
    public bool IsSameItemAs(ArmorPiece other)
        => PrefabName == other.PrefabName && Quality == other.Quality;
}
