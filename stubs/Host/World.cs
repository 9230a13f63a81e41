// Stand-in for the game's world: read from a small text file (stubs/Host/world.txt, its format at
// its top) into the prefabs the game ships (items, recipes, pieces) and a listen server's world
// (the local player with inventory and equipment, pieces standing at their places), built through
// the game's own classes (the stand-ins of stubs/Game) as the game builds them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ChestNetwork.Host;

internal sealed class World
{
    /// <summary>A line of the file: its kind, its plain words and its key=value options.</summary>
    internal sealed record Line(int Number, string Kind, string[] Words, Dictionary<string, string> Options)
    {
        public string Word(int i) => i < Words.Length ? Words[i] : throw new FormatException($"line {Number}: {Kind} needs more words");

        public string Opt(string key, string fallback = "") => Options.TryGetValue(key, out var value) ? value : fallback;

        public float Float(string key, float fallback) => Options.TryGetValue(key, out var value) ? Parse.Float(value) : fallback;

        public int Int(string key, int fallback) => Options.TryGetValue(key, out var value) ? int.Parse(value, CultureInfo.InvariantCulture) : fallback;

        public bool Flag(string key) => Words.Contains(key);
    }

    /// <summary>A piece standing in the world, found again by its prefab and place (it may have
    /// been remade by ZNetScene, or loaded from a save).</summary>
    internal sealed record Placed(string Name, string Prefab, Vector3 Position);

    private readonly List<Line> _lines;
    private GameObject _holder;

    /// <summary>The inactive object the prefabs live under.</summary>
    public GameObject Holder => _holder;

    public string Name { get; private set; } = "HostWorld";
    public long Uid { get; private set; } = 1;
    public string PlayerName { get; private set; } = "Player";
    public long PlayerId { get; private set; } = 1;
    public Vector3 PlayerAt { get; private set; }

    /// <summary>Item and piece prefabs by name.</summary>
    public readonly Dictionary<string, GameObject> Prefabs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>The game words of the world's items and pieces (token without $ → text).</summary>
    public readonly Dictionary<string, string> Words = new();
    public readonly List<Placed> Pieces = new();

    private World(List<Line> lines) => _lines = lines;

    public static World Read(string path) => new(File.ReadAllLines(path).Select((text, i) => Tokenize(i + 1, text)).Where(l => l != null).ToList());

    /// <summary>Words split on spaces, "a quoted text" is one word, # starts a comment.</summary>
    private static Line Tokenize(int number, string text)
    {
        var words = new List<string>();
        var i = 0;
        while (i < text.Length)
        {
            if (char.IsWhiteSpace(text[i])) { i++; continue; }
            if (text[i] == '#') break;
            var quoted = text[i] == '"';
            var start = quoted ? ++i : i;
            while (i < text.Length && (quoted ? text[i] != '"' : !char.IsWhiteSpace(text[i]))) i++;
            words.Add(text.Substring(start, i - start));
            if (quoted) i++;
        }
        if (words.Count == 0) return null;
        // Options are the words after the kind that hold '='. Each is split at its first '=', so a
        // value may itself hold '='. A key given twice, in any case, makes ToDictionary throw an
        // ArgumentException, which Program reports as a world that could not be made.
        var options = words.Skip(1).Where(w => w.Contains('=')).ToDictionary(w => w[..w.IndexOf('=')], w => w[(w.IndexOf('=') + 1)..], StringComparer.OrdinalIgnoreCase);
        return new Line(number, words[0], words.Skip(1).Where(w => !w.Contains('=')).ToArray(), options);
    }

