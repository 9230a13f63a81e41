// Stand-in for the game's characters and their surroundings: Humanoid (an inventory and the items
// it wears), Player (the local player: what it aims at, Use and placement as its Update reads the
// buttons, requirements checked against its inventory, resources consumed, crafting station,
// messages), Game (the profile of who plays, the world level), PlayerProfile, MessageHud (the
// messages shown, kept for whoever reads the screen), CraftingStation and StationExtension.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : MonoBehaviour
{
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;

    [NonSerialized] public Inventory m_inventory = new("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;

    /// <summary>A character other than the player shows no messages.</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && (item == m_rightItem || item == m_leftItem || item == m_helmetItem || item == m_chestItem
                         || item == m_legItem || item == m_shoulderItem || item == m_utilityItem);

    /// <summary>Worn in the place of its type, replacing what was there.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (!item.IsEquipable()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield: UnequipItem(m_leftItem); m_leftItem = item; break;
            default: UnequipItem(m_rightItem); m_rightItem = item; break;
        }
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (item == m_rightItem) m_rightItem = null;
        if (item == m_leftItem) m_leftItem = null;
        if (item == m_helmetItem) m_helmetItem = null;
        if (item == m_chestItem) m_chestItem = null;
        if (item == m_legItem) m_legItem = null;
        if (item == m_shoulderItem) m_shoulderItem = null;
        if (item == m_utilityItem) m_utilityItem = null;
        item.m_equipped = false;
    }

    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (IsItemEquiped(item)) UnequipItem(item);
        else return EquipItem(item);
        return true;
    }

    /// <summary>An equipable item is put on or taken off; food is eaten.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        inventory ??= m_inventory;
        if (item.IsEquipable()) ToggleEquipped(item);
        else if (item.m_shared.m_food > 0f && inventory.RemoveOneItem(item)) Message(MessageHud.MessageType.Center, "Consumed " + item.m_shared.m_name);
    }
}

public class Player : Humanoid
{
    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild,
    }

    public static Player m_localPlayer;

    public string m_playerName = "Player";
    public long m_playerID;

    /// <summary>What the player looks at (Use acts on it).</summary>
    [NonSerialized] public GameObject m_hovering;
    /// <summary>The piece chosen with the hammer: the player is in place mode while one is chosen.</summary>
    [NonSerialized] public Piece m_selectedPiece;
    /// <summary>Where the ghost of the chosen piece stands.</summary>
    [NonSerialized] public Vector3 m_placePosition;
    /// <summary>Whether the chosen piece can be placed here now (its station and its materials).</summary>
    [NonSerialized] public bool m_placeAllowed;
    [NonSerialized] public bool m_noPlacementCost;
    [NonSerialized] public bool m_teleporting;
    [NonSerialized] public CraftingStation m_currentStation;
    [NonSerialized] public readonly HashSet<string> m_knownMaterial = new();
    [NonSerialized] private readonly List<ItemDrop.ItemData> m_equipQueue = new();

    /// <summary>Makes this the local player, with the id and name of the profile played.</summary>
    public void SetLocalPlayer()
    {
        m_localPlayer = this;
        var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (profile == null) return;
        m_playerID = profile.GetPlayerID();
        m_playerName = profile.GetName();
    }

    public long GetPlayerID() => m_playerID;

    public string GetPlayerName() => m_playerName;

    /// <summary>Not while a menu, the inventory or a popup is up, nor while teleporting.</summary>
    public bool TakeInput() => !InventoryGui.IsVisible() && !UnifiedPopup.IsVisible() && !IsTeleporting();

    public bool IsTeleporting() => m_teleporting;

    public bool InPlaceMode() => m_selectedPiece != null;

    public Piece GetSelectedPiece() => m_selectedPiece;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    public void RemoveEquipAction(ItemDrop.ItemData item) => m_equipQueue.Remove(item);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    /// <summary>Acts on what is looked at: its Interactable (on it or above it) takes the Use.</summary>
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        var interactable = go != null ? go.GetComponentInParent<Interactable>() : null;
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    /// <summary>The station (when the recipe needs one) and the materials.</summary>
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (!discover && recipe.m_craftingStation != null
            && (m_currentStation == null || m_currentStation.m_name != recipe.m_craftingStation.m_name || m_currentStation.GetLevel() < recipe.m_minStationLevel))
            return false;
        return HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }

    /// <summary>Enough of each material in the inventory for amount crafts (known materials when discovering).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (var requirement in piece.m_resources.Where(r => r.m_resItem != null))
        {
            var name = requirement.m_resItem.m_itemData.m_shared.m_name;
            if (discover ? !m_knownMaterial.Contains(name) : m_inventory.CountItems(name) < requirement.GetAmount(qualityLevel) * amount)
                return false;
        }
        return true;
    }

    /// <summary>For building: a station of the piece's kind in range, and the materials (none without placement cost).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece.m_craftingStation != null && mode == RequirementMode.CanBuild
            && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null)
            return false;
        if (m_noPlacementCost) return true;
        foreach (var requirement in piece.m_resources.Where(r => r.m_resItem != null))
        {
            var name = requirement.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.IsKnown ? !m_knownMaterial.Contains(name)
                : mode == RequirementMode.CanAlmostBuild ? !m_inventory.HaveItem(name)
                : m_inventory.CountItems(name) < requirement.m_amount)
                return false;
        }
        return true;
    }

    /// <summary>Takes the materials of multiplier crafts at that quality from the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var requirement in requirements.Where(r => r.m_resItem != null))
        {
            var amount = requirement.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    /// <summary>In place mode, Attack places the chosen piece when its requirements are met.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode() || !takeInput || !ZInput.GetButtonDown("Attack")) return;
        var piece = m_selectedPiece;
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "Missing requirements");
            return;
        }
        var placed = Instantiate(piece.gameObject, m_placePosition, Quaternion.identity).GetComponent<Piece>();
        placed.SetCreator(GetPlayerID());
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 0);
    }

    /// <summary>The build menu's answer for the chosen piece.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBuildGuiInput()
    {
        m_placeAllowed = InPlaceMode() && HaveRequirements(m_selectedPiece, RequirementMode.CanBuild);
    }

    private void Awake() => m_inventory.m_onChanged = () => m_knownMaterial.UnionWith(m_inventory.GetAllItems().Select(item => item.m_shared.m_name));

    /// <summary>The local player's frame: Use on what it looks at (AltPlace held makes it the
    /// alternative use), then placement and the build menu.</summary>
    private void Update()
    {
        if (this != m_localPlayer) return;
        var takeInput = TakeInput();
        if (takeInput && m_hovering != null && ZInput.GetButtonDown("Use")) Interact(m_hovering, false, ZInput.GetButton("AltPlace"));
        UpdatePlacement(takeInput, Time.deltaTime);
        if (InPlaceMode()) UpdateBuildGuiInput();
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }
}

