using System;
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core.Internal;

namespace ChestNetwork.Core.Credit;

/// <summary>
/// Credit held for one request: units granted from chests go into a wallet,
/// single pieces pinned to their own chest slot go into a separate one.
/// </summary>
public sealed class ActionCredit
{
    public const string SourceId = "action-credit";

    private readonly CreditWallet _wallet = new();
    private readonly CreditWallet _pieces = new();
    /// <summary>
    /// Loose asks come first, then pinned pieces. Each grant answers and removes one entry.
    /// </summary>
    private readonly List<(ItemKey Item, PiecePin? Pin)> _awaited;
    /// <summary>
    /// Entries are never removed here, so a pinned credit keeps being routed to the pieces wallet
    /// after it is spent.
    /// </summary>
    private readonly Dictionary<long, PiecePin> _pinned = new();

    /// <param name="needs">Units asked for per item; needs for the same item are combined.</param>
    /// <param name="pieces">Single pieces asked for from their own chest slot. They are kept apart
    /// from <paramref name="needs"/> in their own wallet; a repeated (chest, slot) is asked for once.</param>
    public ActionCredit(long requestId, IEnumerable<CreditNeed> needs,
        IEnumerable<PiecePin>? pieces = null)
    {
        RequestId = requestId;
        // Needs with no units are dropped, and negative minimums count as zero. Example: units 3
        // and 2 with minimums -1 and 2 for one item combine to units 5, minimum 2.
        Asks = (needs ?? Enumerable.Empty<CreditNeed>())
            .Where(need => need.Units > 0)
            .GroupBy(need => need.Item)
            .Select(group => new CreditNeed(group.Key, group.Sum(need => need.Units),
                group.Sum(need => Math.Max(0, need.Minimum))))
            .OrderBy(need => need.Item.ItemId, StringComparer.Ordinal)
            .ThenBy(need => need.Item.Quality)
            .ToList();
        var seen = new HashSet<(string, int)>();
        // The first pin for a (chest, slot) wins, even if a later pin names another item.
        Pieces = (pieces ?? Enumerable.Empty<PiecePin>()).Where(pin => seen.Add((pin.Chest, pin.Slot))).ToList();
        _awaited = Asks.Select(ask => (ask.Item, (PiecePin?)null))
            .Concat(Pieces.Select(pin => (pin.Item, (PiecePin?)pin))).ToList();
    }

    public long RequestId { get; }
    public IReadOnlyList<CreditNeed> Asks { get; }
    public IReadOnlyList<PiecePin> Pieces { get; }
    public bool IsAnswered => _awaited.Count == 0;
    public long Held => _wallet.Credits.Concat(_pieces.Credits).Sum(credit => credit.Units);

    /// <summary>
    /// Units above int.MaxValue are capped so they fit an item stack.
    /// </summary>
    public ContainerSnapshot Source => new(SourceId, System.Numerics.Vector3.Zero,
        ContainerKind.Chest, _wallet.Credits
            .Select(c => new ItemStack(c.Item.ItemId, c.Item.Quality,
                (int)Math.Min(int.MaxValue, c.Units))));

    /// Pieces actually granted by their own chests; a piece still awaited or
    /// never granted is not among them.
    public IReadOnlyList<PiecePin> HeldPieces =>
        Pieces.Where(pin => _pieces.Credits.Any(c => _pinned[c.Id] == pin)).ToList();

    /// <summary>
    /// The credit wallet comes first, then one empty snapshot for each distinct chest that holds a
    /// granted piece.
    /// </summary>
    public IReadOnlyList<ContainerSnapshot> Sources
        => new[] { Source }.Concat(HeldPieces.Select(pin => pin.Chest).Distinct()
            .Select(chest => new ContainerSnapshot(chest, System.Numerics.Vector3.Zero,
                ContainerKind.Chest))).ToList();

    /// Needs per item from chest withdrawals; withdrawals from the inventory are skipped.
    /// <param name="firstUse">Withdrawals of a first use; their units per item set each
    /// need's minimum, capped at the need's units.</param>
    public static IReadOnlyList<CreditNeed> FromChests(
        IEnumerable<Withdrawal> withdrawals, IEnumerable<Withdrawal>? firstUse = null)
    {
        // Example: 8 units of first use against a need of 5 give a minimum of 5. Items with no
        // first use get 0, and first-use items with no need are dropped.
        var minimums = Grouped(firstUse).ToDictionary(need => need.Item, need => need.Units);
        return Grouped(withdrawals)
            .Select(need => need with { Minimum = minimums.TryGetValue(need.Item, out var m) ? Math.Min(m, need.Units) : 0 })
            .ToList();
    }

