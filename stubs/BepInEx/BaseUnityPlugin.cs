// Stand-in for the mod loader's plug-in base (BepInEx): a plug-in is a MonoBehaviour whose class
// carries BepInPlugin; its Config is the file <GUID>.cfg in Paths.ConfigPath, read when the
// plug-in is made; its Logger is a log source of its name; Bootstrap.Chainloader lists it.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = Version;
    }

    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
}

public static class Paths
{
    /// <summary>The folder of the plug-ins' .cfg files; by default "config" in the working directory.</summary>
    public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");

    /// <summary>The game's executable name; "valheim_server" on a dedicated server.</summary>
    public static string ProcessName { get; set; } = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
}

/// <summary>A plug-in as the chainloader lists it.</summary>
public sealed class PluginInfo
{
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        var metadata = (BepInPlugin?)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
            ?? throw new InvalidOperationException($"{GetType().Name} carries no BepInPlugin attribute.");
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
        Bootstrap.Chainloader.PluginInfos[metadata.GUID] = new PluginInfo();
    }

    public ConfigFile Config { get; }

    public ManualLogSource Logger { get; }
}
