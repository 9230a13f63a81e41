using System;
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core;
using ChestNetwork.Core.Credit;

namespace ChestNetwork.Plugin.Consumption;

/// <summary>One ask for credit on an item: the units wanted, and the fewest worth being granted.</summary>
internal sealed record CreditAsk(ItemKey Item, long Units, long Minimum);

/// <summary>
/// One use paid: the credits it spent, to acknowledge to the server, and the part the inventory
/// pays, to take out of it.
/// </summary>
internal sealed record CreditSpending(IReadOnlyList<Consumed> Acknowledgments, IReadOnlyList<Withdrawal> FromInventory);

/// <summary>
/// The client's side of the credit desk: the credits the server granted this player, held between
/// uses. It works out what to ask for against the player's intent, which credits to give back once
/// they idle, and how a use is paid, from the inventory first and the credits after.
/// </summary>
internal sealed class CreditClient
{
    /// <summary>The id the held credits go by as a container.</summary>
    public const string SourceId = "credit";

    private readonly ModConfig _config;
    private readonly CreditPolicy _policy;
    private readonly CreditWallet _wallet = new();

    /// <summary>When each held credit was granted or last spent from.</summary>
    private readonly Dictionary<long, double> _lastUse = new();

    /// <summary>
    /// When each item was last asked for. An ask stands until its grant arrives; a refused or
    /// unanswered one is asked again once the policy's idle time has passed.
    /// </summary>
    private readonly Dictionary<ItemKey, double> _asked = new();

    /// <param name="policy">The credit rules; null for the default ones.</param>
    public CreditClient(ModConfig config, CreditPolicy? policy)
    {
        _config = config;
        _policy = policy ?? CreditPolicy.Default;
    }

    /// <summary>The credits held, as one container the planners and counters can draw on.</summary>
    public ContainerSnapshot Source => new(SourceId, System.Numerics.Vector3.Zero, ContainerKind.Chest,
        _wallet.Credits.Select(credit => new ItemStack(credit.Item.ItemId, credit.Item.Quality,
            (int)Math.Min(int.MaxValue, credit.Units))));

    /// <summary>
    /// Pays <paramref name="needs"/> from the inventory first and the credits after; null, with
    /// nothing spent, when the two together fall short.
    /// </summary>
    public CreditSpending? Spend(IReadOnlyList<Requirement> needs, IReadOnlyList<ItemStack> inventory, double now)
    {
        PlanResult planned = new ConsumptionPlanner(_config).Plan(needs, inventory, new[] { Source });
        if (!planned.IsSuccess) return null;
        IReadOnlyList<Withdrawal> withdrawals = planned.Plan!.Withdrawals;
        IReadOnlyList<Consumed>? spent = _wallet.TrySpend(withdrawals.Where(w => !w.IsFromInventory)
            .Select(w => (new ItemKey(w.ItemId, w.Quality), w.Amount)));
        if (spent is null) return null;
        foreach (Consumed used in spent) _lastUse[used.CreditId] = now;
        return new CreditSpending(spent, withdrawals.Where(w => w.IsFromInventory).ToList());
    }

    /// <summary>
    /// The credits to give back: those idle for the policy's time whose item the intent does not
    /// need beyond the inventory. They leave the wallet here.
    /// </summary>
    public IReadOnlyList<long> ToRelease(IReadOnlyList<Requirement> intent, IReadOnlyList<ItemStack> inventory, double now)
    {
        ResourceCount carried = new ResourceCounter(_config).Count(inventory);
        HashSet<string> wanted = new(Demands(intent).Where(need => Shortfall(need, carried) > 0).Select(need => need.ItemId));
        List<long> released = _wallet.Credits
            .Where(credit => !wanted.Contains(credit.Item.ItemId) && _policy.Expired(LastUse(credit.Id, now), now))
            .Select(credit => credit.Id).ToList();
        foreach (long id in released) _wallet.Release(id);
        // Credits spent out leave their use times behind; only the wallet's own are kept.
        foreach (long id in _lastUse.Keys.Where(id => _wallet.Credits.All(credit => credit.Id != id)).ToList())
            _lastUse.Remove(id);
        return released;
    }

    /// <summary>
    /// What to ask for so the next use is paid: for each need the inventory does not cover and the
    /// credits cover at most once, the policy's uses of it from what the chests hold, and at least
    /// what the next use still lacks. Nothing is asked twice while an ask stands.
    /// </summary>
    public IReadOnlyList<CreditAsk> ToAsk(IReadOnlyList<Requirement> intent, IReadOnlyList<ItemStack> inventory,
        IReadOnlyList<ContainerSnapshot> chests, double now)
    {
        ResourceCount carried = new ResourceCounter(_config).Count(inventory);
        ResourceCount held = new ResourceCounter(_config).Count(null, new[] { Source });
        ResourceCount stock = new ResourceCounter(_config).Count(null, chests);
        List<CreditAsk> asks = new();
        foreach (Requirement need in Demands(intent))
        {
            long perUse = Shortfall(need, carried);
            long inHand = held.GetAvailable(need);
            // More than one use in hand needs nothing yet; one use or less is topped up.
            if (perUse <= 0 || inHand > perUse) continue;
            // A quality the need names is asked as such; otherwise the quality the chests hold most of.
            ItemKey item = need.Quality is { } quality
                ? new ItemKey(need.ItemId, quality)
                : stock.ByItemAndQuality.Where(entry => entry.Key.ItemId == need.ItemId && entry.Value > 0)
                    .OrderByDescending(entry => entry.Value).Select(entry => entry.Key).FirstOrDefault();
            long minimum = perUse - inHand;
            if (item.ItemId is null || stock.GetTotal(item.ItemId, item.Quality) < Math.Max(1, minimum)) continue;
            if (_asked.TryGetValue(item, out double askedAt) && !_policy.Expired(askedAt, now)) continue;
            _asked[item] = now;
            asks.Add(new CreditAsk(item, Math.Max(minimum, _policy.Request(perUse) - inHand), minimum));
        }
        return asks;
    }

    /// <summary>A grant from the server; zero units is a refusal, which leaves its ask standing.</summary>
    public void Granted(long creditId, ItemKey item, long units, double now)
    {
        if (units <= 0) return;
        _asked.Remove(item);
        _wallet.Received(creditId, item, units);
        _lastUse[creditId] = now;
    }

    /// <summary>Gives back what the server reclaims of a held credit, as much of it as is left.</summary>
    public Returned Reclaimed(long creditId, long units) => _wallet.Reclaim(creditId, units);

    /// <summary>The intent with the needs for the same item and quality taken together.</summary>
    private static IEnumerable<Requirement> Demands(IEnumerable<Requirement> intent) =>
        intent.GroupBy(need => (need.ItemId, need.Quality))
            .Select(group => new Requirement(group.Key.ItemId, group.Sum(need => need.Amount), group.Key.Quality));

    private static long Shortfall(Requirement need, ResourceCount carried) => need.Amount - carried.GetAvailable(need);

    /// <summary>A credit not yet timed starts its idle time now.</summary>
    private double LastUse(long creditId, double now) =>
        _lastUse.TryGetValue(creditId, out double last) ? last : (_lastUse[creditId] = now);
}
