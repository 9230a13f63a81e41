// Stand-in for the engine's Object: the base of everything in a scene, with a name, hide flags,
// the engine's null test (a destroyed object compares equal to null), Instantiate (clones a
// GameObject tree, see Cloner), Destroy, DestroyImmediate and DontDestroyOnLoad.
using System;
using System.Collections.Generic;

namespace UnityEngine;

[Flags]
public enum HideFlags
{
    None = 0,
    HideAndDontSave = 61,
}

public class Object
{
    private string m_name = string.Empty;
    [NonSerialized] internal bool m_destroyed;

    private static readonly List<Object> s_pendingDestroy = new();
    private static int s_lastInstanceID;

    [NonSerialized] private readonly int m_instanceID = ++s_lastInstanceID;

    public virtual string name
    {
        get => m_name;
        set => m_name = value ?? string.Empty;
    }

    public HideFlags hideFlags { get; set; }

    /// <summary>A number of its own for each object made.</summary>
    public int GetInstanceID() => m_instanceID;

    public static bool operator ==(Object? a, Object? b)
    {
        bool aNull = a is null || a.m_destroyed;
        bool bNull = b is null || b.m_destroyed;
        return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object? a, Object? b) => !(a == b);

    public static implicit operator bool(Object? o) => o is not null && !o.m_destroyed;

    public override bool Equals(object? other) => other is Object o ? ReferenceEquals(this, o) : other is null && m_destroyed;

    public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

    public override string ToString() => $"{name} ({GetType().FullName})";

    /// <summary>Clones the GameObject of the original (or the original itself) under the parent and
    /// returns the clone's counterpart of the original. The clone keeps the original's local values
    /// whatever worldPositionStays says.</summary>
    public static T Instantiate<T>(T original, Transform? parent, bool worldPositionStays) where T : Object
    {
        var source = original as GameObject ?? ((Component)(object)original).gameObject;
        return (T)Cloner.Clone(source, parent)[original];
    }

    public static T Instantiate<T>(T original, Transform? parent) where T : Object => Instantiate(original, parent, false);

    /// <summary>The clone's root, with no parent, is put at the position and rotation.</summary>
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
    {
        var source = original as GameObject ?? ((Component)(object)original).gameObject;
        return (T)Cloner.Clone(source, null, position, rotation)[original];
    }

    /// <summary>Destroyed at the end of the current frame (see EngineLoop.Tick).</summary>
    public static void Destroy(Object? obj)
    {
        if (obj) s_pendingDestroy.Add(obj!);
    }

    public static void DestroyImmediate(Object? obj)
    {
        if (!obj) return;
        switch (obj)
        {
            case GameObject go:
                go.DestroyTree();
                break;
            case Transform:
                throw new InvalidOperationException("A Transform is destroyed with its GameObject.");
            case Component component:
                component.gameObject.RemoveComponent(component);
                break;
        }
    }

    /// <summary>The stand-in has one scene that never unloads: every object already stays.</summary>
    public static void DontDestroyOnLoad(Object target)
    {
    }

    internal static void DestroyPending()
    {
        var pending = s_pendingDestroy.ToArray();
        s_pendingDestroy.Clear();
        foreach (var obj in pending) DestroyImmediate(obj);
    }
}
