using System;

namespace ChestNetwork.Core.Multiplayer;

/// <summary>
/// Keeps an open crafting menu whose product waits on another container, without
/// freezing it forever: local crafting must never depend on remote state.
/// </summary>
public sealed class CommitHold
{
    private readonly double _maxSeconds;
    private readonly double _quietSeconds;
    private readonly double _staleSeconds;
    private object? _action;
    private double _since;
    private double _lastSeen;

    public CommitHold(double maxSeconds, double quietSeconds, double staleSeconds)
    {
        // Written as !(x > 0) so that NaN fails along with zero and negatives. Infinity is
        // rejected separately because it would never end a hold.
        if (!(maxSeconds > 0) || double.IsInfinity(maxSeconds))
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxSeconds),
                maxSeconds,
                "Must be a positive finite number.");
        }
        // This also rejects NaN. A quiet window longer than the maximum could never be observed,
        // because the hold ends first.
        if (!(quietSeconds >= 0) || quietSeconds > maxSeconds)
        {
            throw new ArgumentOutOfRangeException(
                nameof(quietSeconds),
                quietSeconds,
                "Must be between 0 and the maximum.");
        }
        if (!(staleSeconds > 0) || double.IsInfinity(staleSeconds))
        {
            throw new ArgumentOutOfRangeException(
                nameof(staleSeconds),
                staleSeconds,
                "Must be a positive finite number.");
        }

        _maxSeconds = maxSeconds;
        _quietSeconds = quietSeconds;
        _staleSeconds = staleSeconds;
    }

    /// <summary>
    /// Whether a confirmed craft that waits on another container has yet to
    /// deliver its product — the only kind the holder exists for.
    /// </summary>
    public bool IsHolding => _action != null;

    /// <summary>
    /// Returns true while the same action keeps waiting and has been held for less than maxSeconds.
    /// For example, with a maximum of 5, calls at 0, 2 and 5 give true, true, false.
    /// </summary>
    public bool ShouldHold(object? action, bool waitsForContainers, double now)
    {
        if (action == null || !waitsForContainers)
        {
            End();
            return false;
        }
        // Actions are compared by reference. Also, a gap longer than staleSeconds restarts the
        // clock, so an action that resumes after a pause is timed from its return.
        if (action != _action || now - _lastSeen > _staleSeconds)
        {
            _action = action;
            _since = now;
        }

        // This is recorded before the limit check, so the call that ends the hold still counts as
        // a sighting.
        _lastSeen = now;
        if (now - _since >= _maxSeconds)
        {
            End();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Whether the recorded action is still the one this player is doing.
    /// </summary>
    public bool IsActive(double now) =>
        _action != null && now - _lastSeen <= _staleSeconds;

    /// <summary>
    /// Whether the recorded action began within the quiet window.
    /// </summary>
    public bool IsQuiet(double now) =>
        _action != null && now - _since < _quietSeconds;

    /// <summary>
    /// How long the action has been kept waiting, for diagnostics.
    /// </summary>
    public double? HeldSeconds(double now) => _action == null ? null : now - _since;

    /// <summary>
    /// Only the action is cleared. The next non-null action always differs from null, so its start
    /// time is reset.
    /// </summary>
    public void End() => _action = null;
}
