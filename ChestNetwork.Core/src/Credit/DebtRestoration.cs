using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ChestNetwork.Core.Credit;

/// <summary>
/// One chest in the world that a saved reference may find again: its id, what object it
/// is and where it is.
/// </summary>
public readonly record struct ChestCandidate(string Id, int Prefab, Vector3 Position);

/// <summary>The debts with the chests that were found again, and how many references could not be.</summary>
public sealed record DebtRestoration(IReadOnlyList<CreditDebt> Debts, int ChestsMissing,
    int ChestsAmbiguous);

/// <summary>
/// Matches debt references against the chests in the world.
/// </summary>
public static class DebtRestore
{
    /// <summary>
    /// How close a reference must come to pick its chest. A position found again in the
    /// world need not equal the stored one exactly, so matching on exact equality would
    /// lose chests, and a chest that cannot be found takes its debt's backing with it.
    /// </summary>
    public const float Tolerance = 0.01f;

    /// <summary>
    /// Resolves every reference against <paramref name="candidates"/>.
    ///
    /// A reference matches a chest of its prefab no further away than <see cref="Tolerance"/>.
    /// Exactly one candidate means the chest is back; none counts it as missing; more than
    /// one means the reference does not say which is meant, so it is counted as ambiguous
    /// rather than guessed. Every debt is kept either way.
    /// </summary>
    public static DebtRestoration Match(IEnumerable<SavedDebt> debts,
        IEnumerable<ChestCandidate> candidates)
    {
        // A prefab with no candidates looks up as an empty sequence, so its references simply
        // count as missing.
        ILookup<int, ChestCandidate> byPrefab = candidates.ToLookup(candidate => candidate.Prefab);
        int missing = 0;
        int ambiguous = 0;
        var restored = new List<CreditDebt>();
        foreach (SavedDebt debt in debts)
        {
            var chests = new List<string>();
            foreach (SavedChest chest in debt.Chests)
            {
                // The bound is inclusive. Distinct by id means one chest reported twice still
                // counts as one match rather than as ambiguous.
                List<string> matches = byPrefab[chest.Prefab]
                    .Where(candidate => Vector3.Distance(candidate.Position, chest.Position) <= Tolerance)
                    .Select(candidate => candidate.Id)
                    .Distinct(StringComparer.Ordinal) // a chest listed twice is still one chest
                    .ToList();
                // Each reference lands in exactly one outcome, so restored chests plus missing
                // plus ambiguous equals the references read.
                switch (matches.Count)
                {
                    case 1: chests.Add(matches[0]); break;
                    case 0: missing++; break;
                    default: ambiguous++; break;
                }
            }

            // The debt is restored even when none of its chests were found, leaving it with an
            // empty chest list.
            restored.Add(new CreditDebt(debt.PlayerId, debt.Item, debt.Units, chests,
                debt.Cause, false));
        }
        return new DebtRestoration(restored, missing, ambiguous);
    }
}