    /// <summary>The game's prefabs: items, pieces, recipes (before the world is loaded).</summary>
    public void MakePrefabs()
    {
        _holder = new GameObject("prefabs");
        _holder.SetActive(false);
        foreach (var line in _lines)
        {
            switch (line.Kind)
            {
                case "world": Name = line.Word(0); Uid = long.Parse(line.Word(1), CultureInfo.InvariantCulture); break;
                case "player": PlayerName = line.Word(0); PlayerId = long.Parse(line.Word(1), CultureInfo.InvariantCulture); PlayerAt = Parse.Vector(line.Word(2)); break;
                case "item": MakeItem(line); break;
                // A piece's cost, station and fuel are looked up with Prefab while its line is
                // read, so the items and stations it names must stand on earlier lines. Otherwise
                // Prefab throws ArgumentException.
                case "piece": MakePiece(line); break;
                case "word": Words[line.Word(0)] = line.Word(1); break;
                case "recipe": case "put": case "inv": case "key": break;
                default: throw new FormatException($"line {line.Number}: unknown kind '{line.Kind}'");
            }
        }
        // Recipes get their own pass after every item and piece line. This lets a recipe line come
        // before the items and stations it names, which Prefab would otherwise not find.
        foreach (var line in _lines.Where(l => l.Kind == "recipe")) MakeRecipe(line);
        // Only a Placed record is kept here. The objects themselves are made by Put when
        // MakePieces runs.
        foreach (var line in _lines.Where(l => l.Kind == "put"))
            Pieces.Add(new Placed(line.Word(0), line.Word(1), Parse.Vector(line.Word(2))));
    }

    /// <summary>The pieces standing in a new world, and its keys.</summary>
    public void MakePieces(Player player)
    {
        foreach (var line in _lines.Where(l => l.Kind == "key")) ZoneSystem.instance.SetGlobalKey(Enum.Parse<GlobalKeys>(line.Word(0), true));
        foreach (var line in _lines.Where(l => l.Kind == "put")) Put(line, player);
    }

    /// <summary>The local player's inventory and what it wears. A line with at= is a stack of its
    /// own, made as the game's add makes it (here in a one-cell inventory of its own) and put in
    /// that cell as the game's add at a position puts it; a line without goes where the game's add
    /// puts it, onto a stack of the same item when there is one.</summary>
    public void Equip(Player player)
    {
        var inventory = player.GetInventory();
        foreach (var line in _lines.Where(l => l.Kind == "inv"))
        {
            var count = int.Parse(line.Word(1), CultureInfo.InvariantCulture);
            var item = line.Options.TryGetValue("at", out var at)
                ? new Inventory(string.Empty, null, 1, 1).AddItem(line.Word(0), count, line.Int("quality", 1), 0, 0L, string.Empty)
                : inventory.AddItem(line.Word(0), count, line.Int("quality", 1), 0, 0L, string.Empty);
            // at is null when the line has no at= option, so only a positioned stack goes through
            // this second AddItem. If that cell refuses it, item becomes null and the line fails
            // just below.
            if (item != null && at != null)
            {
                var cell = at.Split(',').Select(int.Parse).ToArray();
                if (!inventory.AddItem(item, new Vector2i(cell[0], cell[1]))) item = null;
            }
            if (item == null) throw new FormatException($"line {line.Number}: {line.Word(0)} is no item, or does not fit");
            if (line.Options.ContainsKey("worn")) item.m_durability = line.Float("worn", item.m_durability);
            if (line.Flag("equip")) player.EquipItem(item);
        }
    }

    /// <summary>The text of every item and piece token, added after each SetupLanguage.</summary>
    public void AddWords()
    {
        foreach (var word in Words) Localization.instance.AddWord(word.Key, word.Value);
    }

    public GameObject Prefab(string name) =>
        Prefabs.TryGetValue(name, out var prefab) ? prefab : throw new ArgumentException($"no prefab '{name}'");

    private GameObject Child(Component parent, string name, params Type[] components)
    {
        var go = new GameObject(name, components);
        go.transform.SetParent(parent != null ? parent.transform : _holder.transform, false);
        return go;
    }

