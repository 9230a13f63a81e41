namespace ChestNetwork.Core.Credit;

/// <summary>A reclaim on a credit: whose it is, of what item, and how many units.</summary>
public sealed record Reclaim(long CreditId, long PlayerId, ItemKey Item, long Units);
