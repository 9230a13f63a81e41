namespace ChestNetwork.Core.Credit;

/// <summary>
/// A pending opening of one chest: the chest, who asked for it, the player it is for and
/// since when it has waited.
/// </summary>
public sealed record PendingOpening(string Chest, long Requester, long PlayerId, double Since);
