using System;
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core.Internal;

namespace ChestNetwork.Core.Credit
{
    /// <summary>
    ///     What we owe and what the chests we enrolled hold — paired so a player is never short because someone
    ///     emptied the chest their credit is drawn on. Pure data and arithmetic: no game types.
    /// </summary>
    /// <remarks>
    ///     Chests that are leaving give up their items first, and what a credit cannot cover becomes a debt tied to
    ///     its chests, settled once they hold the items again.
    /// </remarks>
    public sealed class CreditLedger
    {
        private readonly Dictionary<string, Dictionary<ItemKey, long>> _chests = new Dictionary<string, Dictionary<ItemKey, long>>(StringComparer.Ordinal);
        private readonly SortedDictionary<long, CreditLine> _credits = new SortedDictionary<long, CreditLine>();
        private readonly List<CreditDebt> _debts = new List<CreditDebt>();
        private readonly HashSet<string> _leaving = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _away = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, DebtCause> _departed = new Dictionary<string, DebtCause>(StringComparer.Ordinal);
        private readonly Dictionary<long, HashSet<string>> _reclaimedFor = new Dictionary<long, HashSet<string>>();
        private readonly Dictionary<string, DebtCause> _crossed = new Dictionary<string, DebtCause>(StringComparer.Ordinal);
        private readonly Dictionary<long, DebtCause> _reclaimCause = new Dictionary<long, DebtCause>();
        private long _nextId = 1;

        /// <summary>
        /// Both properties return copies, so callers cannot change the ledger through them. Credits
        /// come out in id order.
        /// </summary>
        public IReadOnlyList<CreditLine> Credits => _credits.Values.ToList();
        public IReadOnlyList<CreditDebt> Debts => _debts.ToList();

        /// <summary>
        ///     Replaces what the ledger believes a chest holds — called before everything that asks a question or
        ///     reconciles a debt, so the answers reflect the game as it is rather than as it was when the chest joined.
        /// </summary>
        public void SetChest(string chestId, IEnumerable<ItemStack> items)
        {
            // Item counts are longs, so large chest totals do not overflow an int.
            var stock = new Dictionary<ItemKey, long>();
            foreach (var stack in items ?? Enumerable.Empty<ItemStack>())
            {
                // Null stacks, stacks without an id and stacks of less than one item are ignored.
                // Stacks of the same item and quality are added together.
                if (stack == null || string.IsNullOrEmpty(stack.ItemId) || stack.Amount < 1) continue;

                var key = new ItemKey(stack.ItemId, stack.Quality);
                stock.TryGetValue(key, out var count);
                stock[key] = count + stack.Amount;
            }

            // The stock is replaced, not merged. A leaving mark is left as it is, so a refreshed
            // chest still does not back new credits.
            _chests[chestId] = stock;
            _away.Remove(chestId);
            // A departure that a reclaim still waits on is kept, so the reason survives the chest
            // coming back.
            ForgetDeparture(chestId);
        }

        /// <summary>
        ///     What a chest holds, whether or not a credit leans on it. This is the chest's real stock — what it
        ///     physically holds — and it is what it pays out from.
        /// </summary>
        public long StockOf(ItemKey item, string chestId) =>
            _chests.TryGetValue(chestId, out var stock) && stock.TryGetValue(item, out var count) ? count : 0;

        /// <summary>
        ///     What a chest may still promise: nothing once it is leaving, otherwise what it holds.
        /// </summary>
        public long Assignable(ItemKey item, string chestId) =>
            _leaving.Contains(chestId) ? 0 : StockOf(item, chestId);

        /// <summary>
        ///     Drops a chest that no longer answers. <paramref name="away" /> marks it as coming back, which keeps the
        ///     debts tied to it from being written off.
        /// </summary>
        /// <remarks>
        ///     <paramref name="cause" /> is remembered for the chest and reported the next time a credit or debt that
        ///     draws on it runs short, rather than when it's recorded.
        /// </remarks>
        public void RemoveChest(string chestId, bool away = false, DebtCause cause = DebtCause.Unexpected)
        {
            _chests.Remove(chestId);
            // A removed chest is no longer leaving. Its cause overwrites any earlier one until it
            // is forgotten.
            _leaving.Remove(chestId);
            _departed[chestId] = cause;

            // Without the away mark, WriteOffDebts will clear debts tied only to this chest.
            if (away) _away.Add(chestId);
            else _away.Remove(chestId);
        }

