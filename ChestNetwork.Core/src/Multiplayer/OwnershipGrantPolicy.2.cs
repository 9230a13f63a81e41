namespace ChestNetwork.Core.Multiplayer;

public static class OwnershipGrantPolicy
{
    /// <summary>
    /// Releasing a lock does not use this: release sends the copy before the
    /// lock by contract, so a granted request can never overtake the data it
    /// owes. That guarantee fails only at the joiner boundary, where a server
    /// remembers data in memory it never got upstream — so a joiner releasing
    /// under an unsent join stashes its copy instead and the host merges it on
    /// take. Restoring this rule for releases (from presence truth, for a
    /// time) would then corrupt the stash it just folded in.
    /// </summary>
    public static GrantDecision Decide(bool isOwner, bool isInUse, bool requesterHasAccess, double reservedUntil, double now)
    {
        // This overload assumes the owner uses the container soon, so any unexpired reservation
        // blocks the grant.
        return Decide(isOwner, isInUse, requesterHasAccess, reservedUntil, now, ownerUsesSoon: true);
    }

    /// <summary>
    /// The reservation protects a grant for a nearby machine the request is
    /// already known to serve; only the protection is paid for by the holder
    /// doing anything about it. Without a need confirmed by a present holder,
    /// a poll that outlived the machine's van would hold the lock through the
    /// whole window and starve the next van.
    /// </summary>
    public static GrantDecision Decide(bool isOwner, bool isInUse, bool requesterHasAccess, double reservedUntil, double now, bool ownerUsesSoon)
    {
        // Checks run in a fixed order, so a non-owner always reports NotOwner even when the
        // container is also in use.
        if (!isOwner)
        {
            return GrantDecision.NotOwner;
        }

        if (isInUse)
        {
            return GrantDecision.InUse;
        }

        if (!requesterHasAccess)
        {
            return GrantDecision.NoAccess;
        }

        // At now == reservedUntil the reservation has lapsed and the lock is granted.
        return ownerUsesSoon && now < reservedUntil ? GrantDecision.Reserved : GrantDecision.Grant;
    }

    /// <summary>
    /// When both parties want a container and the owner confirmedly needs it,
    /// the requester steps back if running outranks the owner. Comparing the
    /// running flags alone is useless: they are equal exactly in this
    /// situation, so it is the player-id tiebreak that does the real work —
    /// otherwise the requesting full machine always beats the idle holder.
    /// </summary>
    public static GrantDecision Decide(bool isOwner, bool isInUse, bool requesterHasAccess, double reservedUntil, double now, bool ownerUsesSoon, bool ownerHeldNeedsIt, long ownerPlayerId, long requesterPlayerId)
    {
        // The lower player id keeps the container, so between the same two players the same one
        // always wins a contest.
        if (isOwner && !isInUse && requesterHasAccess && ownerHeldNeedsIt && ownerPlayerId < requesterPlayerId)
        {
            return GrantDecision.Reserved;
        }

        return Decide(isOwner, isInUse, requesterHasAccess, reservedUntil, now, ownerUsesSoon);
    }
}
