using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core.Internal;

namespace ChestNetwork.Core.Deposit;

/// <summary>An amount of an item the plan could not store.</summary>
/// <param name="ItemId">The item that remains.</param>
/// <param name="Amount">The units that remain.</param>
public sealed record DepositRemainder(string ItemId, long Amount);

/// <summary>One planned move of a stack out of the player's inventory.</summary>
/// <param name="SourceSlot">The inventory slot the units travel out of.</param>
/// <param name="ContainerId">The chest they travel into.</param>
/// <param name="TargetSlot">The stack slot in that chest.</param>
/// <param name="ItemId">The stored item.</param>
/// <param name="Quality">The stored quality.</param>
/// <param name="StackKey">The exact stored stack.</param>
/// <param name="Amount">The units to store.</param>
/// <param name="NewStack">True when the plan opens a new stack at the target slot.</param>
public sealed record StackDeposit(
    int SourceSlot,
    string ContainerId,
    int TargetSlot,
    string ItemId,
    int Quality,
    string StackKey,
    long Amount,
    bool NewStack);

/// <summary>The stack moves a deposit plans out, and what it could not store.</summary>
public sealed class DepositPlan : INetworkPlan
{
    internal DepositPlan(IReadOnlyList<StackDeposit> deposits, IReadOnlyList<DepositRemainder> noRoom, IReadOnlyList<DepositRemainder> noTarget)
    {
        Deposits = deposits;
        NoRoom = noRoom;
        NoTarget = noTarget;
        // The total is computed once from the list as passed; a later change to that list does not
        // update it or ContainersTouched.
        long total = 0;
        foreach (var deposit in deposits)
        {
            total += deposit.Amount;
        }

        TotalDeposited = total;
        ContainersTouched = ContainerIds.Touched(deposits.Select(deposit => deposit.ContainerId));
    }

    /// <summary>The planned stack moves.</summary>
    public IReadOnlyList<StackDeposit> Deposits { get; }

    /// <summary>What remains because there was no room.</summary>
    public IReadOnlyList<DepositRemainder> NoRoom { get; }

    /// <summary>What remains because no target was found.</summary>
    public IReadOnlyList<DepositRemainder> NoTarget { get; }

    /// <summary>The units all planned moves store.</summary>
    public long TotalDeposited { get; }

    /// <summary>The chests the planned moves touch.</summary>
    public IReadOnlyList<string> ContainersTouched { get; }

    /// <summary>
    /// A plan can be empty while still reporting leftovers in NoRoom or NoTarget.
    /// </summary>
    public bool IsEmpty => Deposits.Count == 0;
}
