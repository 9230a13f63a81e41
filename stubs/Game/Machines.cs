// Stand-in for the game's machines and building parts: Smelter (ore queued through its ore switch,
// fuel through its fuel switch; while it has both it turns one ore into its product every
// m_secPerProduct seconds, burning 1/m_fuelPerProduct fuel, the product dropped at its output);
// CookingStation (fuel through its fuel switch, burnt one every m_secPerFuel seconds); Fireplace
// (fuel added with Use, burnt as time passes unless infinite); ArmorStand (one item per slot, each
// slot used through its Switch, kept in the ZDO); EffectList (the effect prefabs made at a spot);
// WearNTear (a piece's health, support, snow and rain wear, and its destruction); HitData;
// TimedDestruction. All machines keep their state in their ZDO and change it on the owner only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();

    /// <summary>An instance of each enabled effect prefab at the spot (under the parent when given).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (var effect in m_effectPrefabs.Where(effect => effect.m_enabled && effect.m_prefab != null))
        {
            var go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (baseParent != null) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}

/// <summary>The fuel switch of a machine that keeps its fuel in its ZDO (Smelter, CookingStation):
/// Use takes one unit of the fuel item from the user's inventory and asks the owner to add it.</summary>
internal static class FuelSwitch
{
    public static void Wire(Switch sw, string name, ItemDrop fuelItem, int maxFuel, ZNetView view)
    {
        var fuelName = fuelItem.m_itemData.m_shared.m_name;
        sw.m_onUse = (_, user) => Use(user, fuelName, maxFuel, view);
        sw.m_onHover = () => Localization.instance.Localize(
            $"{name} ({fuelName} {Mathf.CeilToInt(view.GetZDO().GetFloat(ZDOVars.s_fuel))}/{maxFuel})\n[<color=yellow><b>$KEY_Use</b></color>] Add {fuelName}");
    }

    /// <summary>On the owner (RPC_AddFuel): one unit more, up to the most.</summary>
    public static void Add(Component machine, int maxFuel, EffectList effects, ZNetView view)
    {
        if (!view.IsOwner()) return;
        view.GetZDO().Set(ZDOVars.s_fuel, Math.Min(maxFuel, view.GetZDO().GetFloat(ZDOVars.s_fuel) + 1f));
        effects.Create(machine.transform.position, machine.transform.rotation);
    }

