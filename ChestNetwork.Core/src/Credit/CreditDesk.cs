namespace ChestNetwork.Core.Credit;

/// <summary>
/// The host's side of the credit exchange: grants, acknowledgements, answers and releases,
/// each checked against the player that holds the credit before it reaches the ledger.
/// </summary>
public sealed class CreditDesk
{
    public void ChestIs(string chestId, IEnumerable<ItemStack> items) => Ledger.SetChest(chestId, items);

    public void ChestLeft(string chestId, bool away = false, DebtCause cause = DebtCause.Unexpected) =>
        Ledger.RemoveChest(chestId, away, cause);

    public CreditLine Ask(long playerId, ItemKey item, long units,
        IReadOnlyList<string> network, long minimum = 0)
    {
        // What the player already holds of this item, which the policy cap takes into account.
        var held = Ledger.Credits.Where(c => c.PlayerId == playerId && c.Item == item).Sum(c => c.Remaining);
        // Distinct keeps a chest listed twice from counting its room twice.
        var room = network.Distinct().Sum(chest => Ledger.Assignable(item, chest));
        // Never more than asked, with the policy cap raised to the minimum: units 10, cap 3,
        // minimum 5 asks for 5.
        var granted = Ledger.Grant(playerId, item,
            Math.Min(units, Math.Max(CreditPolicy.Default.Cap(room, held), minimum)), network);
        // A grant that falls short of the minimum is handed back rather than kept.
        if (granted != null && granted.Remaining < minimum)
        {
            Ledger.Release(granted.Id);
            return null;
        }
        return granted;
    }

    /// <summary>
    /// A fetch that takes exactly what it names, or, given a <paramref name="cap"/>, what the
    /// cap allows of the network's room but never less than <paramref name="minimum"/>.
    /// </summary>
    public CreditLine AskExact(long playerId, ItemKey item, long units,
        IReadOnlyList<string> network, long minimum = 0, ActionCreditCap cap = null) =>
        Ledger.Grant(playerId, item, cap == null ? units : Math.Min(units, Math.Max(minimum,
            cap.Of(network.Distinct().Sum(chest => Ledger.Assignable(item, chest))))), network);

    /// <summary>
    /// One piece put down on <paramref name="pin"/>. Granted when the host found the same
    /// piece, the pinned chest is one of the network's, and no live pin holds that slot.
    /// </summary>
    public CreditLine AskPiece(long playerId, PiecePin pin, PieceFingerprint found,
        IReadOnlyList<string> network)
    {
        // Pins whose credit is gone are dropped first, so a released credit no longer blocks its
        // slot.
        foreach (var stale in _pins.Keys.Where(id => !Ledger.Credits.Any(c => c.Id == id)).ToList())
            _pins.Remove(stale);
        if (pin.Piece != found || !network.Contains(pin.Chest)
            || _pins.Values.Any(p => p.Chest == pin.Chest && p.Slot == pin.Slot)) return null;
        // Pinned only once granted.
        var credit = Ledger.Grant(playerId, pin.Item, 1, new[] { pin.Chest });
        if (credit != null) _pins.Add(credit.Id, pin);
        return credit;
    }

    /// <summary>
    /// A pin whose credit has left the ledger reads as null even before the next AskPiece prunes
    /// it.
    /// </summary>
    public PiecePin PinOf(long creditId) =>
        _pins.TryGetValue(creditId, out var pin) && Ledger.Credits.Any(c => c.Id == creditId)
            ? pin : null;

    /// <summary>
    /// Planned withdrawals handed over: each part is granted against the chest it left and
    /// consumed at once.
    /// </summary>
    public IReadOnlyList<Withdrawn> Take(long holderId, IEnumerable<Withdrawal> planned)
    {
        var taken = new List<Withdrawn>();
        foreach (var share in planned)
        {
            var chest = share.ContainerId;
            // A withdrawal without a container has no chest to grant against and is skipped.
            if (chest == null) continue;
            var item = new ItemKey(share.ItemId, share.Quality);
            var granted = Ledger.Grant(holderId, item, share.Amount, new[] { chest });
            if (granted != null)
                taken.AddRange(Ledger.Consume(granted.Id, granted.Remaining).Withdrawals);
        }
        return taken;
    }

    /// <summary>A fetch the player finished, consumed when the player holds the credit.</summary>
    public ConsumeResult Acknowledge(long playerId, long creditId, long units) =>
        Holds(playerId, creditId)
            ? Ledger.Consume(creditId, units)
            : new ConsumeResult(Array.Empty<Withdrawn>(), units, false, DebtCause.Unexpected);

    /// <summary>A consumption that never completed, against what the player returned.</summary>
    public void Answer(long playerId, Returned returned)
    {
        if (Holds(playerId, returned.CreditId))
            Ledger.Returned(returned.CreditId, returned.Asked, returned.Given);
    }

    public bool Release(long playerId, long creditId) =>
        Holds(playerId, creditId) && Ledger.Release(creditId);

    public int Disconnected(long playerId) => Ledger.ReleaseAll(playerId);

    public IReadOnlyList<Withdrawn> SettleDebts() => Ledger.SettleDebts();

    public IReadOnlyList<CreditDebt> WriteOffDebts() => Ledger.WriteOffDebts();

    public IReadOnlyList<Reclaim> Reclaims() => Ledger.Reclaims();

    public CreditLedger Ledger { get; } = new();

    /// <summary>
    /// Acknowledge, Answer and Release act only on a credit this player holds; another player's
    /// credit id leaves the ledger untouched.
    /// </summary>
    private bool Holds(long playerId, long creditId) =>
        Ledger.Credits.Any(c => c.Id == creditId && c.PlayerId == playerId);

    /// <summary>What each piece credit was pinned to, by credit id.</summary>
    private readonly Dictionary<long, PiecePin> _pins = new();
}
