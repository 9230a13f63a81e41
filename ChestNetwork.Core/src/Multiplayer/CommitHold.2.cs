namespace ChestNetwork.Core.Multiplayer;

public sealed class CommitHold
{
    /// <summary>
    /// Once a hold has lasted this long, ShouldHold stops holding even while requests keep coming.
    /// </summary>
    private readonly double _maxSeconds;

    private readonly double _quietSeconds;

    /// <summary>
    /// A gap between polls longer than this starts a fresh hold instead of continuing the old one.
    /// </summary>
    private readonly double _staleSeconds;

    private object? _action;

    private double _since;

    private double _lastSeen;

    public CommitHold(double maxSeconds, double quietSeconds, double staleSeconds)
    {
        if (!(maxSeconds > 0) || double.IsInfinity(maxSeconds))
        {
            throw new ArgumentOutOfRangeException(nameof(maxSeconds), maxSeconds, "Must be a positive finite number.");
        }

        // NaN fails the negated comparison and is rejected. Zero is allowed and makes IsQuiet
        // always false.
        if (!(quietSeconds >= 0) || quietSeconds > maxSeconds)
        {
            throw new ArgumentOutOfRangeException(nameof(quietSeconds), quietSeconds, "Must be between 0 and the maximum.");
        }

        if (!(staleSeconds > 0) || double.IsInfinity(staleSeconds))
        {
            throw new ArgumentOutOfRangeException(nameof(staleSeconds), staleSeconds, "Must be a positive finite number.");
        }

        _maxSeconds = maxSeconds;
        _quietSeconds = quietSeconds;
        _staleSeconds = staleSeconds;
    }

    public bool IsHolding => _action is not null;

    /// <summary>
    /// Asks whether the action should be held this tick. Holding activates on
    /// the first request and lapses when no request arrives within the stale
    /// window, so a polling holder that stops polling releases afterwards.
    /// </summary>
    public bool ShouldHold(object? action, bool waitsForContainers, double now)
    {
        // With no action, or one that does not wait for containers, the hold ends at once, so the
        // next request starts a fresh timer.
        if (action is null || !waitsForContainers)
        {
            End();
            return false;
        }

        // Identity, not equality, decides sameness: an equal but distinct action object restarts
        // the timer. With max 5s and stale 1s, polls at 0, 0.5 and 1.0 keep the start at 0, while
        // a poll at 2.0 after the one at 0.5 restarts it.
        if (!ReferenceEquals(action, _action) || now - _lastSeen > _staleSeconds)
        {
            _action = action;
            _since = now;
        }

        _lastSeen = now;
        // The hold ends as the limit is reached, so ShouldHold returns false on the poll where now
        // - since equals the maximum.
        if (now - _since >= _maxSeconds)
        {
            // Out of patience: run against whatever was granted so the player
            // ends with exactly what they put in.
            End();
            return false;
        }

        return true;
    }

    /// <summary>Whether a hold would be satisfied now, without recording a poll.</summary>
    public bool IsActive(double now)
    {
        return _action is not null && now - _lastSeen <= _staleSeconds;
    }

    /// <summary>Whether the hold is still young; callers debounce their polling on this.</summary>
    public bool IsQuiet(double now)
    {
        return _action is not null && now - _since < _quietSeconds;
    }

    /// <summary>Seconds since the current hold began, or none when not holding.</summary>
    public double? HeldSeconds(double now) => _action is null ? null : now - _since;

    public void End()
    {
        // Only the action is cleared. The timestamps are overwritten by the next first request.
        _action = null;
    }
}
