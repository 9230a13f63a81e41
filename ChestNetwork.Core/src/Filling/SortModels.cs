namespace ChestNetwork.Core.Filling
{
    /// <summary>When the player's inventory is used as a destination.</summary>
    public enum InventoryUse
    {
        /// <summary>The player's inventory is never used.</summary>
        Never,

        /// <summary>The player's inventory is used first.</summary>
        First,

        /// <summary>The player's inventory is used last.</summary>
        Last,
    }

    /// <summary>
    /// Whether reserves are counted across the whole network or per container.
    /// </summary>
    public enum ReserveScope
    {
        /// <summary>
        /// Network counts a reserve once across all containers; PerContainer keeps it in each one.
        /// </summary>
        Network,
        PerContainer,
    }
}
