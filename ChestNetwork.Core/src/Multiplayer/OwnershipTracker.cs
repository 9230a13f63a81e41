using System;
using System.Collections.Generic;

namespace ChestNetwork.Core.Multiplayer;

/// <summary>
/// Per-container ownership state machine, pure timing logic with no Unity types.
/// Keys are container ids; the caller supplies a monotonic time on every call.
/// </summary>
/// <remarks>
/// <para>
/// States: Idle to Requested to (AwaitingData | Unavailable) to Idle. Unavailable is a
/// cool down after a denial or after an unanswered request; <see cref="TakeUnanswered"/>
/// reports each unanswered request once. The tracker is not thread-safe, so all calls
/// must be serialised by the caller.
/// </para>
/// <para>
/// Requested decays to Unavailable after the request timeout even without an
/// answer. Awaiting data reads as idle after the data timeout; the caller collects
/// the expired grants with <see cref="TakeExpired"/>. Point-in-time queries decay
/// without reporting.
/// </para>
/// </remarks>
public sealed class OwnershipTracker
{
	private readonly double _requestTimeout;
	private readonly double _retryDelay;
	/// <summary>Infinity when grants do not come with a bounded wait.</summary>
	private readonly double _dataTimeout;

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
		public uint GrantedRevision { get; }
		public bool Unanswered { get; }
	}

	private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);

	/// <summary>Grants never time out.</summary>
	public OwnershipTracker(double requestTimeout, double retryDelay)
		: this(requestTimeout, retryDelay, double.PositiveInfinity)
	{
	}

	public OwnershipTracker(double requestTimeout, double retryDelay, double dataTimeout)
	{
		// Written as !(x > 0) so that NaN fails along with out-of-range values; the same form is
		// used for every argument below.
		if (!(requestTimeout > 0) || double.IsInfinity(requestTimeout))
			throw new ArgumentOutOfRangeException(nameof(requestTimeout), requestTimeout,
				"Must be a positive finite number.");
		if (!(retryDelay >= 0) || double.IsInfinity(retryDelay))
			throw new ArgumentOutOfRangeException(nameof(retryDelay), retryDelay,
				"Must be a non-negative finite number.");
		// Infinity is allowed here: now - Since >= infinity is never true, so grants never expire.
		if (!(dataTimeout > 0))
			throw new ArgumentOutOfRangeException(nameof(dataTimeout), dataTimeout,
				"Must be a positive number (infinity for no timeout).");
		_requestTimeout = requestTimeout;
		_retryDelay = retryDelay;
		_dataTimeout = dataTimeout;
	}

	public OwnershipState StateOf(string containerId, double now)
	{
		if (!_entries.TryGetValue(containerId, out var entry))
			return OwnershipState.Idle;
		switch (entry.State)
		{
			// The cool down starts at the missed deadline, not at now. Example: a request at 10
			// with timeout 5 and retry delay 3, queried at 20, gets Since 15; 20 - 15 >= 3, so the
			// recursive call removes it and answers Idle.
			case OwnershipState.Requested when now - entry.Since >= _requestTimeout:
				// A missed request decays into the cool down, marked unanswered so
				// TakeUnanswered reports it once.
				_entries[containerId] = new Entry(
					OwnershipState.Unavailable, entry.Since + _requestTimeout, 0, true);
				// This recurses at most once, because the new entry is Unavailable.
				return StateOf(containerId, now);
			case OwnershipState.AwaitingData when now - entry.Since >= _dataTimeout:
				// The entry stays until TakeExpired reports it.
				return OwnershipState.Idle;
			// A retry delay of zero ends the cool down on the first query.
			case OwnershipState.Unavailable when now - entry.Since >= _retryDelay:
				_entries.Remove(containerId);
				return OwnershipState.Idle;
		}
		return entry.State;
	}

	/// <summary>
	/// Starts a request. Only Idle may start one, which de-duplicates a container
	/// that another path already requested.
	/// </summary>
	public bool TryBeginRequest(string containerId, double now)
	{
		// StateOf applies decay first, so a finished cool down or a timed-out grant counts as Idle
		// here.
		if (StateOf(containerId, now) != OwnershipState.Idle)
			return false;
		_entries[containerId] = new Entry(OwnershipState.Requested, now, 0);
		return true;
	}

	/// <summary>
	/// The grant carries the revision of the data the client must hold before the
	/// container is usable.
	/// </summary>
	public void OnGranted(string containerId, uint dataRevision, double now)
	{
		// This overwrites any state, so a grant that arrives after the request decayed into the
		// cool down still takes effect.
		_entries[containerId] = new Entry(
			OwnershipState.AwaitingData, now, dataRevision);
	}

	/// <summary>
	/// Starts the cool down, unless a grant for the container is already awaiting data.
	/// </summary>
	public void OnDenied(string containerId, double now)
	{
		// A denial that arrives after a grant cannot cancel it.
		if (_entries.TryGetValue(containerId, out var entry) &&
			entry.State == OwnershipState.AwaitingData)
			return;
		_entries[containerId] = new Entry(OwnershipState.Unavailable, now, 0);
	}

	/// <remarks>
	/// Releases a grant once the local data revision reaches the granted one; an
	/// entry that is not awaiting data, or an older local revision, leaves it in place.
	/// </remarks>
	public bool OnDataRevision(string containerId, uint localRevision)
	{
		// A local revision newer than the granted one also releases the grant.
		if (_entries.TryGetValue(containerId, out var entry) &&
			entry.State == OwnershipState.AwaitingData &&
			localRevision >= entry.GrantedRevision)
		{
			_entries.Remove(containerId);
			return true;
		}
		return false;
	}

	/// <summary>
	/// True unless a grant arrived and its data revision has not been installed yet, in
	/// which case the container must not be opened in place. Unknown ids answer true:
	/// the tracker governs grants, not every container in the game.
	/// </summary>
	public bool IsUsableWhenOwned(string containerId, double now)
	{
		return StateOf(containerId, now) != OwnershipState.AwaitingData;
	}

	public void Forget(string containerId)
	{
		_entries.Remove(containerId);
	}

	/// <returns>Ordinal-ordered, so polling order is deterministic.</returns>
	public IReadOnlyList<string> AwaitingData()
	{
		List<string> ids = [];
		// Dictionary enumeration order is unspecified, hence the sort below.
		foreach (var (id, entry) in _entries)
		{
			if (entry.State == OwnershipState.AwaitingData)
				ids.Add(id);
		}
		ids.Sort(StringComparer.Ordinal);
		return ids;
	}

	/// <summary>
	/// Grants waiting on data that did not come within the timeout, removed here so
	/// each is reported exactly once; <see cref="AwaitingData"/> no longer lists them.
	/// Ordinal-ordered, so the order of the reports is deterministic.
	/// </summary>
	public IReadOnlyList<ExpiredGrant> TakeExpired(double now)
	{
		List<ExpiredGrant> expired = [];
		foreach (var (id, entry) in _entries)
		{
			if (entry.State == OwnershipState.AwaitingData &&
				now - entry.Since >= _dataTimeout)
				expired.Add(new ExpiredGrant(id, entry.GrantedRevision));
		}
		// Entries are removed after the loop, because changing the dictionary while enumerating it
		// can throw.
		expired.Sort((a, b) => StringComparer.Ordinal.Compare(a.ContainerId, b.ContainerId));
		foreach (var grant in expired)
			_entries.Remove(grant.ContainerId);
		return expired;
	}

	/// <summary>
	/// Requests that got no answer within the timeout and are still cooling down,
	/// each reported exactly once. Ordinal-ordered.
	/// </summary>
	public IReadOnlyList<string> TakeUnanswered(double now)
	{
		List<string> unanswered = null;
		foreach (var (id, entry) in _entries)
		{
			// Requested entries past the timeout are included even though nothing has decayed them
			// yet; TakeReport decays them and reports them.
			if (entry.Unanswered ||
				entry.State == OwnershipState.Requested &&
				now - entry.Since >= _requestTimeout)
				(unanswered ??= []).Add(id);
		}
		if (unanswered == null)
			return [];
		unanswered.RemoveAll(id => !TakeReport(id, now));
		unanswered.Sort(StringComparer.Ordinal);
		return unanswered;
	}

	private bool TakeReport(string containerId, double now)
	{
		// StateOf decays a timed-out request into an unanswered cool down, and removes a cool down
		// that has already ended, so that one goes unreported.
		if (StateOf(containerId, now) != OwnershipState.Unavailable)
			return false;
		var entry = _entries[containerId];
		// Clearing the flag keeps the state and Since, so the cool down runs on but the id is
		// never reported twice.
		_entries[containerId] = new Entry(entry.State, entry.Since, entry.GrantedRevision, false);
		// A cool down started by a denial has no flag and is not reported.
		return entry.Unanswered;
	}
}