public enum PlayerStatType
{
    ArmorStandUses,
}

public class PlayerProfile
{
    private readonly string m_playerName;
    private readonly long m_playerID;

    public readonly Dictionary<PlayerStatType, float> m_playerStats = new();

    public PlayerProfile(string playerName, long playerID)
    {
        m_playerName = playerName;
        m_playerID = playerID;
    }

    public long GetPlayerID() => m_playerID;

    public string GetName() => m_playerName;
}

public class Game : MonoBehaviour
{
    public static int m_worldLevel;

    [NonSerialized] public PlayerProfile m_playerProfile = new("Player", 1L);

    public static Game instance { get; private set; }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f) =>
        m_playerProfile.m_playerStats[stat] = m_playerProfile.m_playerStats.TryGetValue(stat, out var count) ? count + amount : amount;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    /// <summary>Every message shown, localized, oldest first, until whoever reads the screen takes them.</summary>
    public readonly List<(MessageType type, string text)> m_messages = new();

    public static MessageHud instance { get; private set; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        var shown = Localization.instance.Localize(text);
        m_messages.Add((type, amount > 1 ? $"{shown} x{amount}" : shown));
    }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class CraftingStation : MonoBehaviour, Interactable, Hoverable
{
    public static readonly List<CraftingStation> m_allStations = new();

    public string m_name = "$piece_workbench";
    public float m_rangeBuild = 20f;
    public float m_extraRangePerLevel = 4f;
    /// <summary>Upgrades items rather than crafting them.</summary>
    public bool m_upgrader;
    public EffectList m_repairItemDoneEffects = new();

    /// <summary>1, and one more for each extension of its kind in reach.</summary>
    public int GetLevel() => 1 + StationExtension.m_allExtensions.Count(extension => extension.m_craftingStation != null
        && extension.m_craftingStation.m_name == m_name
        && Vector3.Distance(extension.transform.position, transform.position) <= extension.m_maxStationDistance);

    public float GetStationBuildRange() => m_rangeBuild + m_extraRangePerLevel * (GetLevel() - 1);

    /// <summary>A station of that name whose build range reaches the point, or null.</summary>
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        m_allStations.Find(station => station.m_name == name && Vector3.Distance(station.transform.position, point) <= station.GetStationBuildRange());

    /// <summary>Use makes it the player's station and opens the inventory on the crafting side.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user is not Player player) return false;
        player.SetCraftingStation(this);
        InventoryGui.instance.Show(null);
        return true;
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] Use");

    private void Awake() => m_allStations.Add(this);

    private void OnDestroy() => m_allStations.Remove(this);
}

public class StationExtension : MonoBehaviour
{
    public static readonly List<StationExtension> m_allExtensions = new();

    /// <summary>The station prefab it extends (matched by name).</summary>
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    /// <summary>Whether several of it count.</summary>
    public bool m_stack;

    private void Awake() => m_allExtensions.Add(this);

    private void OnDestroy() => m_allExtensions.Remove(this);
}
