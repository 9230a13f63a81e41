using System;

namespace ChestNetwork.Telemetry
{
	/// One running game's id, reported as `service.instance.id`: random, 32 hex digits, nothing
	/// taken from the machine or the player.
	public static class SessionId
	{
		public static string New() => Guid.NewGuid().ToString("N");
	}
}