    private void MakeItem(Line line)
    {
        var prefab = Child(null, line.Word(0));
        prefab.AddComponent<ZNetView>().m_persistent = false;
        var drop = prefab.AddComponent<ItemDrop>();
        var token = "item_" + line.Word(0).ToLowerInvariant();
        Words[token] = line.Word(1);
        var shared = new ItemDrop.ItemData.SharedData
        {
            m_name = "$" + token,
            m_itemType = Enum.Parse<ItemDrop.ItemData.ItemType>(line.Opt("type", "Material"), true),
            m_maxStackSize = line.Int("stack", 1),
            m_maxQuality = line.Int("quality", 1),
            m_weight = line.Float("weight", 1f),
            m_icons = new[] { new Sprite() },
            m_useDurability = line.Options.ContainsKey("durability"),
            m_maxDurability = line.Float("durability", 100f),
            m_armor = line.Float("armor", 0f),
            m_setName = line.Opt("set"),
            m_food = line.Float("food", 0f),
        };
        drop.m_itemData.m_shared = shared;
        drop.m_itemData.m_durability = shared.m_maxDurability;
        drop.m_itemData.m_dropPrefab = prefab;
        // What the player can wear or hold shows on the body (and on an armor stand) from its attach point.
        if (drop.m_itemData.IsEquipable()) Child(drop, "attach");
        Prefabs[prefab.name] = prefab;
        ZNetScene.instance.m_prefabs.Add(prefab);
        ObjectDB.instance.m_items.Add(prefab);
    }

    private void MakeRecipe(Line line)
    {
        var item = Prefab(line.Word(0)).GetComponent<ItemDrop>();
        // perlevel uses the same Item:count form as needs. Requirements looks each needed item up
        // in it, and an item missing from perlevel gets 0 more per level.
        var perLevel = Parse.Amounts(line.Opt("perlevel")).ToDictionary(a => a.item, a => a.count);
        ObjectDB.instance.m_recipes.Add(new Recipe
        {
            name = "Recipe_" + line.Word(0),
            m_item = item,
            m_amount = line.Int("amount", 1),
            m_craftingStation = Station(line.Opt("station")),
            m_repairStation = Station(line.Opt("repair")),
            m_minStationLevel = line.Int("level", 1),
            m_resources = Requirements(line.Opt("needs"), perLevel),
        });
    }

    private CraftingStation Station(string piece) => piece.Length == 0 ? null : Prefab(piece).GetComponent<CraftingStation>();

    private Piece.Requirement[] Requirements(string amounts, Dictionary<string, int> perLevel = null) =>
        Parse.Amounts(amounts).Select(a => new Piece.Requirement
        {
            m_resItem = Prefab(a.item).GetComponent<ItemDrop>(),
            m_amount = a.count,
            m_amountPerLevel = perLevel != null && perLevel.TryGetValue(a.item, out var more) ? more : 0,
        }).ToArray();

