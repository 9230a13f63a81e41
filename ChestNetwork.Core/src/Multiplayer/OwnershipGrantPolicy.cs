/*
 * Decides a request for the container's owner by checking ownership, current use, the requester's
 * access and a pending reservation in that order, returning the first that blocks.
 */
namespace ChestNetwork.Core.Multiplayer;

/// <summary>
/// Whether the owner of a container hands it to a player who asks to work on it.
/// </summary>
public static class OwnershipGrantPolicy
{
    /// <summary>
    /// Treats the owner as about to use the container, so an unexpired reservation blocks the
    /// request.
    /// </summary>
    public static GrantDecision Decide(
        bool isOwner,
        bool isInUse,
        bool requesterHasAccess,
        double reservedUntil,
        double now) =>
        Decide(isOwner, isInUse, requesterHasAccess, reservedUntil, now, true);

    public static GrantDecision Decide(
        bool isOwner,
        bool isInUse,
        bool requesterHasAccess,
        double reservedUntil,
        double now,
        bool ownerUsesSoon)
    {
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
        if (ownerUsesSoon && now < reservedUntil)
        {
            return GrantDecision.Reserved;
        }
        return GrantDecision.Grant;
    }
}
