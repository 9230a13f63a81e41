namespace ChestNetwork.Core.Multiplayer;

/// <summary>
/// Tracks the lifecycle of a temporary container lock from one client's view.
/// Entries expire instead of waiting forever so a lost message never wedges a
/// container, and every transition is time based so callers drive it with the
/// game clock.
/// </summary>
public sealed class OwnershipTracker
{
    private readonly double _requestTimeout;

    private readonly double _retryDelay;

    private readonly double _dataTimeout;

    /// <param name="requestTimeout">How long to wait for a grant or denial.</param>
    /// <param name="retryDelay">How long an inconclusive result suppresses retries.</param>
    /// <param name="dataTimeout">
    /// How long to wait for the owner's data after a grant, before treating
    /// the grant as lost and the container as unclaimed again. Infinity (the
    /// default) keeps the old wait-forever client; a host needs a finite one,
    /// because a client released without delivering data would otherwise
    /// wedge its container for that host forever.
    /// </param>
    public OwnershipTracker(double requestTimeout, double retryDelay) : this(requestTimeout, retryDelay, double.PositiveInfinity)
    {
    }

    public OwnershipTracker(double requestTimeout, double retryDelay, double dataTimeout)
    {
        // NaN fails these negated comparisons and is rejected.
        if (!(requestTimeout > 0) || double.IsInfinity(requestTimeout))
        {
            throw new ArgumentOutOfRangeException(nameof(requestTimeout), requestTimeout, "Must be a positive finite number.");
        }

        if (!(retryDelay >= 0) || double.IsInfinity(retryDelay))
        {
            throw new ArgumentOutOfRangeException(nameof(retryDelay), retryDelay, "Must be a non-negative finite number.");
        }

        // Infinity is allowed here, unlike for the other two timeouts.
        if (!(dataTimeout > 0))
        {
            throw new ArgumentOutOfRangeException(nameof(dataTimeout), dataTimeout, "Must be a positive number (infinity for no timeout).");
        }

        _requestTimeout = requestTimeout;
        _retryDelay = retryDelay;
        _dataTimeout = dataTimeout;
    }

    private readonly struct Entry
    {
        public Entry(OwnershipState state, double since, uint grantedRevision, bool unanswered = false)
        {
            State = state;
            Since = since;
            GrantedRevision = grantedRevision;
            Unanswered = unanswered;
        }

        public OwnershipState State { get; }

        public double Since { get; }

        /// <summary>The holder's revision that the granted lock covers.</summary>
        public uint GrantedRevision { get; }

        /// <summary>
        /// That an inconclusive result lapsed on its own, before any player
        /// judgment exists — the grant and denial arrive some way toward the
        /// request timeout, so a van that left then makes its request read as
        /// unanswered — until acted upon or cleared, so a report cannot
        /// resend a request the machine is still waiting on.
        /// </summary>
        public bool Unanswered { get; }
    }

    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    public OwnershipState StateOf(string containerId, double now)
    {
        if (!_entries.TryGetValue(containerId, out Entry entry))
        {
            return OwnershipState.Idle;
        }

        switch (entry.State)
        {
            // The lapse is stamped at the moment the timeout was due, not at now, so the retry
            // delay counts from that point even when StateOf is polled late.
            case OwnershipState.Requested when now - entry.Since >= _requestTimeout:
                // No answer is a judgment, not a certainty: the request may
                // have arrived after the holder had already released. Proceed
                // losslessly — the release's data can only have arrived before
                // the timeout — and only suppress retries briefly.
                _entries[containerId] = new Entry(OwnershipState.Unavailable, entry.Since + _requestTimeout, 0, unanswered: true);
                // The recursive call applies the retry-delay check to the new Unavailable entry in
                // the same call.
                return StateOf(containerId, now);

            // The expired entry stays in the dictionary so TakeExpired can still report it. Only
            // StateOf reads it as Idle.
            case OwnershipState.AwaitingData when now - entry.Since >= _dataTimeout:
                // The grant confirmation or the data was lost; release the
                // container and let a later request succeed.
                return OwnershipState.Idle;

            case OwnershipState.Unavailable when now - entry.Since >= _retryDelay:
                _entries.Remove(containerId);
                return OwnershipState.Idle;
        }

        return entry.State;
    }