    private static bool Use(Humanoid user, string fuelName, int maxFuel, ZNetView view)
    {
        if (view.GetZDO().GetFloat(ZDOVars.s_fuel) > maxFuel - 1)
        {
            user.Message(MessageHud.MessageType.Center, "It's full");
            return false;
        }
        if (!user.GetInventory().HaveItem(fuelName))
        {
            user.Message(MessageHud.MessageType.Center, "You don't have any " + fuelName);
            return false;
        }
        user.Message(MessageHud.MessageType.Center, "Added " + fuelName);
        user.GetInventory().RemoveItem(fuelName, 1);
        view.InvokeRPC("RPC_AddFuel");
        return true;
    }
}

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 20;
    public int m_fuelPerProduct = 2;
    public float m_secPerProduct = 30f;
    public List<ItemConversion> m_conversion = new();
    public Transform m_outputPoint;
    public EffectList m_oreAddedEffects = new();
    public EffectList m_fuelAddedEffects = new();
    public EffectList m_produceEffects = new();

    [NonSerialized] public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_addOreSwitch != null)
        {
            m_addOreSwitch.m_onUse = OnAddOre;
            m_addOreSwitch.m_onHover = () => Localization.instance.Localize($"{m_name} ({GetQueueSize()}/{m_maxOre})\n[<color=yellow><b>$KEY_Use</b></color>] Add");
        }
        if (m_addWoodSwitch != null) FuelSwitch.Wire(m_addWoodSwitch, m_name, m_fuelItem, m_maxFuel, m_nview);
        m_nview.Register<string>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", sender => FuelSwitch.Add(this, m_maxFuel, m_fuelAddedEffects, m_nview));
    }

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    public void SetFuel(float fuel) => m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);

    public int GetQueueSize() => m_nview.GetZDO().GetInt(ZDOVars.s_queued);

    /// <summary>The queue is kept as "item0", "item1"... with its length under s_queued.</summary>
    public void QueueOre(string name)
    {
        var size = GetQueueSize();
        m_nview.GetZDO().Set("item" + size, name);
        m_nview.GetZDO().Set(ZDOVars.s_queued, size + 1);
    }

    public string GetQueuedOre() => GetQueueSize() > 0 ? m_nview.GetZDO().GetString("item0") : string.Empty;

    private void RemoveOneOre()
    {
        var zdo = m_nview.GetZDO();
        var size = GetQueueSize();
        for (var i = 1; i < size; i++) zdo.Set("item" + (i - 1), zdo.GetString("item" + i));
        zdo.Set("item" + (size - 1), string.Empty);
        zdo.Set(ZDOVars.s_queued, size - 1);
    }

    private bool OnAddOre(Switch sw, Humanoid user)
    {
        var item = user.GetInventory().GetAllItems().Find(candidate => Conversion(candidate.m_dropPrefab) != null);
        if (item == null)
        {
            user.Message(MessageHud.MessageType.Center, "You have nothing that can be processed");
            return false;
        }
        if (GetQueueSize() >= m_maxOre)
        {
            user.Message(MessageHud.MessageType.Center, "It's full");
            return false;
        }
        user.Message(MessageHud.MessageType.Center, "Added " + item.m_shared.m_name);
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name);
        return true;
    }

    private void RPC_AddOre(long sender, string name)
    {
        if (!m_nview.IsOwner() || GetQueueSize() >= m_maxOre) return;
        QueueOre(name);
        m_oreAddedEffects.Create(transform.position, transform.rotation);
    }

    private ItemConversion Conversion(GameObject prefab) =>
        prefab == null ? null : m_conversion.Find(c => c.m_from != null && Utils.GetPrefabName(c.m_from.gameObject) == prefab.name);

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || GetQueueSize() == 0) return;
        if (m_maxFuel > 0 && GetFuel() <= 0f) return;
        var zdo = m_nview.GetZDO();
        // Time is counted from this client's frames, so nothing advances while no owner has the
        // smelter loaded. The game's Smelter measures the time since a tick stamp kept in its ZDO
        // and catches up on what passed meanwhile.
        var timer = zdo.GetFloat(ZDOVars.s_bakeTimer) + Time.deltaTime;
        if (timer < m_secPerProduct)
        {
            zdo.Set(ZDOVars.s_bakeTimer, timer);
            return;
        }
        zdo.Set(ZDOVars.s_bakeTimer, 0f);
        var ore = ObjectDB.instance.GetItemPrefab(GetQueuedOre());
        RemoveOneOre();
        if (m_maxFuel > 0) SetFuel(Math.Max(0f, GetFuel() - 1f / m_fuelPerProduct));
        var conversion = Conversion(ore);
        if (conversion == null) return;
        var output = m_outputPoint != null ? m_outputPoint.position : transform.position + Vector3.up;
        ItemDrop.DropItem(conversion.m_to.m_itemData, 1, output, Quaternion.identity);
        m_produceEffects.Create(output, Quaternion.identity);
    }
}

/// <summary>
/// Only the fuel is modelled here and nothing is cooked. The game's station takes food into its
/// slots and cooks it over time.
/// </summary>
public class CookingStation : MonoBehaviour
{
    public string m_name = "Cooking station";
    public Switch m_addFoodSwitch;
    public Switch m_addFuelSwitch;
    public bool m_useFuel = true;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public float m_secPerFuel = 60f;
    public EffectList m_fuelAddedEffects = new();

