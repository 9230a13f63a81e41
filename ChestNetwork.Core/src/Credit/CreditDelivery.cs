using System.Collections.Generic;

namespace ChestNetwork.Core.Credit;

/// <summary>
/// Why a chest stopped supplying its credits. Declared from the least to the most telling, the
/// order CreditLedger.MostTelling ranks by.
/// </summary>
public enum DebtCause
{
    Unexpected,
    Withdrawn,
    Vanished,
    Opening,
    OpeningTimeout,
}

public sealed record Withdrawn(string Chest, ItemKey Item, long Units);
/// <summary>
/// Record equality compares the Chests list by reference, not by its contents.
/// </summary>
public sealed record CreditDebt(
    long PlayerId,
    ItemKey Item,
    long Units,
    IReadOnlyList<string> Chests,
    DebtCause Cause = DebtCause.Unexpected,
    bool Restored = false);
/// <summary>
/// Cause defaults to Unexpected when a caller leaves it unset.
/// </summary>
public sealed record ConsumeResult(IReadOnlyList<Withdrawn> Withdrawals, long Debt, bool KnownCredit, DebtCause Cause = DebtCause.Unexpected);
