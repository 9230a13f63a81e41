// The host's commands: one per line on standard input. Each is a method of this class marked
// [Command], in the file of its area (Commands.*.cs); a new command is a new method there, found
// by the table below. Every command acts through the game's own methods, as the game would call
// them when the player does that, never through the plug-in's classes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace ChestNetwork.Host;

[AttributeUsage(AttributeTargets.Method)]
internal sealed class CommandAttribute(string name, string usage, string help) : Attribute
{
    public string Name { get; } = name;
    public string Usage { get; } = usage;
    public string Help { get; } = help;

    /// <summary>Also on the main menu (the others need the world).</summary>
    public bool Menu { get; set; }
}

internal static partial class Commands
{
    private static readonly SortedDictionary<string, (CommandAttribute about, MethodInfo run)> Table = new(
        typeof(Commands).GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .Where(m => m.GetCustomAttribute<CommandAttribute>() != null)
            .ToDictionary(m => m.GetCustomAttribute<CommandAttribute>()!.Name, m => (m.GetCustomAttribute<CommandAttribute>()!, m)));

    /// <summary>Echoes the line as "> line", runs it, then shows what appeared on screen.</summary>
    public static void Run(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith('#')) return;
        Console.WriteLine("> " + line);
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            if (!Table.TryGetValue(words[0].ToLowerInvariant(), out var command))
                throw new ArgumentException($"unknown command '{words[0]}' (see `help`)");
            if (!Host.InWorld && !command.about.Menu) throw new ArgumentException("on the main menu: `start` enters the world");
            command.run.Invoke(null, new object[] { words.Skip(1).ToArray() });
        }
        catch (Exception e)
        {
            var error = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
            if (FromGameOrPlugin(error)) Console.WriteLine("  exception: " + error);
            else Host.Say(error is IndexOutOfRangeException ? "error: missing words; " + Usage(words[0]) : "error: " + error.Message);
        }
        Host.ShowScreen();
    }

    /// <summary>Thrown in the game, the engine or a plug-in (shown whole, as the game's log shows
    /// it), not by the host reading a command.</summary>
    private static bool FromGameOrPlugin(Exception error) =>
        new System.Diagnostics.StackTrace(error).GetFrames().Any(frame => frame.GetMethod()?.DeclaringType?.Assembly.GetName().Name is { } name
            && name != typeof(Commands).Assembly.GetName().Name && !name.StartsWith("System", StringComparison.Ordinal)
            && !name.StartsWith("Microsoft", StringComparison.Ordinal));

    private static string Usage(string name) =>
        Table.TryGetValue(name.ToLowerInvariant(), out var command) ? $"usage: {command.about.Name} {command.about.Usage}" : string.Empty;

    internal static int Int(string text) => int.Parse(text, CultureInfo.InvariantCulture);

    [Command("help", "[COMMAND]", "lists the commands, or tells how to use one", Menu = true)]
    private static void Help(string[] args)
    {
        foreach (var (name, (about, _)) in Table.Where(c => args.Length == 0 || c.Key == args[0].ToLowerInvariant()))
            Host.Say($"{(name + " " + about.Usage).TrimEnd(),-38} {about.Help}");
    }

    [Command("frames", "N [SECONDS]", "runs N frames of the game (each SECONDS long, 0.05 by default)", Menu = true)]
    private static void Frames(string[] args)
    {
        var n = args.Length > 0 ? Int(args[0]) : 1;
        Host.Frames(n, args.Length > 1 ? Parse.Float(args[1]) : Host.FrameSeconds);
        Host.Say($"{n} frames; time {UnityEngine.Time.time:0.##} s, frame {UnityEngine.Time.frameCount}");
    }

    [Command("wait", "SECONDS", "lets that much game time pass, frame by frame", Menu = true)]
    private static void Wait(string[] args) => Frames(new[] { Math.Max(1, (int)Math.Ceiling(Parse.Float(args[0]) / Host.FrameSeconds)).ToString(CultureInfo.InvariantCulture) });

    [Command("quit", "", "saves, stops the server and quits the game (as at the end of the input)", Menu = true)]
    private static void Quit(string[] args) => Host.Quitting = true;

    [Command("logout", "", "saves and leaves the world for the main menu (where the game asks its questions)")]
    private static void Logout(string[] args)
    {
        if (!Host.InWorld) throw new ArgumentException("already on the main menu");
        Host.Logout();
        Host.Say("on the main menu");
    }

    [Command("start", "", "from the main menu, enters the world again (loading its save)", Menu = true)]
    private static void StartWorld(string[] args)
    {
        if (Host.InWorld) throw new ArgumentException("already in the world");
        Host.EnterWorld();
    }

    [Command("save", "", "saves the world (as the game's autosave and menu do)")]
    private static void Save(string[] args)
    {
        ZNet.instance.Save();
        Host.Say($"saved {ZNet.m_world.GetDBPath()}");
    }

    [Command("language", "NAME", "switches the game's language (English, German, French...)", Menu = true)]
    private static void Language(string[] args)
    {
        Localization.instance.SetupLanguage(args[0]);
        Host.World.AddWords();
        Host.Say($"language {Localization.instance.GetSelectedLanguage()}");
    }

    [Command("patches", "", "the game's methods the plug-ins patched with Harmony, and their patches", Menu = true)]
    private static void Patches(string[] args)
    {
        var methods = Harmony.GetAllPatchedMethods().OrderBy(m => m.DeclaringType?.Name).ThenBy(m => m.Name).ToList();
        Host.Say($"{methods.Count} patched methods:");
        foreach (var method in methods)
        {
            var info = Harmony.GetPatchInfo(method);
            var kinds = new[] { ("prefix", info.Prefixes.Count), ("postfix", info.Postfixes.Count), ("transpiler", info.Transpilers.Count), ("finalizer", info.Finalizers.Count) }
                .Where(k => k.Item2 > 0).Select(k => $"{k.Item2} {k.Item1}");
            Host.Say($"  {method.DeclaringType?.Name}.{method.Name}: {string.Join(", ", kinds)}");
        }
    }

    [Command("config", "[SECTION.KEY [VALUE]]", "the plug-in's config file; or one entry; or sets it (as a config manager does)", Menu = true)]
    private static void Config(string[] args)
    {
        var config = Host.Plugin.Config;
        if (args.Length == 0)
        {
            foreach (var line in File.ReadAllLines(config.ConfigFilePath)) Host.Say(line);
            return;
        }
        var dot = args[0].LastIndexOf('.');
        var entry = config.FirstOrDefault(e => string.Equals(e.Key.Section, args[0][..Math.Max(0, dot)], StringComparison.OrdinalIgnoreCase)
                                              && string.Equals(e.Key.Key, args[0][(dot + 1)..], StringComparison.OrdinalIgnoreCase)).Value
            ?? throw new ArgumentException($"no entry '{args[0]}'");
        if (args.Length > 1)
        {
            var text = string.Join(' ', args.Skip(1));
            var type = entry.SettingType;
            entry.BoxedValue = type == typeof(string) ? text
                : type.IsEnum ? Enum.Parse(type, text.Replace(" ", string.Empty), true)
                : type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
        Host.Say($"[{entry.Definition.Section}] {entry.Definition.Key} = {Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture)}");
    }
}