    [NonSerialized] public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_addFuelSwitch != null) FuelSwitch.Wire(m_addFuelSwitch, m_name, m_fuelItem, m_maxFuel, m_nview);
        m_nview.Register("RPC_AddFuel", sender => FuelSwitch.Add(this, m_maxFuel, m_fuelAddedEffects, m_nview));
    }

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    public void SetFuel(float fuel) => m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);

    private void Update()
    {
        if (m_useFuel && m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && GetFuel() > 0f)
            SetFuel(Math.Max(0f, GetFuel() - Time.deltaTime / m_secPerFuel));
    }
}

public class Fireplace : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_canRefill = true;
    public bool m_infiniteFuel;
    public ItemDrop m_fuelItem;
    /// <summary>Shown while it burns.</summary>
    public GameObject m_enabledObject;
    public EffectList m_fuelAddedEffects = new();

    [NonSerialized] public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        UpdateState();
    }

    public bool IsBurning() => m_infiniteFuel || m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > 0f;

    public void UpdateState()
    {
        if (m_enabledObject != null) m_enabledObject.SetActive(IsBurning());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_canRefill || m_infiniteFuel) return false;
        var fuelName = m_fuelItem.m_itemData.m_shared.m_name;
        if (m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > m_maxFuel - 1f)
        {
            user.Message(MessageHud.MessageType.Center, "Can't add more " + fuelName);
            return false;
        }
        if (!user.GetInventory().HaveItem(fuelName))
        {
            user.Message(MessageHud.MessageType.Center, "Out of " + fuelName);
            return false;
        }
        user.Message(MessageHud.MessageType.Center, "Adding " + fuelName);
        user.GetInventory().RemoveItem(fuelName, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        var fuel = m_infiniteFuel ? string.Empty : $" ( {m_fuelItem.m_itemData.m_shared.m_name} {Mathf.CeilToInt(m_nview.GetZDO().GetFloat(ZDOVars.s_fuel))}/{m_maxFuel} )";
        var use = m_canRefill && !m_infiniteFuel ? $"\n[<color=yellow><b>$KEY_Use</b></color>] Use {m_fuelItem.m_itemData.m_shared.m_name}" : string.Empty;
        return Localization.instance.Localize(m_name + fuel + use);
    }

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_fuel, Math.Min(m_maxFuel, zdo.GetFloat(ZDOVars.s_fuel) + 1f));
        m_fuelAddedEffects.Create(transform.position, transform.rotation);
        UpdateState();
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && !m_infiniteFuel)
        {
            var zdo = m_nview.GetZDO();
            var fuel = zdo.GetFloat(ZDOVars.s_fuel);
            // Fuel burns by this frame's time on the owner. The game's Fireplace burns by the time
            // since the last update stored in its ZDO, so its fuel also runs down while it was
            // unloaded.
            if (fuel > 0f) zdo.Set(ZDOVars.s_fuel, Math.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
        }
        UpdateState();
    }
}

public class ArmorStand : MonoBehaviour
{
    /// <summary>Read by the plug-in as its own stand places: keep this order.</summary>
    public enum VisSlot
    {
        HandLeft, HandRight, BackLeft, BackRight, Chest, Legs, Helmet, Shoulder, Utility,
    }

    [Serializable]
    public class ArmorStandSlot
    {
        public Switch m_switch;
        public VisSlot m_slot;
        public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new();
        /// <summary>What the slot shows (the prefab's name, "" when empty), set by RPC_SetVisualItem.</summary>
        [NonSerialized] public string m_visualName = string.Empty;
        [NonSerialized] public int m_visualVariant;
    }

    /// <summary>The ZDO keys of each slot's item prefab hash and variant.</summary>
    public static readonly int[] s_itemKeyHashes = Enumerable.Range(0, 16).Select(i => (i + "_item").GetStableHashCode()).ToArray();
    public static readonly int[] s_variantKeyHashes = Enumerable.Range(0, 16).Select(i => (i + "_variant").GetStableHashCode()).ToArray();