        /// <summary>
        ///     Marks a chest as leaving. It no longer backs new credits, and credits drawn on it are reclaimed from
        ///     whatever else holds the items. Returns whether the chest is known and was not already leaving.
        /// </summary>
        public bool Leaving(string chestId) => _chests.ContainsKey(chestId) && _leaving.Add(chestId);

        /// <summary>Takes a leaving mark back off a chest.</summary>
        public void Stays(string chestId) => _leaving.Remove(chestId);

        /// <summary>Whether a credit that is being reclaimed still draws on this chest or is being reclaimed from it.</summary>
        public bool AwaitsReclaim(string chestId) =>
            _credits.Values.Any(c => c.Reclaiming > 0 &&
                                     (c.Chests.Contains(chestId, StringComparer.Ordinal) ||
                                      ReclaimedFor(c.Id).Contains(chestId, StringComparer.Ordinal)));

        /// <summary>
        ///     Whether this chest is tied up between a player and the network, and so may not leave them. That is every
        ///     chest a credit still draws on, and every chest a debt is tied to, because a debt is nothing but a credit
        ///     that ran out: the chest still wants its items back from what was drawn out of it.
        /// </summary>
        public bool Engages(string chestId) =>
            _credits.Values.Any(c => c.Chests.Contains(chestId, StringComparer.Ordinal)) ||
            _debts.Any(d => d.Chests.Contains(chestId, StringComparer.Ordinal));

        /// <summary>What <paramref name="item" /> is available to the owner of <paramref name="chests" />.</summary>
        /// <remarks>
        ///     Available, not unshared. A credit is made of other players' items, so counting only what nothing else
        ///     holds a claim on would answer zero to everyone but whoever holds every chest.
        /// </remarks>
        public long Available(ItemKey item, IEnumerable<string> chests) =>
            Grantable(item, Distinct(chests), long.MaxValue);

        /// <summary>
        ///     Opens a credit of up to <paramref name="amount" />, limited to what the lender's chests can cover.
        ///     Returns <c>null</c> when there is nothing to lend.
        /// </summary>
        public CreditLine Grant(long playerId, ItemKey item, long amount, IEnumerable<string> chests)
        {
            var set = Distinct(chests);
            var granted = Grantable(item, set, amount);
            if (granted <= 0) return null;

            // Ids start at 1 and only increase, so _credits keeps credits in grant order. Reclaims
            // adds them to the assignment in that order.
            var line = new CreditLine(_nextId++, playerId, item, granted, set);
            _credits.Add(line.Id, line);
            return line;
        }