    /// <summary>ZNetView first, then Piece, WearNTear, then the piece's own part, as the game's prefabs hold them.</summary>
    private void MakePiece(Line line)
    {
        var name = line.Word(0);
        var kind = line.Word(2);
        var prefab = Child(null, name);
        prefab.AddComponent<ZNetView>();
        var piece = prefab.AddComponent<Piece>();
        var token = "piece_" + name.ToLowerInvariant();
        Words[token] = line.Word(1);
        var shown = "$" + token;
        piece.m_name = shown;
        piece.m_icon = new Sprite();
        piece.m_resources = Requirements(line.Opt("cost"));
        piece.m_craftingStation = Station(line.Opt("station"));
        prefab.AddComponent<WearNTear>();
        switch (kind)
        {
            case "workbench":
                var station = prefab.AddComponent<CraftingStation>();
                station.m_name = shown;
                station.m_rangeBuild = line.Float("range", 20f);
                break;
            case "chest":
                var container = prefab.AddComponent<Container>();
                // "3x4" gives width 3 and height 4. A size with no 'x' has no second part and
                // fails on size[1].
                var size = line.Opt("size", "5x2").Split('x').Select(int.Parse).ToArray();
                (container.m_name, container.m_width, container.m_height) = (shown, size[0], size[1]);
                container.m_privacy = Enum.Parse<Container.PrivacySetting>(line.Opt("privacy", "Public"), true);
                break;
            case "smelter":
                var ore = Child(prefab.transform, "ore").AddComponent<Switch>();
                var maxFuel = line.Int("maxfuel", 20);
                // With maxfuel=0 the smelter has no fuel switch and no fuel item, so no fuel=
                // option is read for it.
                var wood = maxFuel > 0 ? Child(prefab.transform, "fuel").AddComponent<Switch>() : null;
                var smelter = prefab.AddComponent<Smelter>();
                (smelter.m_name, smelter.m_addOreSwitch, smelter.m_addWoodSwitch) = (shown, ore, wood);
                smelter.m_fuelItem = maxFuel > 0 ? Prefab(line.Opt("fuel")).GetComponent<ItemDrop>() : null;
                smelter.m_maxOre = line.Int("maxore", 10);
                smelter.m_maxFuel = maxFuel;
                smelter.m_fuelPerProduct = line.Int("fuelper", 2);
                smelter.m_secPerProduct = line.Float("sec", 30f);
                foreach (var pair in line.Opt("ore").Split(',', StringSplitOptions.RemoveEmptyEntries))
                    smelter.m_conversion.Add(new Smelter.ItemConversion
                    {
                        m_from = Prefab(pair.Split('>')[0]).GetComponent<ItemDrop>(),
                        m_to = Prefab(pair.Split('>')[1]).GetComponent<ItemDrop>(),
                    });
                break;
            case "cooking":
                var food = Child(prefab.transform, "food").AddComponent<Switch>();
                var fuel = Child(prefab.transform, "fuel").AddComponent<Switch>();
                var cooking = prefab.AddComponent<CookingStation>();
                (cooking.m_name, cooking.m_addFoodSwitch, cooking.m_addFuelSwitch) = (shown, food, fuel);
                cooking.m_fuelItem = Prefab(line.Opt("fuel")).GetComponent<ItemDrop>();
                cooking.m_maxFuel = line.Int("maxfuel", 10);
                cooking.m_secPerFuel = line.Float("secperfuel", 60f);
                break;
            case "fireplace":
                var fire = prefab.AddComponent<Fireplace>();
                fire.m_name = shown;
                fire.m_fuelItem = Prefab(line.Opt("fuel")).GetComponent<ItemDrop>();
                fire.m_maxFuel = line.Float("maxfuel", 10f);
                fire.m_startFuel = line.Float("start", 3f);
                fire.m_secPerFuel = line.Float("secperfuel", 3f);
                break;
            case "stand":
                var switches = line.Opt("slots").Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(slot => (slot, sw: Child(prefab.transform, slot.ToLowerInvariant()).AddComponent<Switch>())).ToList();
                var stand = prefab.AddComponent<ArmorStand>();
                stand.m_name = shown;
                foreach (var (slot, sw) in switches)
                {
                    var vis = Enum.Parse<ArmorStand.VisSlot>(slot, true);
                    var entry = new ArmorStand.ArmorStandSlot { m_switch = sw, m_slot = vis };
                    entry.m_supportedTypes.AddRange(Supported(vis));
                    stand.m_slots.Add(entry);
                }
                break;
            case "ward":
                var ward = prefab.AddComponent<PrivateArea>();
                ward.m_name = shown;
                ward.m_radius = line.Float("radius", 10f);
                break;
            case "plain":
                break;
            default:
                throw new FormatException($"line {line.Number}: unknown piece kind '{kind}'");
        }
        Prefabs[name] = prefab;
        ZNetScene.instance.m_prefabs.Add(prefab);
    }

