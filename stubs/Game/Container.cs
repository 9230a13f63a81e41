// Stand-in for the game's usable objects: the Interactable and Hoverable contracts a player's Use
// and aim go through; Container (a chest: its inventory kept in its ZDO, opened through the owner
// with "RequestOpen" and answered with "RPC_OpenResponse", in use while open); Vagon and Ship (what
// carries a container); Switch (a spot of a bigger object that passes Use on); PrivateArea (a ward:
// no access inside its radius while enabled, but for its creator and the players it permits).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public interface Hoverable
{
    string GetHoverText();
}

public class Container : MonoBehaviour, Interactable, Hoverable
{
    /// <summary>Cast to the plug-in's own privacy: keep this order.</summary>
    public enum PrivacySetting
    {
        Private,
        Group,
        Public,
    }

    public string m_name = "Chest";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone = true;
    /// <summary>Shown while open and while closed.</summary>
    public GameObject m_open;
    public GameObject m_closed;
    public EffectList m_openEffects = new();
    public EffectList m_closeEffects = new();

    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Piece m_piece;
    [NonSerialized] public Vagon m_wagon;
    [NonSerialized] public Inventory m_inventory;
    [NonSerialized] public bool m_inUse;
    [NonSerialized] public bool m_loading;
    [NonSerialized] private byte[] m_lastItems;
    [NonSerialized] private bool m_loaded;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_wagon = GetComponentInParent<Vagon>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        var wear = GetComponent<WearNTear>();
        if (wear != null) wear.m_onDestroyed += OnDestroyed;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
        Load();
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_inUse || (m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1);

    /// <summary>Only the owner marks it; the ZDO tells the others.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse)
    {
        if (!m_nview.IsOwner() || m_inUse == inUse) return;
        m_inUse = inUse;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
        UpdateUseVisual();
        (inUse ? m_openEffects : m_closeEffects).Create(transform.position, transform.rotation);
    }

    public void UpdateUseVisual()
    {
        var open = m_nview.IsOwner() ? m_inUse : m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1;
        if (m_open != null) m_open.SetActive(open);
        if (m_closed != null) m_closed.SetActive(!open);
    }

    /// <summary>Asks the owner to open it for this player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position)) return true;
        var playerID = ((Player)character).GetPlayerID();
        if (!CheckAccess(playerID))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        m_nview.InvokeRPC("RequestOpen", playerID);
        return true;
    }

    /// <summary>On the owner: refused while in use; else the asker gets the ZDO and its ownership.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        if (IsInUse() || (m_wagon != null && m_wagon.InUse()))
        {
            m_nview.InvokeRPC(uid, "RPC_OpenResponse", false);
            return;
        }
        ZDOMan.instance.ForceSendZDO(uid, m_nview.GetZDO().m_uid);
        m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "RPC_OpenResponse", true);
    }

    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (Player.m_localPlayer == null) return;
        if (granted) InventoryGui.instance.Show(this);
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "In use");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, false))
            return Localization.instance.Localize(m_name + "\nYou have no access");
        var name = m_inventory.NrOfItems() == 0 ? m_name + " ( Empty )" : m_name;
        return Localization.instance.Localize(name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }

    /// <summary>Public: everyone; private (and group): its creator.</summary>
    public bool CheckAccess(long playerID) =>
        m_privacy == PrivacySetting.Public || m_piece == null || m_piece.GetCreator() == playerID;

    /// <summary>Reloads the inventory when the ZDO's items changed since the last load or save.</summary>
    public bool Load()
    {
        var bytes = m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
        if (m_loaded && bytes == m_lastItems) return false;
        m_loaded = true;
        m_lastItems = bytes;
        m_loading = true;
        try
        {
            if (bytes != null) m_inventory.Load(new ZPackage(bytes));
            else m_inventory.RemoveAll();
        }
        finally
        {
            m_loading = false;
        }
        return true;
    }

    public void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_lastItems = pkg.GetArray();
        m_nview.GetZDO().Set(ZDOVars.s_items, m_lastItems);
    }

    public void DropAllItems()
    {
        foreach (var item in m_inventory.GetAllItems().ToArray())
            ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up, Quaternion.identity);
        m_inventory.RemoveAll();
    }

    /// <summary>The piece was destroyed: its owner drops what it held.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed()
    {
        if (m_nview.IsOwner()) DropAllItems();
    }

    private void OnContainerChanged()
    {
        if (!m_loading && m_nview != null && m_nview.IsOwner()) Save();
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        Load();
        UpdateUseVisual();
    }
}

public class Vagon : MonoBehaviour
{
    /// <summary>What pulls it, when something does.</summary>
    public GameObject m_attachedObject;

    public bool InUse() => m_attachedObject != null;
}

public class Ship : MonoBehaviour
{
}

public class Switch : MonoBehaviour, Interactable, Hoverable
{
    public delegate bool Callback(Switch caller, Humanoid user);

    public delegate string TooltipCallback();

    public string m_hoverText = string.Empty;
    [NonSerialized] public Callback m_onUse;
    [NonSerialized] public TooltipCallback m_onHover;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_onUse == null) return false;
        return m_onUse(this, character);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_onHover != null ? m_onHover() : Localization.instance.Localize(m_hoverText);
}

public class PrivateArea : MonoBehaviour, Interactable, Hoverable
{
    public static readonly List<PrivateArea> m_allAreas = new();

    public string m_name = "Ward";
    public float m_radius = 10f;

    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Piece m_piece;

    /// <summary>Whether the local player may act at the point (a ward that denies flashes and says
    /// so when flash is set); with wardCheck a ward the player did not make denies too.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (var area in m_allAreas)
        {
            if (!area.IsEnabled() || Vector3.Distance(area.transform.position, point) > area.m_radius + radius) continue;
            if (area.HaveLocalAccess() && !(wardCheck && !area.m_piece.IsCreator())) continue;
            if (flash && Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "This area is protected");
            return false;
        }
        return true;
    }

    public bool IsEnabled() => m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled);

    public void SetEnabled(bool enabled) => m_nview.GetZDO().Set(ZDOVars.s_enabled, enabled);

    public bool HaveLocalAccess() => m_piece.IsCreator() || (Player.m_localPlayer != null && IsPermitted(Player.m_localPlayer.GetPlayerID()));

    /// <summary>The permitted players' ids are kept as "pu_id{i}", their count under s_permitted.</summary>
    public bool IsPermitted(long playerID)
    {
        var zdo = m_nview.GetZDO();
        for (var i = 0; i < zdo.GetInt(ZDOVars.s_permitted); i++)
            if (zdo.GetLong("pu_id" + i) == playerID) return true;
        return false;
    }

    /// <summary>Its creator switches it on and off.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_piece.IsCreator()) return false;
        SetEnabled(!IsEnabled());
        return true;
    }

    public string GetHoverText() =>
        Localization.instance.Localize(m_name + (IsEnabled() ? " ( Active )" : " ( Inactive )")
            + (m_piece.IsCreator() ? "\n[<color=yellow><b>$KEY_Use</b></color>] Activate" : string.Empty));

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    private void OnDestroy() => m_allAreas.Remove(this);
}