        /// <summary>
        ///     Spends against a credit, taking from its own chests. Without that the network's shortage lands on
        ///     whoever happens to be looking, and they end up talking to a stranger.
        /// </summary>
        public ConsumeResult Consume(long creditId, long amount)
        {
            // Nothing is taken. The result still reports whether the credit exists.
            if (amount < 1) return new ConsumeResult(Array.Empty<Withdrawn>(), 0, _credits.ContainsKey(creditId), DebtCause.Unexpected);
            if (!_credits.TryGetValue(creditId, out var line))
                return new ConsumeResult(Array.Empty<Withdrawn>(), amount, false, DebtCause.Unexpected);

            // Never takes more than the credit has left. What is asked beyond it is neither given
            // nor owed.
            var taken = Math.Min(amount, line.Remaining);
            var remaining = line.Remaining - taken;

            // Every chest this credit has taken from, however long ago — what is missing is not always the ones a
            // reclaim was still waiting on, and the reply must be able to say where everything went.
            var cause = MostTelling(
                CauseOf(line.Chests.Concat(ReclaimedFor(line.Id))),
                line.Reclaiming > 0 && _reclaimCause.TryGetValue(creditId, out var cutShort) ? cutShort : DebtCause.Unexpected);
            // What is taken while the credit is being reclaimed marks the chests it came out of with the same cause,
            // so a credit drawing on them later reads it too.
            var crossing = Math.Min(taken, line.Reclaiming) > 0 ? cause : DebtCause.Unexpected;

            if (remaining > 0)
            {
                // Reclaiming may not exceed what remains of the credit.
                _credits[creditId] = line with { Remaining = remaining, Reclaiming = Math.Min(line.Reclaiming, remaining) };
            }
            else
            {
                _credits.Remove(creditId);
            }

            // Runs after the credit has been shrunk or removed, so Withdraw protects only what is
            // left of this credit and not the units being taken now.
            var given = Withdraw(line.Item, taken, line.Chests);

            if (crossing != DebtCause.Unexpected)
            {
                foreach (var withdrawn in given)
                {
                    _crossed[withdrawn.Chest] = MostTelling(crossing,
                        _crossed.TryGetValue(withdrawn.Chest, out var recorded) ? recorded : DebtCause.Unexpected);
                }
            }

            // Counted against what the credit could cover, not the amount asked, so only the
            // credit's own shortfall is owed. Example: Remaining 5, asked 8, and the chests give 3,
            // so unmet is 2.
            var unmet = taken - given.Sum(w => w.Units);

            if (unmet <= 0) return new ConsumeResult(given, unmet, true, DebtCause.Unexpected);

            // What the credit could not cover is owed, and tied to the same chests so returning them settles it. A
            // debt exists only because this credit had run out, and what emptied it is what is being owed for.
            _debts.Add(new CreditDebt(line.PlayerId, line.Item, unmet, line.Chests, cause));

            return new ConsumeResult(given, unmet, true, cause);
        }

        /// <summary>
        ///     Works out which credits the chests they draw on can no longer cover — because chests are leaving or
        ///     have been emptied — and marks the shortfall of each as being reclaimed.
        /// </summary>
        /// <remarks>
        ///     Debts and credits on the same item are weighed in one assignment rather than each against a pool of
        ///     its own, so a chest shared by several claims is not counted twice.
        /// </remarks>
        public IReadOnlyList<Reclaim> Reclaims()
        {
            Prune();

            var reclaims = new List<Reclaim>();

            // Everyone holding an item takes part together, not one credit at a time — whatever one of them
            // doesn't need another's is free to take, and putting one first would hand it the shortfall of a
            // credit it has no way to meet while another is left holding more than it needs.
            foreach (var item in _credits.Values.Select(c => c.Item).Distinct().OrderBy(i => i.ItemId, StringComparer.Ordinal).ThenBy(i => i.Quality).ToList())
            {
                var sources = new Sources(this, item);
                var layers = new List<(long Amount, IReadOnlyList<int> Sources)>();
                var served = 0L;

                // What the debts need keeps its chests, and takes what the chests can give before the credits do.
                foreach (var debt in _debts.Where(d => d.Item == item))
                {
                    layers.Add((debt.Units, sources.IndexesOf(debt.Chests)));
                    // Recomputed after each debt, so served ends as what all debts together can
                    // take before any credit is added.
                    served = MaxAssignment.Total(layers, sources.Supplies);
                }

                // Copied to a list because the loop writes lines back into _credits, and a
                // SortedDictionary cannot be changed while it is being enumerated.
                foreach (var line in _credits.Values.Where(c => c.Item == item).ToList())
                {
                    // What a credit has already asked for back was already sent out to reach them, so it stops
                    // counting against the chest and is not sent out a second time.
                    var held = line.Remaining - line.Reclaiming;
                    layers.Add((held, sources.IndexesOf(line.Chests)));

                    // Measured with the credit in the assignment, because what it holds depends on what the others
                    // already take.
                    var withHeld = MaxAssignment.Total(layers, sources.Supplies);
                    // The shortfall is what the credit adds to the total served, compared with
                    // what it holds. Example: a chest holds 10, and a debt of 4 on it makes served
                    // 4. A credit holding 8 on the same chest raises the total to 10, adding 6, so
                    // 2 is marked as reclaiming.
                    var shortfall = held - (withHeld - served);
                    served = withHeld;

                    if (shortfall <= 0) continue;

                    reclaims.Add(new Reclaim(line.Id, line.PlayerId, item, shortfall));
                    _credits[line.Id] = line with { Reclaiming = line.Reclaiming + shortfall };

                    // Every chest that is leaving is recorded as one this credit is being reclaimed from.
                    if (!_reclaimedFor.TryGetValue(line.Id, out var reclaimed))
                    {
                        reclaimed = new HashSet<string>(StringComparer.Ordinal);
                        _reclaimedFor.Add(line.Id, reclaimed);
                    }

                    reclaimed.UnionWith(_leaving);

                    // A departure can sit further along, in a chest joined to this credit's chests through another
                    // debt or credit on the same item.
                    var cause = DeparturesAround(item, line.Chests);
                    _reclaimCause[line.Id] = _reclaimCause.TryGetValue(line.Id, out var recorded)
                        ? MostTelling(recorded, cause)
                        : cause;
                }
            }

            return reclaims;
        }

