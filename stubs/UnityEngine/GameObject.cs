// Stand-in for the engine's GameObject: a named node that holds its components (a Transform
// first) and, through its Transform, its children; active state, Awake/OnEnable/OnDisable/OnDestroy
// at the moments the engine calls them, and the component look-ups up and down the tree.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

/// <summary>
/// Keeps a list of components whose first entry is the Transform made by the constructor, and
/// reaches its children through that Transform's child list. SetActive, and SetParent on the
/// Transform, call Refresh, which walks the subtree so each component recomputes its activation.
/// DestroyTree removes the children first, then the other components from last added to first, then
/// detaches the Transform.
/// </summary>
public sealed class GameObject : Object
{
    [NonSerialized] internal readonly List<Component> m_components = new();
    [NonSerialized] internal bool m_activeSelf = true;

    public GameObject(string name) : this(name, Type.EmptyTypes)
    {
    }

    /// <summary>A RectTransform among the types takes the place of the Transform.</summary>
    public GameObject(string name, params Type[] components)
        : this(name, components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform))
    {
        foreach (var type in components.Where(type => !typeof(Transform).IsAssignableFrom(type)))
            AddComponent(type);
    }

    internal GameObject(string name, Type transformType)
    {
        this.name = name;
        Attach((Component)Activator.CreateInstance(transformType, true));
    }

    public Transform transform => (Transform)m_components[0];

    public bool activeSelf => m_activeSelf;

    public bool activeInHierarchy => m_activeSelf && (transform.parent is not { } parent || parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (m_activeSelf == value) return;
        m_activeSelf = value;
        Refresh();
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type componentType)
    {
        if (typeof(Transform).IsAssignableFrom(componentType))
            throw new ArgumentException("A GameObject has one Transform, given when it is made.");
        var component = (Component)Activator.CreateInstance(componentType, true);
        Attach(component);
        component.RefreshActivation();
        return component;
    }

    public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    /// <summary>Depth first: this object's components, then each child's in sibling order.</summary>
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(this, includeInactive, found);
        return found.ToArray();
    }

    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (var t = transform; t != null; t = t.parent)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
            var component = t.gameObject.GetComponent<T>();
            if (component != null) return component;
        }
        return default!;
    }

    private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
    {
        if (!includeInactive && !go.activeInHierarchy) return;
        found.AddRange(go.m_components.OfType<T>());
        foreach (var child in go.transform.m_children.ToArray()) Collect(child.gameObject, includeInactive, found);
    }

    internal void Attach(Component component)
    {
        component.m_gameObject = this;
        m_components.Add(component);
    }

    /// <summary>Brings every behaviour of the subtree in line with the active states.</summary>
    internal void Refresh()
    {
        foreach (var component in m_components.ToArray()) component.RefreshActivation();
        foreach (var child in transform.m_children.ToArray()) child.gameObject.Refresh();
    }

    internal void RemoveComponent(Component component)
    {
        if (component.m_destroyed) return;
        component.OnRemoved();
        component.m_destroyed = true;
        m_components.Remove(component);
    }

    internal void DestroyTree()
    {
        if (m_destroyed) return;
        foreach (var child in transform.m_children.ToArray()) child.gameObject.DestroyTree();
        foreach (var component in m_components.Skip(1).Reverse().ToArray()) RemoveComponent(component);
        transform.SetParent(null, false);
        transform.m_destroyed = true;
        m_destroyed = true;
    }
}
