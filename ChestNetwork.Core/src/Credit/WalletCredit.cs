namespace ChestNetwork.Core.Credit
{
    /// <summary>What a wallet row holds this moment: one lent credit with whatever of it the player
    /// still has — not yet consumed, not yet returned.</summary>
    public sealed record WalletCredit(long Id, ItemKey Item, long Units);

    /// <summary>How one lent credit left the wallet: wholly or in part.</summary>
    public sealed record Consumed(long CreditId, ItemKey Item, long Units);
    /// <summary>Part of a credit given back early: what was asked and what was taken.</summary>
    public sealed record Returned(long CreditId, long Asked, long Given);
}