        /// <summary>Records what a reclaiming pull brought back, so the player can take those items out at once.</summary>
        /// <remarks>
        ///     A credit is over once what came back covers all that remains of it. What came back is capped at what
        ///     the credit can still have: the chests pulling it out may hold more than they owe it.
        /// </remarks>
        public void Returned(long creditId, long asked, long given)
        {
            if (!_credits.TryGetValue(creditId, out var line)) return;

            // given is held between 0 and Remaining, and Reclaiming drops by what was asked, never
            // below 0 or above what remains. Example: Remaining 10, Reclaiming 4, asked 4 and
            // given 3 leaves Remaining 7 and Reclaiming 0. A given of 10 or more ends the credit.
            var remaining = line.Remaining - Math.Min(Math.Max(0, given), line.Remaining);

            if (remaining <= 0)
            {
                _credits.Remove(creditId);
            }
            else
            {
                _credits[creditId] = line with
                {
                    Remaining = remaining,
                    Reclaiming = Math.Min(remaining, Math.Max(0, line.Reclaiming - Math.Max(0, asked))),
                };
            }
        }

        /// <summary>
        ///     Takes what each debt is owed back out of the chests it is tied to, as far as they now hold it, and
        ///     reduces or clears the debt by what was taken.
        /// </summary>
        public IReadOnlyList<Withdrawn> SettleDebts()
        {
            var settled = new List<Withdrawn>();

            for (var i = 0; i < _debts.Count; i++)
            {
                var debt = _debts[i];
                // The debt is zeroed while its own withdrawal runs. Withdraw weighs every recorded
                // debt as a claim to protect, and without this the debt would hold back the very
                // stock it is trying to take, so the first two passes would refuse it. The line
                // after it puts back whatever was not taken.
                _debts[i] = debt with { Units = 0 };
                var taken = Withdraw(debt.Item, debt.Units, debt.Chests);
                settled.AddRange(taken);
                _debts[i] = debt with { Units = debt.Units - taken.Sum(w => w.Units) };
            }

            _debts.RemoveAll(d => d.Units <= 0);
            return settled;
        }

        /// <summary>
        ///     Clears the debts none of whose chests is known to be away, and reports them so the log can say that
        ///     debts were written off rather than saying nothing.
        /// </summary>
        public IReadOnlyList<CreditDebt> WriteOffDebts()
        {
            // Only the away mark keeps a debt. A debt whose chests are all present is cleared as
            // well.
            var removed = _debts.Where(d => !d.Chests.Any(_away.Contains)).ToList();
            _debts.RemoveAll(d => !d.Chests.Any(_away.Contains));
            return removed;
        }

