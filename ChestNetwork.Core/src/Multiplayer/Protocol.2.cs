namespace ChestNetwork.Core.Multiplayer;

public static class Protocol
{
    /// <summary>
    /// The wire version also names the mod build's own release version, so
    /// the join banner can say what each side runs. Infrastructure — hotfix
    /// replacement keeps the version until a release that changes the wire
    /// format — and pure multiplayer work both count only toward releases.
    /// </summary>
    public const int Version = 4;

    public static bool IsCompatible(int remoteVersion)
    {
        // Only an exact match is compatible. There is no range of accepted versions.
        return remoteVersion == Version;
    }
}
