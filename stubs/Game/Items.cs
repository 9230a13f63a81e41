// Stand-in for the game's items: ItemDrop (an item lying in the world, and the prefab an item is
// made from) with ItemData (one stack: its shared description, amount, quality, durability, place
// in a grid, equipped state, crafter, variant, world level), written to and read from a ZPackage
// or a ZDO; Inventory (a grid of stacks that adds, moves and removes items, counts them and is
// saved whole); ObjectDB (the item prefabs and recipes); Recipe; Piece (a buildable piece, its
// requirements, its creator); and Version (the game's version and the item data's version).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Version
{
    /// <summary>The versions of the item data format; 108 added the world level.</summary>
    public enum Item
    {
        WorldLevel = 108,
        Current = WorldLevel,
    }

    public static GameVersion CurrentVersion => new(0, 219, 16);
}

public readonly struct GameVersion
{
    public GameVersion(int major, int minor, int patch) => (m_major, m_minor, m_patch) = (major, minor, patch);

    public readonly int m_major;
    public readonly int m_minor;
    public readonly int m_patch;

    public override string ToString() => $"{m_major}.{m_minor}.{m_patch}";
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs,
            Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish,
            TwoHandedWeaponLeft, AmmoNonEquipable, Trinket,
        }

        /// <summary>What every item of a kind shares: not copied with the item.</summary>
        public class SharedData
        {
            public string m_name = string.Empty;
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_useDurability;
            public bool m_canBeReparied = true;
            public float m_armor;
            public float m_food;
            public string m_setName = string.Empty;
            public bool m_questItem;
        }

        public SharedData m_shared = new();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = string.Empty;
        public GameObject m_dropPrefab;

        /// <summary>A copy sharing the same SharedData.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Math.Min(m_variant, m_shared.m_icons.Length - 1)];

        /// <summary>Whether the two would stack together.</summary>
        public bool IsSameType(ItemData other) =>
            other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality
            && m_variant == other.m_variant && m_worldLevel == other.m_worldLevel;

        public bool IsEquipable() => m_shared.m_itemType is ItemType.Helmet or ItemType.Chest or ItemType.Legs or ItemType.Shoulder
            or ItemType.Utility or ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.Bow or ItemType.Shield
            or ItemType.Torch or ItemType.Tool;

        public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;

        public float GetWeight() => m_shared.m_weight * m_stack;

        /// <summary>The prefab's name hash first, then the stack's own values.</summary>
        public void Save(ZPackage pkg)
        {
            pkg.Write(m_dropPrefab != null ? m_dropPrefab.name.GetStableHashCode() : 0);
            pkg.Write(m_stack);
            pkg.Write(m_durability);
            pkg.Write(m_gridPos.x);
            pkg.Write(m_gridPos.y);
            pkg.Write(m_equipped);
            pkg.Write(m_quality);
            pkg.Write(m_variant);
            pkg.Write(m_crafterID);
            pkg.Write(m_crafterName);
            pkg.Write(m_pickedUp);
            pkg.Write(m_worldLevel);
        }

        /// <summary>What Save wrote; the shared data and prefab are the known prefab's, when it is known.</summary>
        public static (int prefabHash, ItemData item) Load(ZPackage pkg, Version.Item version)
        {
            var hash = pkg.ReadInt();
            var item = new ItemData
            {
                m_stack = pkg.ReadInt(),
                m_durability = pkg.ReadSingle(),
                m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt()),
                m_equipped = pkg.ReadBool(),
                m_quality = pkg.ReadInt(),
                m_variant = pkg.ReadInt(),
                m_crafterID = pkg.ReadLong(),
                m_crafterName = pkg.ReadString(),
                m_pickedUp = pkg.ReadBool(),
            };
            if (version >= Version.Item.WorldLevel) item.m_worldLevel = pkg.ReadInt();
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            if (prefab != null)
            {
                item.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                item.m_dropPrefab = prefab;
            }
            return (hash, item);
        }
    }

    public ItemData m_itemData = new();

    public static readonly List<ItemDrop> s_instances = new();

    /// <summary>An instance of the item's prefab lying there, holding amount of the item.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }

    /// <summary>Kept under keys of the slot index ("0_stack"...), as the game keeps items on stands.</summary>
    public static void SaveToZDO(ItemData item, ZDO zdo, int index)
    {
        zdo.Set(index + "_durability", item.m_durability.ToString(System.Globalization.CultureInfo.InvariantCulture));
        zdo.Set(index + "_stack", item.m_stack);
        zdo.Set(index + "_quality", item.m_quality);
        zdo.Set(index + "_variant", item.m_variant);
        zdo.Set(index + "_crafterID", item.m_crafterID);
        zdo.Set(index + "_crafterName", item.m_crafterName);
        zdo.Set(index + "_worldLevel", item.m_worldLevel);
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo, int index)
    {
        item.m_durability = float.Parse(zdo.GetString(index + "_durability", item.m_durability.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            System.Globalization.CultureInfo.InvariantCulture);
        item.m_stack = zdo.GetInt(index + "_stack", item.m_stack);
        item.m_quality = zdo.GetInt(index + "_quality", item.m_quality);
        item.m_variant = zdo.GetInt(index + "_variant", item.m_variant);
        item.m_crafterID = zdo.GetLong(index + "_crafterID", item.m_crafterID);
        item.m_crafterName = zdo.GetString(index + "_crafterName", item.m_crafterName);
        item.m_worldLevel = zdo.GetInt(index + "_worldLevel", item.m_worldLevel);
    }

    private void Awake()
    {
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        s_instances.Add(this);
    }

    private void OnDestroy() => s_instances.Remove(this);
}