        /// <summary>
        ///     Puts back a debt as a saved world recorded it. A chest it names that is not known yet is marked away,
        ///     so the debt is not written off before the chest returns.
        /// </summary>
        public void Restore(CreditDebt debt)
        {
            // An empty or negative debt is dropped. Its chests are deduplicated like any other
            // set.
            if (debt.Units < 1) return;

            var set = Distinct(debt.Chests);

            foreach (var chest in set.Where(chest => !_chests.ContainsKey(chest)))
                _away.Add(chest);

            _debts.Add(debt with { Chests = set, Restored = true });
        }

        /// <summary>Removes one credit by id (what a player sees); returns whether it existed.</summary>
        public bool Release(long creditId) => _credits.Remove(creditId);

        /// <summary>Removes every credit a player has (what they can reach from their end). Returns how many.</summary>
        public int ReleaseAll(long playerId)
        {
            var released = _credits.Values.Where(c => c.PlayerId == playerId).Select(c => c.Id).ToList();
            foreach (var id in released) _credits.Remove(id);
            return released.Count;
        }

        /// <summary>
        ///     How much can be lent against <paramref name="item" /> without anyone being short. What is promised by
        ///     active credits and recorded debts counts against the chests involved — only what is left over is lent,
        ///     which is what stops two players being lent the same items.
        /// </summary>
        private long Grantable(ItemKey item, IReadOnlyList<string> set, long amount)
        {
            var sources = new Sources(this, item);
            var layers = new List<(long Amount, IReadOnlyList<int> Sources)>();

            foreach (var (Units, Chests) in _debts.Where(d => d.Item == item).Select(d => (d.Units, d.Chests))
                         .Concat(_credits.Values.Where(c => c.Item == item).Select(c => (c.Remaining, c.Chests))))
            {
                layers.Add((Units, sources.IndexesOf(Chests)));
            }

            var before = MaxAssignment.Total(layers, sources.Supplies);
            layers.Add((amount, sources.IndexesOf(set)));
            // The difference is what the new claim adds once every existing debt and credit has
            // been served. Example: a chest can promise 10 and a credit holds 6 on it, so before
            // is 6. Asking for 8 lifts the total to 10, so 4 is granted.
            return MaxAssignment.Total(layers, sources.Supplies) - before;
        }

        /// <summary>What the most telling of these departures was — the one that leaves the least room to guess why.</summary>
        private DebtCause CauseOf(IEnumerable<string> chests)
        {
            var cause = DebtCause.Unexpected;

            foreach (var chest in chests)
            {
                if (_departed.TryGetValue(chest, out var left)) cause = MostTelling(cause, left);
                if (_crossed.TryGetValue(chest, out var crossed)) cause = MostTelling(cause, crossed);
            }

            return cause;
        }

        /// <summary>
        ///     The most telling departure among these chests and every chest joined to them through a debt or credit
        ///     on the same item.
        /// </summary>
        private DebtCause DeparturesAround(ItemKey item, IEnumerable<string> chests)
        {
            var reached = new HashSet<string>(chests, StringComparer.Ordinal);
            var through = _debts.Where(d => d.Item == item).Select(d => d.Chests)
                .Concat(_credits.Values.Where(c => c.Item == item).Select(c => c.Chests))
                .ToList();

            IReadOnlyList<string> set;
            while ((set = through.Find(set => set.Any(reached.Contains))) != null)
            {
                reached.UnionWith(set);
                through.Remove(set);
            }

            var cause = DebtCause.Unexpected;
            foreach (var chest in reached)
                cause = _departed.TryGetValue(chest, out var left) ? MostTelling(cause, left) : cause;
            return cause;
        }

        /// <summary>
        /// The higher enum value wins, so the declaration order of DebtCause ranks how telling a
        /// cause is. Unexpected is used throughout as "no cause yet".
        /// </summary>
        private static DebtCause MostTelling(DebtCause one, DebtCause other) =>
            (DebtCause)Math.Max((int)one, (int)other);

        /// <summary>What a reclaim has been asking this credit back from, wherever it was asked.</summary>
        private IEnumerable<string> ReclaimedFor(long creditId) =>
            _reclaimedFor.TryGetValue(creditId, out var chests) ? chests : Enumerable.Empty<string>();

