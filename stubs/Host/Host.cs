// The host's session: plays the mod loader (config folder in the working directory, the plug-in
// made on a GameObject, Awake once, Update every frame as time advances) and the engine and game
// around it (the world of World.cs as a listen server with the local player on it). Frames, key
// presses and what the player sees on screen are here; the commands are in Commands*.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using ChestNetwork.Plugin;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace ChestNetwork.Host;

internal static class Host
{
    /// <summary>The length of one frame, in seconds (a 20 fps game).</summary>
    public const float FrameSeconds = 0.05f;

    public static BaseUnityPlugin Plugin { get; private set; }
    public static World World { get; private set; }
    public static GameObject Root { get; private set; }
    public static Player Player { get; private set; }
    public static InventoryGui Gui => InventoryGui.instance;
    public static bool Quitting { get; set; }
    public static bool InWorld => Root;

    private static string s_worldFile;
    /// <summary>Pieces placed by `place`, still known by name after `logout` and `start`.</summary>
    public static readonly List<World.Placed> Placed = new();
    private static FejdStartup s_menu;
    private static PopupBase s_shownPopup;

    /// <summary>The game starts: the mod loader makes the plug-in, the start scene (main menu and
    /// popups) is shown, then the world is entered, as a player choosing it and Start does.</summary>
    public static void Start(string worldFile)
    {
        // The mod loader: the plug-in's config in ./config; made before the world so that its
        // ZNet.Awake patches see the session start.
        Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "config");
        Utils.s_saveDataPath = Path.Combine(Directory.GetCurrentDirectory(), "saves");
        Plugin = new GameObject("BepInEx").AddComponent<ChestNetworkPlugin>();
        Console.WriteLine($"Config {Plugin.Config.ConfigFilePath}: {Plugin.Config.Count()} entries.");