    /// <summary>Starts a request if none is pending; returns whether one should be sent.</summary>
    public bool TryBeginRequest(string containerId, double now)
    {
        if (StateOf(containerId, now) != OwnershipState.Idle)
        {
            return false;
        }

        // The revision is 0 until a grant supplies the real one.
        _entries[containerId] = new Entry(OwnershipState.Requested, now, 0);
        return true;
    }

    /// <summary>
    /// Retry-friendly sweep start: a pending inconclusive lapse whose retry
    /// delay has fully elapsed is swept rather than suppressed, so a machine
    /// polling at its request interval catches a holder that left — the lapse
    /// stamp is capped at one request timeout after the helper's last visit,
    /// and without this a patient poller could sit out the whole window
    /// behind it. Swept only for repeated polling of the same holder, never a
    /// scan of all containers, so the retry rate stays bounded.
    /// </summary>
    public bool TryBeginRequest(string containerId, double now, double retryDelay)
    {
        if (!(retryDelay >= 0) || double.IsInfinity(retryDelay))
        {
            throw new ArgumentOutOfRangeException(nameof(retryDelay), retryDelay, "Must be a non-negative finite number.");
        }

        // StateOf runs first so an expired entry is converted or removed before it is inspected.
        // Only entries marked unanswered are swept; a real denial keeps its full suppression.
        if (StateOf(containerId, now) == OwnershipState.Unavailable
            && _entries.TryGetValue(containerId, out Entry entry)
            && entry.Unanswered
            && now - entry.Since >= retryDelay)
        {
            _entries.Remove(containerId);
        }

        return TryBeginRequest(containerId, now);
    }

    /// <summary>Records a grant together with the holder's current revision.</summary>
    public void OnGranted(string containerId, uint dataRevision, double now)
    {
        // A grant overwrites any state, including a denial, and restarts the data timer.
        _entries[containerId] = new Entry(OwnershipState.AwaitingData, now, dataRevision);
    }

    /// <summary>
    /// A denial resolves a request immediately, but once a grant has been
    /// recorded it is strictly informational: data is the only valid
    /// resolution after a grant, so a stale denial arriving late — a duplicate,
    /// or a strict owner's decline after it already answered concurrency, or
    /// the host's relayed busy decline resolving the strict fallback's second
    /// round — must not downgrade a lock the holder says it has already been
    /// given. If that lock is lost, the data timeout recovers instead.
    /// </summary>
    public void OnDenied(string containerId, double now)
    {
        // Any other state, even with no entry at all, becomes Unavailable, so an unsolicited
        // denial also suppresses requests for the retry delay.
        if (_entries.TryGetValue(containerId, out Entry entry) && entry.State == OwnershipState.AwaitingData)
        {
            return;
        }

        _entries[containerId] = new Entry(OwnershipState.Unavailable, now, 0);
    }

    /// <summary>
    /// The owner's data assures the lock only when it is not older than the
    /// revision the grant named. Data at an older revision is stale — it may
    /// belong to an earlier tenure or a lost release — so it does not resolve
    /// the grant, and the data timeout recovers instead. Trusting any copy
    /// under a grant is how a machine operates on a false count and corrupts
    /// its container self-sealingly: the changes sync as confirmed owner
    /// data, and everyone else subtracts them at their false stamp before
    /// taking the writer's. See also <see cref="ExpiredGrantPolicy"/>, which
    /// covers the same failure at grant expiry.
    /// </summary>
    public bool OnDataRevision(string containerId, uint localRevision)
    {
        // Example: granted at 5, data at 4 leaves the grant pending, while data at 5 or 6 clears
        // it and returns true.
        if (_entries.TryGetValue(containerId, out Entry entry) && entry.State == OwnershipState.AwaitingData && localRevision >= entry.GrantedRevision)
        {
            _entries.Remove(containerId);
            return true;
        }

        return false;
    }

