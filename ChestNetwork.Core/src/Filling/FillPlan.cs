using ChestNetwork.Core.Internal;

namespace ChestNetwork.Core.Filling;

/// <summary>
/// Result of planning a fill: the status, the capacity that was planned for and the withdrawals
/// to carry out.
/// </summary>
public sealed class FillPlan : IWithdrawingPlan, INetworkPlan
{
	internal FillPlan(
		FillStatus status,
		long capacity,
		IReadOnlyList<Withdrawal> withdrawals)
	{
		Status = status;
		Capacity = capacity;
		Withdrawals = withdrawals;
		TotalInserted = WithdrawalTotals.Total(withdrawals);
		ContainersTouched = ContainerIds.Touched(withdrawals.Select(static w => w.ContainerId));
	}

	public FillStatus Status { get; }

	/// <summary>The capacity the plan was made for.</summary>
	public long Capacity { get; }

	/// <summary>Withdrawals to play in order; may contain fewer items than the requested capacity.</summary>
	public IReadOnlyList<Withdrawal> Withdrawals { get; }

	/// <summary>
	/// The interface member exposes the same list as Withdrawals.
	/// </summary>
	IReadOnlyList<Withdrawal> IWithdrawingPlan.FirstUse => Withdrawals;

	/// <summary>Total units moved by <see cref="Withdrawals"/>.</summary>
	public long TotalInserted { get; }

	/// <summary>Container ids the withdrawals draw from.</summary>
	public IReadOnlyList<string> ContainersTouched { get; }

	/// <summary>True when there is nothing to carry, for example an already full station.</summary>
	public bool IsEmpty => Withdrawals.Count == 0;

	/// <summary>Units of one item across the whole plan.</summary>
	public long TotalFor(string itemId) => WithdrawalTotals.TotalFor(Withdrawals, itemId);

	/// <summary>
	/// Keeps what the station has taken in and splits out what it hasn't, so the caller never has to
	/// reconcile two ledgers or work out which share went where.
	/// </summary>
	public FillSettlement Settle(long accepted)
	{
		// A withdrawal the accepted units never reach keeps 0 here and is refunded whole.
		var kept = new long[Withdrawals.Count];
		// Accepted is clamped to 0..TotalInserted and credited in withdrawal order, so earlier
		// withdrawals count as inserted first.
		GreedyAllocation.Allocate(
			Math.Max(0, Math.Min(accepted, TotalInserted)),
			Withdrawals.Count,
			index => Withdrawals[index].Amount,
			(index, amount) => kept[index] = amount);

		var inserted = new List<Withdrawal>();
		var refunded = new List<Withdrawal>();
		for (int i = 0; i < Withdrawals.Count; i++)
		{
			Withdrawal withdrawal = Withdrawals[i];
			// A partly taken withdrawal is split across both lists. Example: withdrawals 4 and 3
			// with 5 accepted give inserted 4 and 1, and refunded 2.
			if (kept[i] > 0)
				inserted.Add(withdrawal with { Amount = kept[i] });
			if (kept[i] < withdrawal.Amount)
				refunded.Add(withdrawal with { Amount = withdrawal.Amount - kept[i] });
		}
		return new FillSettlement(inserted, refunded);
	}
}

/// <summary>
/// What one cycle actually left a station with. Returning the withdrawals unchanged would strand
/// whatever the station didn't want and double count whatever it did.
/// </summary>
public sealed class FillSettlement
{
	internal FillSettlement(
		IReadOnlyList<Withdrawal> inserted,
		IReadOnlyList<Withdrawal> refunded)
	{
		Inserted = inserted;
		Refunded = refunded;
	}

	/// <summary>What the station actually took in.</summary>
	public IReadOnlyList<Withdrawal> Inserted { get; }

	/// <summary>What the station left behind, to be deposited back to its sources.</summary>
	public IReadOnlyList<Withdrawal> Refunded { get; }
}
