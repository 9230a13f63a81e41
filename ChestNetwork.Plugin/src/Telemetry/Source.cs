namespace ChestNetwork.Plugin.Telemetry;

/// <summary>
/// Configuration sections by where their values come from. The telemetry section holds the
/// player's own answer on this machine, never a server's, and is the one left out of the
/// reported settings.
/// </summary>
internal static class Source
{
    public const string Local = PluginSettings.TelemetrySection;
}
