namespace ChestNetwork.Core.Filling
{
    /// <summary>
    /// The outcome of a quick-fill.
    /// </summary>
    public enum FillStatus
    {
        Filled,
        Partial,
        /// <summary>
        /// AlreadyFull means nothing was needed; NothingAvailable means something was needed but
        /// none could be found.
        /// </summary>
        AlreadyFull,
        NothingAvailable,
        NoAction,
    }
}