    public string m_name = "Armor stand";
    public List<ArmorStandSlot> m_slots = new();
    public EffectList m_effects = new();

    [NonSerialized] public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        foreach (var slot in m_slots)
        {
            var s = slot;
            // Using a slot here only takes its item off, and nothing is ever put on through it. In
            // the game, using a slot with a fitting item in hand places that item on the stand.
            s.m_switch.m_onUse = TakeOff;
            s.m_switch.m_onHover = () => Localization.instance.Localize(HaveAttachment(m_slots.IndexOf(s))
                ? $"{m_name} ( {AttachedName(m_slots.IndexOf(s))} )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_itemstand_take"
                : $"{m_name} ( Empty )");
        }
        m_nview.Register("RPC_RequestOwn", RPC_RequestOwn);
        m_nview.Register<int>("RPC_DropItem", RPC_DropItem);
        m_nview.Register<int, int, int>("RPC_SetVisualItem", RPC_SetVisualItem);
        for (var i = 0; i < m_slots.Count; i++)
            RPC_SetVisualItem(0L, i, m_nview.GetZDO().GetInt(s_itemKeyHashes[i]), m_nview.GetZDO().GetInt(s_variantKeyHashes[i]));
    }

    public bool HaveAttachment(int index) => m_nview.GetZDO().GetInt(s_itemKeyHashes[index]) != 0;

    /// <summary>The item prefab's name, "" when empty or unknown.</summary>
    public string GetAttachedItem(int index)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(m_nview.GetZDO().GetInt(s_itemKeyHashes[index]));
        return prefab != null ? prefab.name : string.Empty;
    }

    public bool CanAttach(ArmorStandSlot slot, ItemDrop.ItemData item) => slot.m_supportedTypes.Contains(item.m_shared.m_itemType);

    /// <summary>Use on a full slot takes its item off.</summary>
    private bool TakeOff(Switch caller, Humanoid user)
    {
        var index = m_slots.FindIndex(slot => slot.m_switch == caller);
        if (!HaveAttachment(index)) return false;
        DropItem(index);
        return true;
    }

    /// <summary>On the owner: the asking session becomes the owner.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestOwn(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().SetOwner(sender);
    }

    public void DropItem(int index)
    {
        if (HaveAttachment(index)) m_nview.InvokeRPC("RPC_DropItem", index);
    }

    private void RPC_DropItem(long sender, int index)
    {
        if (!m_nview.IsOwner() || !HaveAttachment(index)) return;
        var prefab = ObjectDB.instance.GetItemPrefab(m_nview.GetZDO().GetInt(s_itemKeyHashes[index]));
        if (prefab != null)
        {
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            ItemDrop.LoadFromZDO(item, m_nview.GetZDO(), index);
            ItemDrop.DropItem(item, 1, transform.position + transform.forward + Vector3.up, Quaternion.identity);
        }
        m_nview.GetZDO().Set(s_itemKeyHashes[index], 0);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetVisualItem", index, 0, 0);
        m_effects.Create(transform.position, Quaternion.identity);
    }

    private void RPC_SetVisualItem(long sender, int index, int itemHash, int variant)
    {
        var prefab = itemHash == 0 ? null : ObjectDB.instance.GetItemPrefab(itemHash);
        m_slots[index].m_visualName = prefab != null ? prefab.name : string.Empty;
        m_slots[index].m_visualVariant = variant;
    }

    private string AttachedName(int index)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(GetAttachedItem(index));
        return prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : string.Empty;
    }
}

