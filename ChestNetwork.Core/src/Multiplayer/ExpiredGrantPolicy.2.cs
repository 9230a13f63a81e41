namespace ChestNetwork.Core.Multiplayer;

public static class ExpiredGrantPolicy
{
    /// <summary>
    /// Decides what to do when a granted lock's confirmation window lapses
    /// without the data confirmation arriving.
    ///
    /// Use needs the revision the grant named. A strictly older one means the
    /// newer data was lost to loss or reordering: that copy is a guess, and a
    /// machine operating on a guess corrupts the container self-sealingly —
    /// the changes sync as confirmed owner data, and everyone else subtracts
    /// them at their false stamp, then stamps the same figure as authority.
    /// Handing back is always safe: only a genuine owner keeps a grant, and
    /// the real owner still holds the current copy.
    ///
    /// An equal or newer local copy is safe to use, because whoever removed
    /// the lock delivered it and changed nothing since. Also the tiebreak for
    /// a close contest that briefly left both parties holding — equal
    /// revisions, so only one starves.
    /// </summary>
    public static ExpiredGrantAction Decide(bool isOwner, uint localRevision, uint grantedRevision)
    {
        // A non-owner has nothing to use or hand back, whatever the revisions say.
        if (!isOwner)
        {
            return ExpiredGrantAction.None;
        }

        // Example: local 7 with granted 8 hands back, while local 8 or 9 uses the copy.
        return localRevision < grantedRevision ? ExpiredGrantAction.HandBack : ExpiredGrantAction.Use;
    }
}
