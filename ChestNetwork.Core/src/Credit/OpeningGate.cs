using System;
using System.Collections.Generic;
using System.Linq;

namespace ChestNetwork.Core.Credit;

/// <summary>What <see cref="OpeningGate.Request"/> makes of an opening.</summary>
public enum OpeningDecision
{
    Open,
    Hold,
    Pending,
    Forbid,
}

public sealed record DueOpening(PendingOpening Opening, bool Answered, double Waited);

/// <summary>Holds chest openings that wait for an awaited event, at most until
/// the safety delay has elapsed.</summary>
public sealed class OpeningGate
{
    public const double MaxWait = 5.0;

    private readonly Dictionary<string, PendingOpening> _pending = new(StringComparer.Ordinal);
    private double _safetyDelay = 5.0;

    public double SafetyDelay
    {
        get => _safetyDelay;
        // NaN falls back to 5; a negative delay becomes 0, so every pending opening is due on the
        // next Due call.
        set => _safetyDelay = double.IsNaN(value) ? 5.0 : Math.Max(0, value);
    }
    public int Answered { get; private set; }
    public int TimedOut { get; private set; }
    public IReadOnlyList<PendingOpening> Pending => Ordered(_pending.Values).ToList();
    public int Waiting => _pending.Count;

    public bool IsWaiting(string chest) => _pending.ContainsKey(chest);

    /// <summary>A chest that is already waiting is left alone: no new request is
    /// recorded.</summary>
    public OpeningDecision Request(string chest, long requester, long playerId, bool awaited, double now)
    {
        if (_pending.TryGetValue(chest, out var previous))
        {
            // The same requester keeps waiting; anyone else is refused while the chest waits.
            return previous.Requester == requester
                ? OpeningDecision.Pending
                : OpeningDecision.Forbid;
        }

        // Unawaited chests open at once and are never recorded.
        if (!awaited) return OpeningDecision.Open;
        _pending.Add(chest, new PendingOpening(chest, requester, playerId, now));
        return OpeningDecision.Hold;
    }

    /// <summary>Once the safety delay has elapsed, an opening is always due.
    /// Otherwise it is due as soon as its chest is no longer awaited.</summary>
    public IReadOnlyList<DueOpening> Due(Func<string, bool> awaited, double now)
    {
        var due = new List<DueOpening>();
        // Snapshot first, since entries are removed from the dictionary inside the loop.
        foreach (var opening in Ordered(_pending.Values).ToList())
        {
            var observed = !awaited(opening.Chest);
            // A NaN elapsed time fails the comparison and never times out. E.g. Since 2, delay 5,
            // still awaited at now 7: times out.
            if (!observed && !(now - opening.Since >= _safetyDelay)) continue;
            _pending.Remove(opening.Chest);
            due.Add(new DueOpening(opening, observed, now - opening.Since));
            if (observed) Answered++;
            else TimedOut++;
        }
        return due;
    }

    /// <summary>
    /// Equal Since values are ordered by chest name, so order is stable.
    /// </summary>
    private static IEnumerable<PendingOpening> Ordered(IEnumerable<PendingOpening> openings)
        => openings.OrderBy(o => o.Since).ThenBy(o => o.Chest, StringComparer.Ordinal);
}