    /// <summary>
    /// A container may be used at its last copy only when no grant is in
    /// progress; while one is pending the data may still arrive.
    /// </summary>
    public bool IsUsableWhenOwned(string containerId, double now)
    {
        // An idle or unknown container counts as usable, as does a grant whose data timeout has
        // passed.
        return StateOf(containerId, now) != OwnershipState.AwaitingData;
    }

    /// <summary>Drops all knowledge of a container, e.g. after a release.</summary>
    public void Forget(string containerId)
    {
        _entries.Remove(containerId);
    }

    /// <summary>
    /// Containers holding an unexpired grant whose data has not been
    /// confirmed, in ordinal order. Only live entries are reported; callers
    /// poll this to resolve pending work and expect a container to leave the
    /// list either through <see cref="OnDataRevision"/> or through
    /// <see cref="TakeExpired"/>.
    /// </summary>
    public IReadOnlyList<string> AwaitingData()
    {
        List<string> result = [];
        // Expired grants are still listed until TakeExpired removes them.
        foreach (KeyValuePair<string, Entry> item in _entries)
        {
            if (item.Value.State == OwnershipState.AwaitingData)
            {
                result.Add(item.Key);
            }
        }

        result.Sort(StringComparer.Ordinal);
        return result;
    }

    /// <summary>
    /// Grants whose data window has lapsed, removed like any expired entry —
    /// but reported first, with the revision each grant was made at.
    /// </summary>
    public IReadOnlyList<ExpiredGrant> TakeExpired(double now)
    {
        List<ExpiredGrant> expired = [];
        foreach (KeyValuePair<string, Entry> item in _entries)
        {
            if (item.Value.State == OwnershipState.AwaitingData
                && now - item.Value.Since >= _dataTimeout)
            {
                expired.Add(new ExpiredGrant(item.Key, item.Value.GrantedRevision));
            }
        }

        // Ids are sorted so callers process expired grants in a deterministic order.
        expired.Sort((a, b) => StringComparer.Ordinal.Compare(a.ContainerId, b.ContainerId));
        foreach (ExpiredGrant grant in expired)
        {
            _entries.Remove(grant.ContainerId);
        }

        return expired;
    }

    /// <summary>
    /// Containers whose request is still unanswered once the request timeout
    /// has passed, in ordinal order. A request remembered by a host whose
    /// resend stopped — through a relative loss, where only the host knows of
    /// the original — resends on these reports. A container that vanished
    /// replaces this list wholesale, so stale needs do not survive loss of
    /// truth.
    /// </summary>
    public IReadOnlyList<string> TakeUnanswered(double now)
    {
        // The new request that earns a report goes out after this method
        // runs and records its answer window from then, which would keep this
        // report sweeping one extra cycle while it shrinks the same amount —
        // so a pending lapse is reported one timeout early, once. A report of
        // a container since lost (StateOf takes the vanished entry) reports
        // nothing, so stale needs do not survive loss of truth.
        List<string>? reports = null;
        foreach (KeyValuePair<string, Entry> item in _entries)
        {
            // Stale Requested entries are collected too. TakeReport converts them through StateOf,
            // but reports only those already marked unanswered.
            if ((item.Value.State == OwnershipState.Requested && now - item.Value.Since >= _requestTimeout)
                || item.Value.Unanswered)
            {
                (reports ??= []).Add(item.Key);
            }
        }

        if (reports is null)
        {
            return [];
        }

        // TakeReport clears the flag, so each lapse is reported at most once.
        reports.RemoveAll(id => !TakeReport(id, now));
        reports.Sort(StringComparer.Ordinal);
        return reports;
    }

    private bool TakeReport(string containerId, double now)
    {
        if (StateOf(containerId, now) != OwnershipState.Unavailable)
        {
            return false;
        }

        Entry entry = _entries[containerId];
        // The timestamp is kept, so clearing the flag does not extend the retry delay.
        _entries[containerId] = new Entry(entry.State, entry.Since, entry.GrantedRevision, unanswered: false);
        return entry.Unanswered;
    }
}
