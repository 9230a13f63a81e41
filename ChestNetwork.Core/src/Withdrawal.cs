namespace ChestNetwork.Core;

/// <summary>
/// One draw of an item from one source, as planned by the core.
/// </summary>
/// <param name="ContainerId">
/// Which container to draw from, as a <see cref="ContainerSnapshot.Id"/>. <see
/// langword="null"/> marks the player's own inventory, which is always considered first.
/// </param>
/// <param name="ItemId">What is taken.</param>
/// <param name="Quality">The quality tier taken from the source.</param>
/// <param name="Amount">The units taken from the source.</param>
public sealed record Withdrawal(string? ContainerId, string ItemId, int Quality, long Amount)
{
    /// <summary>
    /// Whether this draws from the player's own inventory rather than from a container.
    /// </summary>
    public bool IsFromInventory => ContainerId == null;
}
