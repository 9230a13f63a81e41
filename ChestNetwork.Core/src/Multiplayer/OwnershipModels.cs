namespace ChestNetwork.Core.Multiplayer
{
    /// <summary>
    /// What the server answered for a claim on a container.
    /// </summary>
    public enum GrantDecision
    {
        Grant,
        NotOwner,
        InUse,
        NoAccess,
        /// <summary>
        /// Reserved is kept apart from InUse, which marks a container already open.
        /// </summary>
        Reserved,
    }

    /// <summary>
    /// What a local client does with a grant that arrives after the opening was abandoned.
    /// </summary>
    public enum ExpiredGrantAction
    {
        None,
        Use,
        /// <summary>
        /// Use keeps the late grant; HandBack returns it so the container is released.
        /// </summary>
        HandBack,
    }

    /// <summary>
    /// Where a client's opening of a container stands in the claim path.
    /// </summary>
    public enum OwnershipState
    {
        /// <summary>
        /// Idle means no claim is in progress for this opening.
        /// </summary>
        Idle,

        /// <summary>A claim is requested; nothing local yet.</summary>
        Requested,

        /// <summary>Claim sent; waiting for the verdict.</summary>
        AwaitingData,

        /// <summary>Refused.</summary>
        Unavailable,
    }
}
