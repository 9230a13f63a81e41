namespace ChestNetwork.Core.Credit;

/// <summary>
/// One credit granted to a player: the item, how much of it is still theirs, and the
/// chests it was granted against.
/// </summary>
public sealed record CreditLine(
    long Id, long PlayerId, ItemKey Item, long Remaining,
    IReadOnlyList<string> Chests, long Reclaiming = 0);
