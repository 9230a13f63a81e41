namespace ChestNetwork.Core.Credit;

/// <summary>
/// Identifies one item piece by the properties recorded for it.
/// </summary>
public sealed record PieceFingerprint(string ItemId, int Quality, float Durability,
    long CrafterId, string CrafterName, int Variant, int WorldLevel)
{
    /// <summary>
    /// Only ItemId and Quality form the key, so pieces differing in durability or crafter share it.
    /// </summary>
    public ItemKey Item => new(ItemId, Quality);
}

/// <summary>A piece pinned to a slot of a chest.</summary>
public sealed record PiecePin(string Chest, int Slot, PieceFingerprint Piece)
{
    public ItemKey Item => Piece.Item;
}
