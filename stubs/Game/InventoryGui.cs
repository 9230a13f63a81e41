// Stand-in for the game's inventory screen (InventoryGui) and its parts: the player's grid, the
// container area (name, weight with its icon, grid with a scrollbar, Take all and Stack all), the
// crafting side (recipes of the current station, four requirement rows with res_icon, res_name and
// res_amount, the craft button with its tooltip, the repair button), the split dialog, and dragging
// an item between grids. It builds its widgets when made. The inventory key opens and closes it;
// clicks on a grid cell go through InventoryGrid.OnLeftClick/OnRightClick to OnSelectedItem and
// OnRightClickItem, as the game's cells do. A craft runs m_craftDuration seconds, then DoCrafting.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    /// <summary>A recipe on offer: a new item, or the upgrade of ItemData; whether it can be crafted now.</summary>
    public class RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData itemData, bool canCraft)
        {
            Recipe = recipe;
            ItemData = itemData;
            CanCraft = canCraft;
        }

        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public bool CanCraft { get; }
    }

    public InventoryGrid m_playerGrid;
    public RectTransform m_container;
    public InventoryGrid m_containerGrid;
    public TMP_Text m_containerName;
    public TMP_Text m_containerWeight;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public RectTransform m_crafting;
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public Button m_craftButton;
    public Button m_repairButton;
    public GameObject[] m_recipeRequirementList;
    public UIGroupHandler[] m_uiGroups;
    public SplitDialog m_splitDialog;
    public float m_autoCloseDistance = 4f;
    public float m_craftDuration = 2f;

    [NonSerialized] public Container m_currentContainer;
    [NonSerialized] public bool m_firstContainerUpdate = true;
    [NonSerialized] public GameObject m_dragGo;
    [NonSerialized] public ItemDrop.ItemData m_dragItem;
    [NonSerialized] public Inventory m_dragInventory;
    [NonSerialized] public int m_dragAmount = 1;
    [NonSerialized] public readonly List<RecipeDataPair> m_availableRecipes = new();
    [NonSerialized] public RecipeDataPair m_selectedRecipe = new(null, null, false);
    [NonSerialized] public bool m_inUpgradeTab;
    [NonSerialized] public float m_craftTimer = -1f;
    [NonSerialized] public Recipe m_craftRecipe;
    [NonSerialized] public ItemDrop.ItemData m_craftUpgradeItem;
    [NonSerialized] public bool m_multiCrafting;
    [NonSerialized] public int m_multiCraftAmount = 1;
    [NonSerialized] private bool m_visible;

    public static InventoryGui instance { get; private set; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public bool InCraftTab() => !m_inUpgradeTab;

    public bool InUpradeTab() => m_inUpgradeTab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        if (container != null) m_currentContainer = container;
        m_firstContainerUpdate = true;
        UpdateCraftingPanel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        CloseContainer();
        SetupDragItem(null, null, 1);
        m_splitDialog.gameObject.SetActive(false);
        m_craftTimer = -1f;
        if (Player.m_localPlayer != null) Player.m_localPlayer.SetCraftingStation(null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsContainerOpen() => m_currentContainer != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseContainer()
    {
        if (m_dragInventory != null && Player.m_localPlayer != null && m_dragInventory != Player.m_localPlayer.GetInventory()) SetupDragItem(null, null, 1);
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }

    /// <summary>The open container's grid and texts while this session owns it and the player is
    /// near; it closes when either stops.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainer(Player player)
    {
        var container = m_currentContainer;
        if (container == null || !container.m_nview.IsValid() || !container.m_nview.IsOwner()
            || Vector3.Distance(container.transform.position, player.transform.position) > m_autoCloseDistance)
        {
            if (!ReferenceEquals(m_currentContainer, null)) CloseContainer();
            m_container.gameObject.SetActive(false);
            return;
        }
        container.SetInUse(true);
        m_container.gameObject.SetActive(true);
        var inventory = container.GetInventory();
        m_containerGrid.UpdateInventory(inventory, null, m_dragItem);
        m_containerName.text = Localization.instance.Localize(inventory.GetName());
        m_containerWeight.text = Mathf.CeilToInt(inventory.GetTotalWeight()).ToString();
        if (!m_firstContainerUpdate) return;
        m_containerGrid.ResetView();
        m_firstContainerUpdate = false;
    }

    /// <summary>A click on a cell: with an item held, it goes there; otherwise the item of the cell
    /// is picked up (Select), split (Split), moved to the other grid (Move) or dropped (Drop).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        var player = Player.m_localPlayer;
        if (player == null || player.IsTeleporting()) return;
        if (m_dragGo != null)
        {
            var to = grid.GetInventory();
            if (to != player.GetInventory() && m_dragItem.m_equipped) player.UnequipItem(m_dragItem);
            if (!(m_dragInventory == to && item == m_dragItem)) to.MoveItemToThis(m_dragInventory, m_dragItem, m_dragAmount, pos.x, pos.y);
            SetupDragItem(null, null, 1);
            UpdateCraftingPanel();
            return;
        }
        if (item == null) return;
        var from = grid.GetInventory();
        switch (mod)
        {
            case InventoryGrid.Modifier.Move:
                if (m_currentContainer == null) return;
                var other = from == player.GetInventory() ? m_currentContainer.GetInventory() : player.GetInventory();
                if (item.m_equipped) player.UnequipItem(item);
                if (other.AddItem(item.Clone())) from.RemoveItem(item);
                break;
            case InventoryGrid.Modifier.Split:
                if (item.m_stack > 1) ShowSplitDialog(item, from);
                break;
            case InventoryGrid.Modifier.Drop:
                if (item.m_equipped) player.UnequipItem(item);
                ItemDrop.DropItem(item, item.m_stack, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
                from.RemoveItem(item);
                break;
            default:
                SetupDragItem(item, from, item.m_stack);
                break;
        }
        UpdateCraftingPanel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && Player.m_localPlayer != null) Player.m_localPlayer.UseItem(grid.GetInventory(), item, true);
    }

    /// <summary>The held item is dropped in front of the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDropOutside()
    {
        var player = Player.m_localPlayer;
        if (m_dragGo == null || player == null) return;
        if (m_dragItem.m_equipped) player.UnequipItem(m_dragItem);
        ItemDrop.DropItem(m_dragItem, m_dragAmount, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
        m_dragInventory.RemoveItem(m_dragItem, m_dragAmount);
        SetupDragItem(null, null, 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTakeAll()
    {
        if (m_currentContainer == null || Player.m_localPlayer == null) return;
        SetupDragItem(null, null, 1);
        Player.m_localPlayer.GetInventory().MoveAll(m_currentContainer.GetInventory());
    }

    /// <summary>The player's stacks of the kinds the container holds go into it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStackAll()
    {
        var player = Player.m_localPlayer;
        if (m_currentContainer == null || player == null) return;
        SetupDragItem(null, null, 1);
        var moved = m_currentContainer.GetInventory().StackAll(player.GetInventory());
        player.Message(MessageHud.MessageType.Center, "Stacked " + moved);
    }

    /// <summary>Holds amount of the item of that inventory (or nothing with a null item).</summary>
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null)
        {
            Destroy(m_dragGo);
            m_dragGo = null;
            m_dragItem = null;
            m_dragInventory = null;
        }
        if (item == null) return;
        m_dragGo = new GameObject("drag_item", typeof(RectTransform));
        m_dragGo.transform.SetParent(transform, false);
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    public void ShowSplitDialog(ItemDrop.ItemData item, Inventory fromInventory)
    {
        m_splitDialog.m_item = item;
        m_splitDialog.m_inventory = fromInventory;
        m_splitDialog.UpdateLimits(item.m_stack, true);
        m_splitDialog.gameObject.SetActive(true);
    }

    /// <summary>The split dialog's OK: its amount is held.</summary>
    public void OnSplitOk()
    {
        m_splitDialog.gameObject.SetActive(false);
        SetupDragItem(m_splitDialog.m_item, m_splitDialog.m_inventory, m_splitDialog.m_value);
    }

    /// <summary>The recipes on offer: in the craft tab those of the current station (or none) whose
    /// materials the player has met; in the upgrade tab the player's items that can go a quality up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCraftingPanel(bool focusView = false)
    {
        var player = Player.m_localPlayer;
        if (player == null || ObjectDB.instance == null) return;
        var station = player.GetCurrentCraftingStation();
        m_availableRecipes.Clear();
        foreach (var recipe in ObjectDB.instance.m_recipes.Where(r => r.m_enabled && r.m_item != null))
        {
            if (recipe.m_craftingStation != null && (station == null || station.m_name != recipe.m_craftingStation.m_name)) continue;
            if (!m_inUpgradeTab)
            {
                if (player.HaveRequirements(recipe, true, 1)) m_availableRecipes.Add(new RecipeDataPair(recipe, null, player.HaveRequirements(recipe, false, 1)));
                continue;
            }
            foreach (var item in player.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && i.m_quality < i.m_shared.m_maxQuality))
                m_availableRecipes.Add(new RecipeDataPair(recipe, item, player.HaveRequirements(recipe, false, item.m_quality + 1)));
        }
        m_selectedRecipe = m_availableRecipes.Find(pair => pair.Recipe == m_selectedRecipe.Recipe && pair.ItemData == m_selectedRecipe.ItemData)
            ?? m_availableRecipes.FirstOrDefault() ?? new RecipeDataPair(null, null, false);
    }

    /// <summary>The selected recipe's requirement rows, and the craft under way: DoCrafting once its time is up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipe(Player player, float dt)
    {
        var recipe = m_selectedRecipe.Recipe;
        var quality = (m_selectedRecipe.ItemData?.m_quality ?? 0) + 1;
        var multiplier = m_multiCrafting ? m_multiCraftAmount : 1;
        for (var i = 0; i < m_recipeRequirementList.Length; i++)
        {
            if (recipe != null && i < recipe.m_resources.Length) SetupRequirement(m_recipeRequirementList[i].transform, recipe.m_resources[i], player, true, quality, multiplier);
            else m_recipeRequirementList[i].SetActive(false);
        }
        if (m_craftTimer < 0f) return;
        m_craftTimer += dt;
        if (m_craftTimer < m_craftDuration) return;
        DoCrafting(player);
        m_craftTimer = -1f;
    }

    /// <summary>Starts the selected recipe's craft when the player has what it needs.</summary>
    public void OnCraftPressed()
    {
        var player = Player.m_localPlayer;
        var recipe = m_selectedRecipe.Recipe;
        if (player == null || recipe == null || m_craftTimer >= 0f) return;
        var quality = (m_selectedRecipe.ItemData?.m_quality ?? 0) + 1;
        if (!player.HaveRequirements(recipe, false, quality, m_multiCrafting ? m_multiCraftAmount : 1))
        {
            player.Message(MessageHud.MessageType.Center, "Missing requirements");
            return;
        }
        m_craftRecipe = recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftTimer = 0f;
    }

    /// <summary>Checks the requirements again, makes (or upgrades) the item and takes the materials.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        var recipe = m_craftRecipe;
        if (recipe == null) return;
        var quality = m_craftUpgradeItem == null ? 1 : m_craftUpgradeItem.m_quality + 1;
        var multiplier = m_multiCrafting ? m_multiCraftAmount : 1;
        var inventory = player.GetInventory();
        if (m_craftUpgradeItem != null && !inventory.ContainsItem(m_craftUpgradeItem)) return;
        if (!player.HaveRequirements(recipe, false, quality, multiplier))
        {
            player.Message(MessageHud.MessageType.Center, "Missing requirements");
            return;
        }
        if (m_craftUpgradeItem == null && !inventory.CanAddItem(recipe.m_item.gameObject, recipe.m_amount * multiplier))
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return;
        }
        if (m_craftUpgradeItem != null)
        {
            m_craftUpgradeItem.m_quality = quality;
            m_craftUpgradeItem.m_durability = m_craftUpgradeItem.GetMaxDurability();
            inventory.Changed();
        }
        else
        {
            inventory.AddItem(recipe.m_item.gameObject.name, recipe.m_amount * multiplier, quality, 0, player.GetPlayerID(), player.GetPlayerName());
        }
        player.ConsumeResources(recipe.m_resources, quality, -1, multiplier);
        player.Message(MessageHud.MessageType.TopLeft, "Crafted " + recipe.m_item.m_itemData.m_shared.m_name, recipe.m_amount * multiplier);
        UpdateCraftingPanel();
    }

    /// <summary>One requirement row: its icon, name, and the amount needed (red when the inventory
    /// holds too few); false, with the row hidden, when it needs nothing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
        var amount = req.m_resItem == null ? 0 : req.GetAmount(quality) * craftMultiplier;
        elementRoot.gameObject.SetActive(amount > 0);
        if (amount <= 0) return false;
        var shared = req.m_resItem.m_itemData.m_shared;
        elementRoot.Find("res_icon").GetComponent<Image>().sprite = req.m_resItem.m_itemData.GetIcon();
        elementRoot.Find("res_name").GetComponent<TMP_Text>().text = Localization.instance.Localize(shared.m_name);
        var amountText = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
        amountText.text = amount.ToString();
        amountText.color = player.GetInventory().CountItems(shared.m_name) < amount ? new Color(1f, 0f, 0f) : Color.white;
        return true;
    }

    /// <summary>Worn items the current station can repair.</summary>
    public bool HaveRepairableItems() => RepairableItem() != null;

    /// <summary>Repairs the first worn item the current station can repair.</summary>
    public void RepairOneItem()
    {
        var player = Player.m_localPlayer;
        var item = RepairableItem();
        if (item == null) return;
        item.m_durability = item.GetMaxDurability();
        var station = player.GetCurrentCraftingStation();
        station.m_repairItemDoneEffects.Create(station.transform.position, Quaternion.identity);
        player.Message(MessageHud.MessageType.Center, "Repaired " + item.m_shared.m_name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRepairPressed()
    {
        RepairOneItem();
        UpdateRepair();
    }

    /// <summary>The repair button shows while there is a station.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRepair()
    {
        var player = Player.m_localPlayer;
        m_repairButton.gameObject.SetActive(player != null && player.GetCurrentCraftingStation() != null);
    }

    public void SetActiveGroup(UIGroupHandler group, bool playSound)
    {
        foreach (var handler in m_uiGroups) handler.m_active = handler == group;
    }

    private ItemDrop.ItemData RepairableItem()
    {
        var player = Player.m_localPlayer;
        var station = player != null ? player.GetCurrentCraftingStation() : null;
        if (station == null || ObjectDB.instance == null) return null;
        return player.GetInventory().GetAllItems().Find(item =>
        {
            var recipe = item.m_shared.m_useDurability && item.m_shared.m_canBeReparied && item.m_durability < item.GetMaxDurability()
                ? ObjectDB.instance.GetRecipe(item) : null;
            var by = recipe == null ? null : recipe.m_repairStation != null ? recipe.m_repairStation : recipe.m_craftingStation;
            return by != null && by.m_name == station.m_name && station.GetLevel() >= item.m_quality;
        });
    }

    private void Awake()
    {
        instance = this;
        InventoryGuiLayout.Build(this);
        m_craftButton.onClick.AddListener(OnCraftPressed);
        m_repairButton.onClick.AddListener(OnRepairPressed);
        m_takeAllButton.onClick.AddListener(OnTakeAll);
        m_stackAllButton.onClick.AddListener(OnStackAll);
        m_tabCraft.onClick.AddListener(() => Tab(false));
        m_tabUpgrade.onClick.AddListener(() => Tab(true));
        m_splitDialog.m_okButton.onClick.AddListener(OnSplitOk);
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_playerGrid.m_onRightClick = OnRightClickItem;
        m_containerGrid.m_onSelected = OnSelectedItem;
        m_containerGrid.m_onRightClick = OnRightClickItem;
    }

    private void Tab(bool upgrade)
    {
        m_inUpgradeTab = upgrade;
        UpdateCraftingPanel();
    }

    /// <summary>The inventory key opens and closes the screen; while it is open everything on it is kept current.</summary>
    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        if (!m_visible)
        {
            if (player.TakeInput() && ZInput.GetButtonDown("Inventory")) Show(null);
            return;
        }
        if (ZInput.GetButtonDown("Inventory"))
        {
            Hide();
            return;
        }
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        UpdateContainer(player);
        UpdateRecipe(player, Time.deltaTime);
        UpdateRepair();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier
    {
        Select,
        Split,
        Move,
        Drop,
    }

    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public Scrollbar m_scrollbar;
    public float m_elementSpace = 70f;

    /// <summary>The columns and rows shown: the elements are made again when the inventory's differ.</summary>
    [NonSerialized] public int m_width = -1;
    [NonSerialized] public int m_height = -1;
    [NonSerialized] public readonly List<InventoryElement> m_elements = new();
    [NonSerialized] public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    [NonSerialized] public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    [NonSerialized] private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;

    /// <summary>One element per cell, row by row, each showing its cell's item.</summary>
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        if (m_width != inventory.GetWidth() || m_height != inventory.GetHeight())
        {
            foreach (var element in m_elements) Destroy(element.gameObject);
            m_elements.Clear();
            m_width = inventory.GetWidth();
            m_height = inventory.GetHeight();
            for (var y = 0; y < m_height; y++)
            {
                for (var x = 0; x < m_width; x++)
                {
                    var element = Instantiate(m_elementPrefab, m_gridRoot).GetComponent<InventoryElement>();
                    element.m_pos = new Vector2i(x, y);
                    ((RectTransform)element.transform).anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                    m_elements.Add(element);
                }
            }
        }
        foreach (var element in m_elements)
        {
            var item = inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
            element.m_used = item != null;
            element.m_icon.enabled = item != null;
            element.m_icon.sprite = item?.GetIcon();
            element.m_icon.color = item != null && item == dragItem ? new Color(1f, 1f, 1f, 0.5f) : Color.white;
            element.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? $"{item.m_stack}/{item.m_shared.m_maxStackSize}" : string.Empty;
            element.m_equiped.enabled = item != null && item.m_equipped;
        }
    }

    public void ResetView() => m_gridRoot.anchoredPosition = Vector2.zero;

    /// <summary>A click on the cell, as the game's cell reports it.</summary>
    public void OnLeftClick(Vector2i pos, Modifier mod) => m_onSelected?.Invoke(this, m_inventory?.GetItemAt(pos.x, pos.y), pos, mod);

    public void OnRightClick(Vector2i pos) => m_onRightClick?.Invoke(this, m_inventory?.GetItemAt(pos.x, pos.y), pos);
}

public class InventoryElement : MonoBehaviour
{
    public Image m_icon;
    public TMP_Text m_amount;
    public Image m_equiped;
    public Vector2i m_pos;
    public bool m_used;
}

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_text = string.Empty;
}

/// <summary>One of the screen's parts that take the gamepad's focus in turn.</summary>
public class UIGroupHandler : MonoBehaviour
{
    public bool m_active;
}

/// <summary>Asks how many of a stack to pick up.</summary>
public class SplitDialog : MonoBehaviour
{
    public Button m_okButton;

    [NonSerialized] public ItemDrop.ItemData m_item;
    [NonSerialized] public Inventory m_inventory;
    [NonSerialized] public int m_value = 1;
    [NonSerialized] public int m_maxValue = 1;

    /// <summary>The amount is kept between 1 and the new limit (or set to half of it when reset).</summary>
    public void UpdateLimits(int maxValue, bool resetValue)
    {
        m_maxValue = Math.Max(1, maxValue);
        m_value = resetValue ? Math.Max(1, m_maxValue / 2) : Math.Max(1, Math.Min(m_value, m_maxValue));
    }
}
