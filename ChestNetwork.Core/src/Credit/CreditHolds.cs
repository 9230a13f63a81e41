using System;
using System.Collections.Generic;
using System.Linq;

namespace ChestNetwork.Core.Credit
{
    /// <summary>
    /// Remembers when each live credit was first seen, so that once it lapses the time it was held
    /// can be reported.
    /// </summary>
    public sealed class CreditHolds
    {
        // When each credit still live was first seen, by credit id.
        private readonly SortedDictionary<long, double> _since = new();

        /// <summary>How long each credit that is no longer live was held, in id order. Lapsed ids
        /// are forgotten; newly live ids start counting from <paramref name="now"/>.</summary>
        public IReadOnlyList<double> Seen(IEnumerable<CreditLine> live, double now)
        {
            var ids = new HashSet<long>(live.Select(c => c.Id));
            // Lapsed ids are copied out first, because removing from the dictionary while
            // enumerating its keys would throw.
            var lapsed = _since.Keys.Where(id => !ids.Contains(id)).ToList();
            // Read before removal; a clock earlier than the start time counts as 0 held.
            var held = lapsed.Select(id => Math.Max(0, now - _since[id])).ToList();
            foreach (var id in lapsed)
            {
                _since.Remove(id);
            }
            // Ids already tracked keep their first-seen time.
            foreach (var id in ids.Where(id => !_since.ContainsKey(id)))
            {
                _since.Add(id, now);
            }
            return held;
        }
    }
}
