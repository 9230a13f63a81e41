namespace ChestNetwork.Plugin.Ownership;

/// <summary>
/// Which claim a waiter joins: player actions or background polling.
/// </summary>
internal enum ActionLane
{
    /// <summary>
    /// Player is the default value, so an unset lane joins the player claim.
    /// </summary>
    Player,
    Background,
}
