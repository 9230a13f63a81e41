namespace ChestNetwork.Plugin;

/// <summary>
/// The flavour this build was made as. A plain build is not the Nexus Mods one and carries no
/// label: the load line names no flavour, and the telemetry question is asked at the main menu.
/// </summary>
internal static class BuildDistribution
{
    public const string Label = "";
    public static readonly bool IsNexus = false;
}
