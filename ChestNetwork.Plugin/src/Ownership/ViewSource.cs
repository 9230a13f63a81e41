namespace ChestNetwork.Plugin.Ownership;

/// <summary>
/// Whether a view was computed this frame or reused from a stored result.
/// </summary>
internal enum ViewSource
{
    /// <summary>Computed this frame.</summary>
    Fresh,
    /// <summary>Reusing the stored truth within the TTL; not an error state.</summary>
    Cached,
}
