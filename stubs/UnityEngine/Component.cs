// Stand-in for the engine's Component, Behaviour and MonoBehaviour: parts held by a GameObject.
// A MonoBehaviour gets its messages (Awake, OnEnable, Start, Update, OnDisable, OnDestroy) by
// name, as the engine sends them: Awake and OnEnable when it is added or its object first becomes
// active, Start and Update from EngineLoop.Tick, which also runs its coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public class Component : Object
{
    [NonSerialized] internal GameObject m_gameObject = null!;

    public GameObject gameObject => m_gameObject;

    public Transform transform => m_gameObject.transform;

    public override string name
    {
        get => m_gameObject.name;
        set => m_gameObject.name = value;
    }

    public T GetComponent<T>() => m_gameObject.GetComponent<T>();

    public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

    public T GetComponentInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentInParent<T>(includeInactive);

    internal virtual void RefreshActivation()
    {
    }

    internal virtual void OnRemoved()
    {
    }
}

public class Behaviour : Component
{
    private bool m_enabled = true;

    public bool enabled
    {
        get => m_enabled;
        set
        {
            if (m_enabled == value) return;
            m_enabled = value;
            RefreshActivation();
        }
    }

    public bool isActiveAndEnabled => m_enabled && gameObject.activeInHierarchy;
}

public sealed class Coroutine
{
    internal Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
        Owner = owner;
        Routine = routine;
        StartFrame = Time.frameCount;
    }

    internal MonoBehaviour Owner { get; }
    internal IEnumerator Routine { get; }
    internal int StartFrame { get; }
}

public class MonoBehaviour : Behaviour
{
    private static readonly Dictionary<(Type, string), MethodInfo?> s_messages = new();

    [NonSerialized] private bool m_awoken;
    [NonSerialized] private bool m_on;
    [NonSerialized] internal bool m_started;

    /// <summary>Runs the routine up to its first yield now, then one step a frame.</summary>
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        var coroutine = new Coroutine(this, routine);
        if (routine.MoveNext()) EngineLoop.s_coroutines.Add(coroutine);
        return coroutine;
    }

    internal bool IsOn => m_on && !m_destroyed;

    internal override void RefreshActivation()
    {
        if (m_destroyed) return;
        var active = gameObject.activeInHierarchy;
        if (active && !m_awoken)
        {
            m_awoken = true;
            EngineLoop.s_behaviours.Add(this);
            Send("Awake");
        }

        var on = !m_destroyed && enabled && gameObject.activeInHierarchy;
        if (on == m_on) return;
        m_on = on;
        Send(on ? "OnEnable" : "OnDisable");
    }

    internal override void OnRemoved()
    {
        if (m_on)
        {
            m_on = false;
            Send("OnDisable");
        }
        if (m_awoken) Send("OnDestroy");
        EngineLoop.s_behaviours.Remove(this);
    }

    /// <summary>Calls the message method the most derived type declares; an exception is logged, as
    /// the engine does, and the caller goes on.</summary>
    internal void Send(string message)
    {
        var type = GetType();
        if (!s_messages.TryGetValue((type, message), out var method))
        {
            for (var t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            s_messages[(type, message)] = method;
        }

        try
        {
            method?.Invoke(this, null);
        }
        catch (TargetInvocationException e)
        {
            Debug.LogException(e.InnerException ?? e);
        }
    }
}
