namespace ChestNetwork.Core.Multiplayer;

/// <summary>
/// What an expired container lock costs the player who let it run dry.
/// </summary>
public static class ExpiredGrantPolicy
{
    /// <summary>
    /// <paramref name="localRevision"/> is the editing revision this client
    /// recorded when it asked for the lock; <paramref name="grantedRevision"/>
    /// is the one the host confirmed.
    /// </summary>
    public static ExpiredGrantAction Decide(
        bool isOwner,
        uint localRevision,
        uint grantedRevision)
    {
        // Only the owner acts on an expired lock.
        if (!isOwner)
        {
            return ExpiredGrantAction.None;
        }
        // A recorded revision older than the confirmed one hands the lock back; an equal or newer
        // one keeps it.
        if (localRevision < grantedRevision)
        {
            return ExpiredGrantAction.HandBack;
        }
        return ExpiredGrantAction.Use;
    }
}