public class Inventory
{
    public string m_name;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);
    public float GetTotalWeight() => m_inventory.Sum(item => item.GetWeight());

    /// <summary>The first empty cell row by row, or (-1, -1).</summary>
    public Vector2i FindEmptySlot()
    {
        for (var y = 0; y < m_height; y++)
            for (var x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public bool CanAddItem(GameObject prefab, int stack = -1) => CanAddItem(prefab.GetComponent<ItemDrop>().m_itemData, stack);

    /// <summary>Room in the stacks of the same type and in the empty cells.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        var room = m_inventory.Where(other => other.IsSameType(item)).Sum(other => Math.Max(0, other.m_shared.m_maxStackSize - other.m_stack));
        return room + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    /// <summary>Tops up the stacks of the same type, then puts the rest (this very item) in an
    /// empty cell; false, with nothing added, when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        foreach (var other in m_inventory.Where(other => other.IsSameType(item)).ToArray())
        {
            var moved = Math.Min(item.m_stack, other.m_shared.m_maxStackSize - other.m_stack);
            if (moved <= 0) continue;
            other.m_stack += moved;
            item.m_stack -= moved;
            if (item.m_stack == 0) break;
        }
        while (item.m_stack > 0)
        {
            var part = item.m_stack > item.m_shared.m_maxStackSize ? item.Clone() : item;
            part.m_stack = Math.Min(item.m_stack, item.m_shared.m_maxStackSize);
            if (part != item) item.m_stack -= part.m_stack;
            part.m_gridPos = FindEmptySlot();
            m_inventory.Add(part);
            if (part == item) break;
        }
        Changed();
        return true;
    }

    /// <summary>Into that cell: an empty one takes the item, one of the same type takes it whole
    /// when it has the room; false otherwise.</summary>
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        var there = GetItemAt(pos.x, pos.y);
        if (there == null)
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        else if (there.IsSameType(item) && there.m_stack + item.m_stack <= there.m_shared.m_maxStackSize)
        {
            there.m_stack += item.m_stack;
        }
        else
        {
            return false;
        }
        Changed();
        return true;
    }

    /// <summary>Moves up to amount of the item into that cell (empty, or of the same type, as far as
    /// the stack has room), taking what it placed off item.m_stack; true when all of amount went.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        var there = GetItemAt(x, y);
        int placed;
        if (there == null)
        {
            placed = Math.Min(amount, item.m_shared.m_maxStackSize);
            var part = item.Clone();
            part.m_stack = placed;
            part.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(part);
        }
        else if (there.IsSameType(item))
        {
            placed = Math.Max(0, Math.Min(amount, there.m_shared.m_maxStackSize - there.m_stack));
            there.m_stack += placed;
        }
        else
        {
            return false;
        }
        item.m_stack -= placed;
        Changed();
        return placed == amount;
    }

    /// <summary>A new stack (or stacks) of the prefab's item; null when the prefab is unknown or does not fit.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) return null;
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_durability = item.GetMaxDurability();
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_pickedUp = pickedUp;
        item.m_worldLevel = Game.m_worldLevel;
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    /// <summary>Takes amount off the stack, the whole stack when that is all.</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>Takes amount of that item by name (of that quality, or any when -1), unequipped
    /// stacks first, smallest first.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        foreach (var item in m_inventory.Where(item => item.m_shared.m_name == name && (itemQuality < 0 || item.m_quality == itemQuality))
                     .OrderBy(item => item.m_equipped).ThenBy(item => item.m_stack).ToArray())
        {
            if (amount <= 0) break;
            var taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    /// <summary>How many of that item by name (of that quality, or any when negative).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(item => item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)).Sum(item => item.m_stack);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(item => item.m_shared.m_name == name);

    /// <summary>Moves amount of an item of another inventory into the cell (x, y) here.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        var there = GetItemAt(x, y);
        if (there != null && there != item && !there.IsSameType(item)) return false;
        var before = item.m_stack;
        AddItem(item, amount, x, y);
        var moved = before - item.m_stack;
        item.m_stack = before;
        fromInventory.RemoveItem(item, moved);
        return moved > 0;
    }

    /// <summary>Every item of the other inventory that fits comes here.</summary>
    public void MoveAll(Inventory fromInventory)
    {
        foreach (var item in fromInventory.m_inventory.ToArray())
            if (AddItem(item.Clone())) fromInventory.RemoveItem(item);
    }

    /// <summary>The stacks of the other inventory that this one holds the type of come here (not
    /// equipped ones).</summary>
    public int StackAll(Inventory fromInventory)
    {
        var moved = 0;
        foreach (var item in fromInventory.m_inventory.ToArray())
        {
            if (item.m_equipped || !m_inventory.Any(other => other.IsSameType(item))) continue;
            var copy = item.Clone();
            var before = copy.m_stack;
            if (!CanAddItem(copy)) continue;
            AddItem(copy);
            fromInventory.RemoveItem(item);
            moved += before;
        }
        return moved;
    }

    /// <summary>The stand-in draws nothing: raiseEvents and flash (the screen's refresh and
    /// highlight) change nothing here; the owner's m_onChanged always hears of it.</summary>
    public void Changed(bool raiseEvents = true, bool flash = false) => m_onChanged?.Invoke();

    /// <summary>The item data version, the number of stacks, then each stack (ItemData.Save).</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write((int)Version.Item.Current);
        pkg.Write((ushort)m_inventory.Count);
        foreach (var item in m_inventory) item.Save(pkg);
    }

    /// <summary>Stacks of an unknown prefab are left out.</summary>
    public void Load(ZPackage pkg)
    {
        var version = (Version.Item)pkg.ReadInt();
        var count = pkg.ReadUShort();
        m_inventory.Clear();
        for (var i = 0; i < count; i++)
        {
            var (_, item) = ItemDrop.ItemData.Load(pkg, version);
            if (item.m_dropPrefab != null) m_inventory.Add(item);
            else Debug.LogWarning($"{m_name}: an item of an unknown prefab was left out.");
        }
        Changed();
    }
}

public class ObjectDB : MonoBehaviour
{
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();

    public static ObjectDB instance { get; private set; }

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);

    public GameObject GetItemPrefab(int hash) => m_items.Find(item => item.name.GetStableHashCode() == hash);

    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.Find(recipe => recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        /// <summary>Needed only when upgrading (at a station that upgrades).</summary>
        public bool m_upgraderResource;

        /// <summary>The amount for that quality: m_amount for the first, m_amountPerLevel per level above.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = string.Empty;
    public Sprite m_icon;
    public Requirement[] m_resources = Array.Empty<Requirement>();
    public CraftingStation m_craftingStation;

    [NonSerialized] public ZNetView m_nview;

    public bool IsPlacedByPlayer() => GetCreator() != 0L;

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;

    public void SetCreator(long uid)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public bool IsCreator() => Player.m_localPlayer != null && GetCreator() == Player.m_localPlayer.GetPlayerID();

    /// <summary>The world key that makes this piece cost nothing to build.</summary>
    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;

    private void Awake() => m_nview = GetComponent<ZNetView>();
}
