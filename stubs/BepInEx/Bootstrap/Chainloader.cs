// Stand-in for the mod loader's chainloader (BepInEx.Bootstrap): the plug-ins made so far, by GUID.
using System.Collections.Generic;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
}