        /// <summary>Forgets what a credit has been reclaiming once there is nothing left to reclaim, and a departure once no credit still turns on it.</summary>
        private void Prune()
        {
            // The reclaim records are cleared first, because AwaitsReclaim and ForgetDeparture
            // below read them, and a stale record would keep a departure alive.
            foreach (var id in _reclaimedFor.Keys.Where(id => !_credits.TryGetValue(id, out var c) || c.Reclaiming <= 0).ToList())
                _reclaimedFor.Remove(id);
            foreach (var id in _reclaimCause.Keys.Where(id => !_credits.TryGetValue(id, out var c) || c.Reclaiming <= 0).ToList())
                _reclaimCause.Remove(id);

            // A departure says why a credit came up short, and is kept only while a credit or debt still draws on
            // the chest.
            foreach (var chest in _departed.Keys.Concat(_crossed.Keys).Where(c => !Engages(c)).ToList())
            {
                _departed.Remove(chest);
                _crossed.Remove(chest);
            }

            // A chest the ledger can read again is no longer departed, unless a reclaim still waits on it.
            foreach (var chest in _departed.Keys.Where(_chests.ContainsKey).ToList()) ForgetDeparture(chest);
        }

        /// <summary>Forgets why a chest departed, unless a credit being reclaimed still waits on it.</summary>
        private void ForgetDeparture(string chestId)
        {
            if (!AwaitsReclaim(chestId)) _departed.Remove(chestId);
        }

        /// <summary>
        ///     A bookkeeping account for the duration of an assignment: the chests' levels, which the withdrawal
        ///     then walks down as items come out. Sources are added as they are met, so a debt whose chest no
        ///     longer exists has one to refer to like any other, and so the same chest is never weighed twice.
        /// </summary>
        private sealed class Sources
        {
            private readonly CreditLedger _ledger;
            private readonly ItemKey _item;
            private readonly bool _physical;
            private readonly Dictionary<string, int> _indexes = new Dictionary<string, int>(StringComparer.Ordinal);
            public List<long> Supplies { get; } = new List<long>();

            /// <summary>
            ///     <paramref name="physical" /> measures what a chest holds rather than what a credit may promise,
            ///     which is the question a withdrawal asks — a chest pulling out still holds its items.
            /// </summary>
            public Sources(CreditLedger ledger, ItemKey item, bool physical = false)
            {
                _ledger = ledger;
                _item = item;
                _physical = physical;
            }

            public List<int> IndexesOf(IEnumerable<string> chests)
            {
                var indexes = new List<int>();

                foreach (var chest in chests)
                {
                    if (!_indexes.TryGetValue(chest, out var index))
                    {
                        index = Supplies.Count;
                        _indexes.Add(chest, index);
                        // A chest the ledger does not know supplies 0, yet still gets an index, so
                        // a claim on it can be weighed.
                        Supplies.Add(_physical ? _ledger.StockOf(_item, chest) : _ledger.Assignable(_item, chest));
                    }

                    indexes.Add(index);
                }

                return indexes;
            }
        }

