/*
 * Keeps credits keyed by id, each holding some units of one item, in a sorted dictionary that
 * every method reads or changes. Balances sum all credits for an item. Spending first checks every
 * need against those balances, then draws credits in ascending id order, shrinking or removing
 * each through Take.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ChestNetwork.Core.Credit;

public sealed class CreditWallet
{
    public IReadOnlyList<WalletCredit> Credits => _credits.Values.ToList();

    public long Balance(ItemKey item) => _credits.Values.Where(c => c.Item == item).Sum(c => c.Units);

    public void Received(long creditId, ItemKey item, long units)
    {
        if (units < 1L)
        {
            return;
        }
        // A credit arriving with an id already held replaces it instead of adding to it.
        _credits[creditId] = new WalletCredit(creditId, item, units);
    }

    /// <summary>
    /// Returns null and changes nothing when any item falls short. Repeated needs for one item are
    /// summed first and served in first-seen order.
    /// </summary>
    public IReadOnlyList<Consumed>? TrySpend(IEnumerable<(ItemKey Item, long Units)> needs)
    {
        Dictionary<ItemKey, long> wanted = [];
        List<ItemKey> order = [];
        foreach ((ItemKey item, long units) in needs)
        {
            if (units <= 0L)
            {
                continue;
            }
            if (!wanted.ContainsKey(item))
            {
                order.Add(item);
                wanted[item] = 0L;
            }
            wanted[item] += units;
        }
        if (order.Any(item => Balance(item) < wanted[item]))
        {
            return null;
        }
        List<Consumed> taken = [];
        foreach (ItemKey item in order)
        {
            long left = wanted[item];
            // The copy lets Take change the dictionary during the loop. Example: needing 5 against
            // credits of 3 and 4 takes 3, then 2, leaving 2.
            foreach (WalletCredit credit in _credits.Values.Where(c => c.Item == item).ToList())
            {
                long units = Math.Min(left, credit.Units);
                Take(credit, units);
                taken.Add(new Consumed(credit.Id, item, units));
                left -= units;
                if (left == 0L)
                {
                    break;
                }
            }
        }
        return taken;
    }

    public Returned Reclaim(long creditId, long asked)
    {
        if (!_credits.TryGetValue(creditId, out WalletCredit credit))
        {
            return new Returned(creditId, asked, 0L);
        }
        // Clamps the request to between zero and what the credit holds. Asking 10 of 4 takes 4 and
        // removes the credit.
        long units = Math.Min(Math.Max(0L, asked), credit.Units);
        Take(credit, units);
        return new Returned(creditId, asked, units);
    }

    public bool Release(long creditId) => _credits.Remove(creditId);

    public void Clear() => _credits.Clear();

    public bool NeedsRefill(ItemKey item, long perUse) => Balance(item) <= perUse;

    private void Take(WalletCredit credit, long units)
    {
        // A credit is removed rather than kept at zero.
        if (credit.Units - units > 0L)
        {
            _credits[credit.Id] = credit with { Units = credit.Units - units };
        }
        else
        {
            _credits.Remove(credit.Id);
        }
    }

    private readonly SortedDictionary<long, WalletCredit> _credits = [];
}
