namespace ChestNetwork.Core.Multiplayer;

/// <summary>
/// Wire-protocol constants and compatibility checks, free of game types.
/// </summary>
public static class Protocol
{
	public const int Version = 6;

	/// <summary>
	/// Exact match only: any other version, older or newer, is incompatible.
	/// </summary>
	public static bool IsCompatible(int remoteVersion) => remoteVersion == Version;
}