        /// <summary>
        ///     Picks out the chests to draw from and how much to take from each, leaving chests first, and takes it
        ///     off what the ledger believes they hold.
        /// </summary>
        /// <remarks>
        ///     What debts and other credits hold against the chests is weighed as one assignment rather than one
        ///     credit after another, so taking from a shared chest does not needlessly leave another claim on it
        ///     short.
        /// </remarks>
        private List<Withdrawn> Withdraw(ItemKey item, long units, IReadOnlyList<string> set)
        {
            // Puts leaving chests ahead of the others, which is the order the allocations below
            // are offered chests in.
            var chests = set.Where(_leaving.Contains).Concat(set.Where(chest => !_leaving.Contains(chest))).ToList();
            var taken = new long[chests.Count];
            var others = new Sources(this, item, physical: true);

            // The chests of this withdrawal are registered before any claim, so indexes[i] is the
            // supply of chests[i].
            var indexes = others.IndexesOf(chests);

            var demands = new List<(long Amount, IReadOnlyList<int> Sources)>();
            var keptDemands = new List<(long Amount, IReadOnlyList<int> Sources)>();

            foreach (var debt in _debts.Where(d => d.Item == item))
            {
                var from = others.IndexesOf(debt.Chests);
                demands.Add((debt.Units, from));
                keptDemands.Add((debt.Units, from));
            }

            foreach (var line in _credits.Values.Where(c => c.Item == item))
            {
                // What a credit is already being reclaimed for is not kept back for it in the second pass.
                var from = others.IndexesOf(line.Chests);
                demands.Add((line.Remaining, from));
                // The part already being reclaimed was sent for elsewhere, so the second pass does
                // not hold it back.
                keptDemands.Add((line.Remaining - line.Reclaiming, from));
            }

            var served = MaxAssignment.Total(demands, others.Supplies);
            long keptServed;
            // Reads the chest's real stock less what this withdrawal has already taken. It ignores
            // leaving marks, and a chest or item the ledger does not know gives 0.
            long Available(int i)
            {
                return (_chests.TryGetValue(chests[i], out var stock) && stock.TryGetValue(item, out var here) ? here : 0) - taken[i];
            }

            // How much a chest can give away and still leave every need as well served as before, found by halving
            // the range of what it could give.
            long LendableFrom(List<(long Amount, IReadOnlyList<int> Sources)> needs, long before, int i, long most)
            {
                long lendable = 0, top = most;
                while (lendable < top)
                {
                    // Rounds the midpoint up. With a midpoint that rounds down, lendable 6 and top
                    // 7 would try 6 again forever whenever 6 is spare. Example: most 7 tries 4,
                    // then 6, then 7 while each fits.
                    var attempt = lendable + (top - lendable + 1) / 2;
                    others.Supplies[indexes[i]] -= attempt;
                    var spares = MaxAssignment.Total(needs, others.Supplies) >= before;
                    others.Supplies[indexes[i]] += attempt;

                    if (spares) lendable = attempt;
                    else top = attempt - 1;
                }

                return lendable;
            }

            void TakeFrom(int i, long count)
            {
                taken[i] += count;
                // taken keeps the full count while the supply never drops below zero, because the
                // assignment reads these supplies.
                others.Supplies[indexes[i]] -= Math.Min(count, others.Supplies[indexes[i]]);
            }

            // What a chest can give away while every debt and credit stays fully served.
            long ExtraLendableFrom(int i)
            {
                return LendableFrom(demands, served, i, Math.Min(Available(i), units));
            }

            // What a chest can give away and still keep every promise not already being reclaimed.
            long KeptLendableFrom(int i)
            {
                return LendableFrom(keptDemands, keptServed, i, Available(i));
            }

            var extra = GreedyAllocation.Allocate(units, chests.Count, ExtraLendableFrom, TakeFrom);
            // Measured only after the first pass has taken its share, so the second pass protects
            // kept promises against what is actually left rather than what the chests held before.
            keptServed = MaxAssignment.Total(keptDemands, others.Supplies);
            var kept = GreedyAllocation.Allocate(units - extra, chests.Count, KeptLendableFrom, TakeFrom);

            // Whatever is still missing is taken from what the chests physically hold, even if that leaves another
            // claim on them short.
            GreedyAllocation.Allocate(units - extra - kept, chests.Count, Available, TakeFrom);

            var withdrawn = new List<Withdrawn>();

            for (int i = 0; i < chests.Count; i++)
            {
                if (taken[i] <= 0) continue;

                _chests[chests[i]][item] -= taken[i];
                withdrawn.Add(new Withdrawn(chests[i], item, taken[i]));
            }

            return withdrawn;
        }

        private static List<string> Distinct(IEnumerable<string> chests)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var result = new List<string>();

            foreach (var chest in chests ?? Enumerable.Empty<string>())
            {
                // Null and empty ids are dropped and duplicates removed by ordinal comparison,
                // keeping the order in which chests were first seen.
                if (!string.IsNullOrEmpty(chest) && seen.Add(chest)) result.Add(chest);
            }

            return result;
        }
    }
}
