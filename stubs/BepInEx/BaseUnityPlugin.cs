// Stand-in for the mod loader's plug-in base (BepInEx): a plug-in is a MonoBehaviour whose class
// carries BepInPlugin; its Config is the file <GUID>.cfg in Paths.ConfigPath, read when the
// plug-in is made.
using System;
using System.IO;
using BepInEx.Configuration;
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
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        var metadata = (BepInPlugin?)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
            ?? throw new InvalidOperationException($"{GetType().Name} carries no BepInPlugin attribute.");
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
    }

    public ConfigFile Config { get; }
}
