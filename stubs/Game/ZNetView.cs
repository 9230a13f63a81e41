// Stand-in for the game's networked objects (ZNetView) and the scene of them (ZNetScene). A
// ZNetView ties a GameObject to its ZDO: made from a prefab it makes a new ZDO owned by this
// session, or takes the one ZNetScene.CreateObject hands it (m_useInitZDO, m_initZDO); it holds the
// object's RPCs by name and calls them for routed RPCs aimed at its ZDO. ZNetScene knows the
// prefabs by name hash and the instance of each ZDO, and each frame makes instances for the ZDOs
// around the reference position (CreateObjects) and removes the ones that left it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = ZRoutedRpc.Everybody;

    public static bool m_useInitZDO;
    public static ZDO m_initZDO;

    /// <summary>Saved with the world.</summary>
    public bool m_persistent = true;

    /// <summary>Kept as an instance while within the far distance.</summary>
    public bool m_distant;

    [NonSerialized] private ZDO m_zdo;
    [NonSerialized] private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new();

    public void Awake()
    {
        if (m_useInitZDO && m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_useInitZDO = false;
            m_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
        }
        m_zdo.Created = true;
        ZNetScene.instance.m_instances[m_zdo] = this;
    }

    public void OnDestroy()
    {
        if (m_zdo == null) return;
        m_zdo.Created = false;
        if (ZNetScene.instance != null && ZNetScene.instance.m_instances.TryGetValue(m_zdo, out var view) && view == this)
            ZNetScene.instance.m_instances.Remove(m_zdo);
        m_zdo = null;
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Register(string name, Action<long> f) => m_functions[name] = (sender, _) => f(sender);

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name] = (sender, pkg) => f(sender, (T)ZRpc.Deserialize(typeof(T), pkg));

    public void Register<T, U>(string name, Action<long, T, U> f) =>
        m_functions[name] = (sender, pkg) => f(sender, (T)ZRpc.Deserialize(typeof(T), pkg), (U)ZRpc.Deserialize(typeof(U), pkg));

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        m_functions[name] = (sender, pkg) => f(sender, (T)ZRpc.Deserialize(typeof(T), pkg), (U)ZRpc.Deserialize(typeof(U), pkg), (V)ZRpc.Deserialize(typeof(V), pkg));

    /// <summary>To the object's owner.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    /// <summary>To that session, or to every session with Everybody.</summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (IsValid()) ZRoutedRpc.instance.InvokeRoutedRPC(target, m_zdo.m_uid, method, parameters);
    }

    public void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data)
    {
        if (m_functions.TryGetValue(data.m_methodName, out var f)) f(data.m_senderPeerID, new ZPackage(data.m_parameters.GetArray()));
    }
}

public class ZNetScene : MonoBehaviour
{
    /// <summary>Every prefab an object of the world can be made from (items included), by name.</summary>
    public List<GameObject> m_prefabs = new();

    public readonly Dictionary<ZDO, ZNetView> m_instances = new();

    private readonly List<ZDO> m_tempCurrentObjects = new();
    private readonly List<ZDO> m_tempCurrentDistantObjects = new();

    public static ZNetScene instance { get; private set; }

    public GameObject GetPrefab(int hash) => m_prefabs.Find(prefab => prefab.name.GetStableHashCode() == hash);

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    /// <summary>An instance of the ZDO's prefab taking that ZDO; null when the prefab is unknown.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        var go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_useInitZDO = false;
        ZNetView.m_initZDO = null;
        return go;
    }

    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out var view) ? view : null;

    public bool OutsideActiveArea(Vector3 point) => !InActiveArea(point, ZNet.instance.GetReferencePosition());

    public static bool InActiveArea(Vector3 point, Vector2s zone)
    {
        var at = ZoneSystem.GetZone(point);
        var area = ZoneSystem.instance.m_activeArea;
        return Math.Abs(at.x - zone.x) <= area && Math.Abs(at.y - zone.y) <= area;
    }

    public static bool InActiveArea(Vector3 point, Vector3 refPoint) => InActiveArea(point, ZoneSystem.GetZone(refPoint));

    /// <summary>Destroys the object and, when this session owns it, its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() is { } zdo && zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>Makes an instance for each ZDO near or distant that has none.</summary>
    public void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        foreach (var zdo in currentNearObjects.Concat(currentDistantObjects).ToArray())
            if (!zdo.Created && zdo.IsValid()) CreateObject(zdo);
    }

    /// <summary>Destroys the instances whose ZDO is gone or out of both lists (the ZDO stays).</summary>
    public void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        var keep = new HashSet<ZDO>(currentNearObjects.Concat(currentDistantObjects));
        foreach (var pair in m_instances.ToArray())
            if (!pair.Key.IsValid() || !keep.Contains(pair.Key)) UnityEngine.Object.Destroy(pair.Value.gameObject);
    }

    private void Awake() => instance = this;

    private void Update()
    {
        if (ZNet.instance == null || ZDOMan.instance == null) return;
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()), ZNet.instance.GetSyncedSimulationDistance(),
            m_tempCurrentObjects, m_tempCurrentDistantObjects);
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
