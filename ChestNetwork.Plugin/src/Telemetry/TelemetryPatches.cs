using HarmonyLib;

namespace ChestNetwork.Plugin.Telemetry;

/// <summary>
/// Invalidation only, so the client's role memo tracks the world it has in hand.
/// </summary>
internal static class TelemetryPatches
{
    /// <summary>
    /// Both postfixes run after the original method, and only while telemetry is on. Leaving a
    /// world and opening a server each clear the role memo.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
    private static class WorldLeft
    {
        private static void Postfix()
        {
            if (ModTelemetry.IsOn) ModTelemetry.OnRoleChange();
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OpenServer))]
    private static class ServerOpened
    {
        private static void Postfix()
        {
            if (ModTelemetry.IsOn) ModTelemetry.OnRoleChange();
        }
    }
}