    private static IEnumerable<CreditNeed> Grouped(IEnumerable<Withdrawal>? withdrawals)
        => (withdrawals ?? Enumerable.Empty<Withdrawal>())
            .Where(w => !w.IsFromInventory && w.Amount > 0)
            .GroupBy(w => new ItemKey(w.ItemId, w.Quality))
            .Select(group => new CreditNeed(group.Key, group.Sum(w => w.Amount)));

    // A null Pin is a loose ask and lands in the wallet; a pinned one is a piece coming from its own chest.
    public void Granted(ItemKey item, long creditId, long units)
    {
        // The first awaited entry for the item is answered, so loose asks are filled before pinned
        // pieces of the same item. A grant for an item no longer awaited is ignored.
        var index = _awaited.FindIndex(ask => ask.Item == item);
        if (index < 0)
            return;
        var pin = _awaited[index].Pin;
        _awaited.RemoveAt(index);
        if (pin is null)
        {
            _wallet.Received(creditId, item, units);
        }
        else if (units > 0)
        {
            // A pinned grant is held as one unit whatever units says. A grant of zero still
            // answers the entry but holds nothing.
            _pinned[creditId] = pin;
            _pieces.Received(creditId, item, 1);
        }
    }

    /// Whether this piece was granted and is still held.
    public bool HoldsPiece(PiecePin pin) => HeldPieces.Contains(pin);

    /// Takes a held piece back out of its wallet as consumed; null when the
    /// session does not hold it.
    public Consumed? SpendPiece(PiecePin pin)
    {
        // A pin whose credit gives nothing back is passed over for the next credit with the same
        // pin.
        foreach (var (creditId, held) in _pinned)
            if (held == pin && _pieces.Reclaim(creditId, 1).Given == 1)
                return new Consumed(creditId, pin.Item, 1);
        return null;
    }

    // Whether a credit is still in either wallet.
    public bool Holds(long creditId) => _wallet.Credits.Any(c => c.Id == creditId)
        || _pieces.Credits.Any(c => c.Id == creditId);

    /// <summary>
    /// Only the main wallet is spent here; pieces go through SpendPiece.
    /// </summary>
    public IReadOnlyList<Consumed> Spend(ItemKey item, long units)
        => _wallet.TrySpend(new[] { (item, units) });

    // A pinned credit is reclaimed from the pieces wallet, any other from the main wallet.
    public Returned Reclaim(long creditId, long units)
        => _pinned.ContainsKey(creditId) ? _pieces.Reclaim(creditId, units) : _wallet.Reclaim(creditId, units);

    /// Empties both wallets and returns the ids of the credits they held.
    public IReadOnlyList<long> Release()
    {
        var ids = _wallet.Credits.Concat(_pieces.Credits).Select(credit => credit.Id).ToList();
        _wallet.Clear();
        _pieces.Clear();
        // Clearing the awaited list makes IsAnswered true after a release.
        _awaited.Clear();
        return ids;
    }
}

public sealed record CreditNeed(ItemKey Item, long Units, long Minimum = 0);

/// <summary>
/// Holds back up to <c>reserve</c> units of each item in a chest, taken from
/// the last stacks first. Stacks with a max stack of one are never held back.
/// </summary>
public static class ChestReserve
{
    public static IReadOnlyList<ItemStack> Usable(IEnumerable<ItemStack> items, int reserve)
    {
        var stacks = items.Where(stack => stack is not null).Select(stack => stack).ToList();
        var held = new Dictionary<ItemKey, int>();
        // Walking from the last stack takes the reserve out of the final stacks. Example: a
        // reserve of 10 over stacks of 8 and 6 holds all 6, then 4 of the 8, leaving 4 usable.
        for (var i = stacks.Count - 1; i >= 0; i--)
        {
            var key = new ItemKey(stacks[i].ItemId, stacks[i].Quality);
            held.TryGetValue(key, out var already);
            // Single-item stacks neither hold units back nor count toward the reserve. A negative
            // reserve counts as zero.
            var taken = stacks[i].MaxStack == 1 ? 0
                : Math.Max(0, Math.Min(Math.Max(0, reserve) - already, stacks[i].Amount));
            held[key] = already + taken;
            stacks[i] = stacks[i] with { Amount = stacks[i].Amount - taken };
        }
        // Stacks that the reserve emptied are dropped.
        return stacks.Where(stack => stack.Amount > 0).ToList();
    }
}