        // The start scene: its main menu, and the popup layer.
        var scene = new GameObject("StartScene");
        var mainMenu = new GameObject("MainMenu");
        mainMenu.transform.SetParent(scene.transform, false);
        s_menu = scene.AddComponent<FejdStartup>();
        s_menu.m_mainMenu = mainMenu;
        scene.AddComponent<UnifiedPopup>();
        s_worldFile = worldFile;
        EnterWorld();
    }

    /// <summary>The world of the file as a listen server (no dedicated flag) with the local
    /// player on it; loaded from its save when there is one.</summary>
    public static void EnterWorld()
    {
        s_menu.m_mainMenu.SetActive(false);
        World = World.Read(s_worldFile);
        Root = new GameObject("World");
        Root.AddComponent<ZNet>().m_isServer = true;
        Root.AddComponent<ZNetScene>();
        Root.AddComponent<ZoneSystem>();
        Root.AddComponent<ObjectDB>();
        Root.AddComponent<Game>();
        Root.AddComponent<MessageHud>();
        ZNet.instance.OpenServer(true);
        World.MakePrefabs();
        World.Pieces.AddRange(Placed);
        Game.instance.m_playerProfile = new PlayerProfile(World.PlayerName, World.PlayerId);
        World.AddWords();
        new GameObject("Gui", typeof(RectTransform)).AddComponent<InventoryGui>();

        ZNet.m_world = new global::World(World.Name, World.Uid);
        var saved = File.Exists(ZNet.m_world.GetDBPath());
        if (!ZNet.instance.LoadWorld()) throw new IOException("the world's save could not be read");

        Player = new GameObject("Player").AddComponent<Player>();
        Player.SetLocalPlayer();
        Player.transform.position = World.PlayerAt;
        World.Equip(Player);
        if (!saved) World.MakePieces(Player);
        Console.WriteLine($"World {World.Name} {(saved ? "loaded from its save" : "built")}: {World.Pieces.Count} pieces, "
                          + $"{ObjectDB.instance.m_items.Count} items, {ObjectDB.instance.m_recipes.Count} recipes; "
                          + $"{Player.GetPlayerName()} at {Parse.Of(Player.transform.position)}.");
        Frames(1);
    }

    /// <summary>Back to the main menu, as the game's Logout: the world is saved, the peers let go,
    /// every object of the world destroyed.</summary>
    public static void Logout()
    {
        ZNet.instance.Shutdown();
        foreach (var view in ZNetScene.instance.m_instances.Values.ToArray()) Object.DestroyImmediate(view.gameObject);
        foreach (var drop in ItemDrop.s_instances.ToArray()) Object.DestroyImmediate(drop.gameObject);
        Object.DestroyImmediate(Player.gameObject);
        Object.DestroyImmediate(Gui.gameObject);
        Object.DestroyImmediate(World.Holder);
        Object.DestroyImmediate(Root);
        Commands.Peers.Clear();
        s_menu.m_mainMenu.SetActive(true);
        Frames(1);
    }

    /// <summary>n frames of the engine: Start, Update of every behaviour (the plug-in's too), coroutines.</summary>
    public static void Frames(int n, float seconds = FrameSeconds)
    {
        for (var i = 0; i < n && !Quitting; i++) EngineLoop.Tick(seconds);
    }

    /// <summary>Frames run after a key press, so that what it started has a moment (a fifth
    /// of a second) to show, as it would on screen.</summary>
    public const int SettleFrames = 4;

    /// <summary>Holds the keys (Input System control names, "leftShift", "e", "digit1"...;
    /// "mouse/leftButton" is the mouse's), lets one frame see them pressed, releases them, then
    /// runs SettleFrames more.</summary>
    public static void Press(params string[] controls)
    {
        var keys = controls.Select(Control).ToArray();
        foreach (var key in keys) key.Press();
        Frames(1);
        foreach (var key in keys.Reverse()) key.Release();
        Frames(SettleFrames);
    }

    public static UnityEngine.InputSystem.Controls.ButtonControl Control(string name)
    {
        var control = name.StartsWith("mouse", StringComparison.OrdinalIgnoreCase)
            ? Mouse.current[name.Substring(6)]
            : Keyboard.current[name];
        return control ?? throw new ArgumentException($"no key '{name}'");
    }

    /// <summary>What appeared on screen since the last look: messages, a new popup.</summary>
    public static void ShowScreen()
    {
        var hud = MessageHud.instance;
        if (hud != null)
        {
            foreach (var (type, text) in hud.m_messages)
                Say($"{(type == MessageHud.MessageType.Center ? "centre" : "top-left")}: {Shown(text)}");
            hud.m_messages.Clear();
        }
        var popup = UnifiedPopup.Current;
        if (popup != s_shownPopup && popup is YesNoPopup question) Say($"popup: {question.header} | {question.text} [yes/no]");
        s_shownPopup = popup;
    }

    public static void Say(string text) => Console.WriteLine("  " + text.Replace("\n", "\n  "));

    /// <summary>A text as the screen shows it: its rich-text tags rendered (left out here).</summary>
    public static string Shown(string text) => System.Text.RegularExpressions.Regex.Replace(text, "<[^>]+>", string.Empty);

    /// <summary>A piece of the world by its name in the world file (or given by `place`), found
    /// among the instances by its prefab and place; "NAME.PART" is a part of it (a switch).</summary>
    public static GameObject Find(string name)
    {
        var dot = name.IndexOf('.');
        var whole = dot < 0 ? name : name[..dot];
        var placed = World.Pieces.Find(p => string.Equals(p.Name, whole, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"no piece '{whole}' (see `pieces`)");
        var view = ZNetScene.instance.m_instances.Values.FirstOrDefault(v => v
            && Utils.GetPrefabName(v.gameObject) == placed.Prefab && Vector3.Distance(v.transform.position, placed.Position) < 0.01f)
            ?? throw new ArgumentException($"{whole} is not there (destroyed, or out of the active area)");
        if (dot < 0) return view.gameObject;
        var part = view.transform.Find(name[(dot + 1)..]) ?? throw new ArgumentException($"{whole} has no part '{name[(dot + 1)..]}'");
        return part.gameObject;
    }

    /// <summary>What the game shows for an item: its localized name, count, quality and wear.</summary>
    public static string Describe(ItemDrop.ItemData item)
    {
        var text = $"{Localization.instance.Localize(item.m_shared.m_name)} x{item.m_stack}";
        if (item.m_quality > 1) text += $" q{item.m_quality}";
        if (item.m_shared.m_useDurability) text += $" ({Mathf.CeilToInt(item.m_durability)}/{Mathf.CeilToInt(item.GetMaxDurability())})";
        if (item.m_equipped) text += " [equipped]";
        return text;
    }

    public static void ShowInventory(Inventory inventory)
    {
        var items = inventory.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
        Say($"{Localization.instance.Localize(inventory.GetName())} ({inventory.GetWidth()}x{inventory.GetHeight()}, {items.Count} stacks"
            + $", weight {inventory.GetTotalWeight():0.#}){(items.Count == 0 ? ": empty" : ":")}");
        foreach (var item in items) Say($"  {item.m_gridPos.x},{item.m_gridPos.y}  {Describe(item)}");
    }

    public static void Stop()
    {
        if (InWorld) ZNet.instance.Shutdown();
        Application.Quit();
        if (InWorld) Object.DestroyImmediate(Root);
        if (Plugin) Object.DestroyImmediate(Plugin.gameObject);
    }
}
