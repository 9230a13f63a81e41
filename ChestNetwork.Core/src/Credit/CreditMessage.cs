using System;
using System.Collections.Generic;
using System.Linq;

namespace ChestNetwork.Core.Credit;

/// <summary>
/// Authority/middle-man wire protocol. Thin handles + lease ids; no per-stack transfer lists travel
/// over the wire. Immutable records so handlers only see snapshots. The Units VALUE is
/// authoritative on the wire - OriginOpKey/Claim-Key are host-local, never serialized.
/// </summary>
public abstract record CreditMessage
{
    public sealed record Ask(ItemKey Item, long Units, long Minimum) : CreditMessage;       // client -> middle-man (toward origin)
    public sealed record Granted(ItemKey Item, long CreditId, long Units) : CreditMessage;  // origin -> middle-man -> client
    public sealed record Acknowledge(Consumed Consumed) : CreditMessage;                    // full-only per hop
    public sealed record Reclaim(long CreditId, long Units) : CreditMessage;                // requester -> origin, pre-commit only
    public sealed record Answer(Returned Returned) : CreditMessage;
    public sealed record Release(long CreditId) : CreditMessage;                            // requester -> origin; origin recovers leftover lease (Conservation on abandon)

    // Action credits: origin guarantees an item category at pins it picks.
    public sealed record Reserve(long RequestId, ItemKey Item, long Units, long Minimum = 0) : CreditMessage;
    public sealed record ReservePiece(long RequestId, PiecePin Pin) : CreditMessage;
    public sealed record Reserved(long RequestId, ItemKey Item, long CreditId, long Units) : CreditMessage; // producer realizes future from CreditId

    // Distributed Deposit: sender ships stacks; each candidate's authority admits them against HOST-known
    // free capacity across its own chests (no slot map, no cross-host merge math).
    public sealed record Deposit(long RequestId, IReadOnlyList<ItemStack> Stacks, IReadOnlyList<byte[]>? Items = null) : CreditMessage
    {
        // Per-stack item payloads are compared by content, not by array reference.
        public byte[]? ItemAt(int index) => Items is { Count: > 0 } i && index >= 0 && index < i.Count ? i[index] : null;

        /// <summary>
        /// A record would compare the list properties by reference, so this compares stacks and
        /// payloads element by element, in order. A null Items list counts as equal to an empty
        /// one.
        /// </summary>
        public bool Equals(Deposit? other) => other is not null && RequestId == other.RequestId
                                              && Stacks.SequenceEqual(other.Stacks)
                                              && (Items ?? Array.Empty<byte[]>()).SequenceEqual(other.Items ?? Array.Empty<byte[]>(), ByteArrays.Comparer);

        public override int GetHashCode() => RequestId.GetHashCode(); // consistent with Equals: equal deposits share a RequestId.
    }
    public sealed record Deposited(long RequestId, IReadOnlyList<ChestNetwork.Core.Deposit.SlotUnits> Stored, int Chests,
                                   IReadOnlyList<ChestNetwork.Core.Deposit.DepositRemainder> NoRoom) : CreditMessage
    {
        /// <summary>
        /// Stored and NoRoom are compared element by element and in order, so the same report
        /// listed in another order is not equal.
        /// </summary>
        public bool Equals(Deposited? other) => other is not null && RequestId == other.RequestId && Chests == other.Chests
                                                && Stored.SequenceEqual(other.Stored)
                                                && NoRoom.SequenceEqual(other.NoRoom);

        /// <summary>
        /// Hashing only RequestId stays consistent with Equals, which requires matching RequestIds.
        /// </summary>
        public override int GetHashCode() => RequestId.GetHashCode();
    }
}