/// <summary>
/// Empty here, whereas the game's HitData carries the damage by type, the hit point, the direction
/// and more.
/// </summary>
public class HitData
{
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    /// <summary>Wears in rain and gathers snow when nothing covers it.</summary>
    public bool m_noRoofWear = true;
    /// <summary>Whether something covers it (the stand-in casts no rays).</summary>
    public bool m_roof;
    /// <summary>Whether it stands on the ground; otherwise its support sags away.</summary>
    public bool m_grounded = true;
    public float m_maxSupport = 100f;
    public EffectList m_destroyedEffects = new();

    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public float m_createTime;
    [NonSerialized] public bool m_addPreSnow;
    [NonSerialized] public Action m_onDestroyed;
    [NonSerialized] private float m_wearTimer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_createTime = Time.time;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<float>("RPC_Damage", RPC_Damage);
    }

    public float GetMaxSupport() => m_maxSupport;

    public float GetHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);

    /// <summary>Nothing rests on a piece here, so a valid one can always be removed.</summary>
    public bool CanBeRemoved() => m_nview != null && m_nview.IsValid();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, float damage)
    {
        if (!m_nview.IsOwner() || GetHealth() <= 0f) return;
        ApplyDamage(damage, new HitData());
    }

    /// <summary>Lowers the health kept in the ZDO; at none the piece is destroyed.</summary>
    public bool ApplyDamage(float damage, HitData hitData)
    {
        var health = GetHealth();
        if (health <= 0f) return false;
        health -= damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) Destroy(hitData);
        return true;
    }

    /// <summary>Tells its parts (a container drops its items), plays its effects, and goes with its ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        // hitData and blockDrop are ignored here and no building materials drop. In the game, a
        // destroyed piece returns its resources unless blockDrop is set.
        m_onDestroyed?.Invoke();
        m_destroyedEffects.Create(transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>Snow gathers on it in the open and goes under a roof; rain wears it in the open
    /// (a hundredth of its health an update, after its first minute); without support it breaks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWear(float time)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        var zdo = m_nview.GetZDO();
        var exposed = m_noRoofWear && !m_roof;
        var snow = zdo.GetFloat(ZDOVars.s_snow);
        if (exposed && m_addPreSnow)
        {
            zdo.Set(ZDOVars.s_snow, Math.Min(1f, snow + 0.1f));
        }
        else if (exposed)
        {
            m_addPreSnow = true;
            zdo.Set(ZDOVars.s_preSnow, true);
        }
        else if (snow > 0f || m_addPreSnow)
        {
            m_addPreSnow = false;
            zdo.Set(ZDOVars.s_snow, 0f);
            zdo.Set(ZDOVars.s_preSnow, false);
        }
        UpdateSupport();
        // Exposure alone wears the piece here, in any weather, whereas the game's piece wears only
        // while it is wet.
        var damage = (exposed && time - m_createTime > 60f ? m_health * 0.01f : 0f)
                     + (zdo.GetFloat(ZDOVars.s_support, GetMaxSupport()) <= 0f ? m_health : 0f);
        if (damage > 0f) ApplyDamage(damage, null);
    }

    /// <summary>Full on the ground; away from it, halved each update down to none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSupport()
    {
        var zdo = m_nview.GetZDO();
        var support = zdo.GetFloat(ZDOVars.s_support, GetMaxSupport());
        if (m_grounded) zdo.Set(ZDOVars.s_support, GetMaxSupport());
        else if (support > 1f) zdo.Set(ZDOVars.s_support, support / 2f);
        else zdo.Set(ZDOVars.s_support, 0f);
    }

    /// <summary>The owner wears it once a second.</summary>
    private void Update()
    {
        m_wearTimer += Time.deltaTime;
        if (m_wearTimer < 1f || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_wearTimer = 0f;
        UpdateWear(Time.time);
    }
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake = true;

    [NonSerialized] private float m_destroyTime = -1f;

    public void Trigger() => m_destroyTime = Time.time + m_timeout;

    private void Awake()
    {
        if (m_triggerOnAwake) Trigger();
    }

    private void Update()
    {
        if (m_destroyTime < 0f || Time.time < m_destroyTime) return;
        m_destroyTime = -1f;
        var view = GetComponent<ZNetView>();
        if (view != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