    private static IEnumerable<ItemDrop.ItemData.ItemType> Supported(ArmorStand.VisSlot slot)
    {
        switch (slot)
        {
            case ArmorStand.VisSlot.Helmet: return new[] { ItemDrop.ItemData.ItemType.Helmet };
            case ArmorStand.VisSlot.Chest: return new[] { ItemDrop.ItemData.ItemType.Chest };
            case ArmorStand.VisSlot.Legs: return new[] { ItemDrop.ItemData.ItemType.Legs };
            case ArmorStand.VisSlot.Shoulder: return new[] { ItemDrop.ItemData.ItemType.Shoulder };
            case ArmorStand.VisSlot.Utility: return new[] { ItemDrop.ItemData.ItemType.Utility };
            case ArmorStand.VisSlot.HandLeft: return new[] { ItemDrop.ItemData.ItemType.Shield };
            default:
                return new[]
                {
                    ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeapon,
                    ItemDrop.ItemData.ItemType.Bow, ItemDrop.ItemData.ItemType.Tool, ItemDrop.ItemData.ItemType.Torch,
                };
        }
    }

    /// <summary>A piece made at its place, with its creator, its contents and state.</summary>
    private void Put(Line line, Player player)
    {
        var go = Object.Instantiate(Prefab(line.Word(1)), Parse.Vector(line.Word(2)), Quaternion.identity);
        // Without creator= the piece belongs to the local player passed in.
        var creator = line.Options.ContainsKey("creator") ? long.Parse(line.Opt("creator"), CultureInfo.InvariantCulture) : player.GetPlayerID();
        go.GetComponent<Piece>().SetCreator(creator);
        var zdo = go.GetComponent<ZNetView>().GetZDO();
        // Stacks go in through the game's add, so they fill the chest as it would. A stack that
        // does not fit stops the whole world from being made.
        if (go.GetComponent<Container>() is { } container)
            foreach (var (item, count) in Parse.Amounts(line.Opt("items")))
                if (container.GetInventory().AddItem(item, count, 1, 0, 0L, string.Empty) == null)
                    throw new FormatException($"line {line.Number}: {item} x{count} does not fit in {line.Word(0)}");
        if (go.GetComponent<Smelter>() is { } smelter)
        {
            if (line.Options.ContainsKey("fuel")) smelter.SetFuel(line.Float("fuel", 0f));
            foreach (var (item, count) in Parse.Amounts(line.Opt("ore")))
                for (var i = 0; i < count; i++) smelter.QueueOre(item);
        }
        if (go.GetComponent<CookingStation>() is { } cooking && line.Options.ContainsKey("fuel")) cooking.SetFuel(line.Float("fuel", 0f));
        if (go.GetComponent<Fireplace>() != null && line.Options.ContainsKey("fuel")) zdo.Set(ZDOVars.s_fuel, line.Float("fuel", 0f));
        if (go.GetComponent<PrivateArea>() is { } ward) ward.SetEnabled(line.Flag("on"));
    }
}

/// <summary>The plain forms of the world file and the commands.</summary>
internal static class Parse
{
    public static float Float(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>"x,y,z" (y is up); "x,z" stands on the ground.</summary>
    public static Vector3 Vector(string text)
    {
        var parts = text.Split(',').Select(Float).ToArray();
        return parts.Length == 2 ? new Vector3(parts[0], 0f, parts[1]) : new Vector3(parts[0], parts[1], parts[2]);
    }

    /// <summary>"Wood:10,Stone:2".</summary>
    public static IEnumerable<(string item, int count)> Amounts(string text) =>
        text.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(part =>
        {
            var bits = part.Split(':');
            return (bits[0], bits.Length > 1 ? int.Parse(bits[1], CultureInfo.InvariantCulture) : 1);
        });

    public static string Of(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "{0:0.##},{1:0.##},{2:0.##}", v.x, v.y, v.z);
}
