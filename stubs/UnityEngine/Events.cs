// Stand-in for the engine's UnityEvent family (UnityEngine.Events): an event keeps its listeners in
// fields. Persistent listeners (the ones a scene is saved with: a target object and a method name)
// can be switched off but not removed; listeners added by code can be removed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Events;

public delegate void UnityAction();

public delegate void UnityAction<T0>(T0 arg0);

public enum UnityEventCallState
{
    Off,
    EditorAndRuntime,
    RuntimeOnly,
}

[Serializable]
public abstract class UnityEventBase
{
    private List<PersistentCall> m_persistentCalls = new();

    public int GetPersistentEventCount() => m_persistentCalls.Count;

    public void SetPersistentListenerState(int index, UnityEventCallState state) => m_persistentCalls[index].m_callState = state;

    /// <summary>Removes the listeners added by code; persistent ones stay.</summary>
    public abstract void RemoveAllListeners();

    /// <summary>What the saved scene would hold: a call of the target's method by name.</summary>
    internal void AddPersistentListener(Object target, string methodName) =>
        m_persistentCalls.Add(new PersistentCall { m_target = target, m_methodName = methodName });

    /// <summary>A method with one parameter gets the event's argument; one without, nothing.</summary>
    protected void InvokePersistent(object?[] args)
    {
        foreach (var call in m_persistentCalls.Where(call => call.m_callState != UnityEventCallState.Off && call.m_target).ToArray())
        {
            var methods = call.m_target!.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(method => method.Name == call.m_methodName).ToArray();
            var method = methods.FirstOrDefault(m => m.GetParameters().Length == args.Length)
                ?? methods.FirstOrDefault(m => m.GetParameters().Length == 0)
                ?? throw new MissingMethodException(call.m_target.GetType().Name, call.m_methodName);
            method.Invoke(call.m_target, method.GetParameters().Length == 0 ? null : args);
        }
    }

    [Serializable]
    private sealed class PersistentCall
    {
        public Object? m_target;
        public string m_methodName = string.Empty;
        public UnityEventCallState m_callState = UnityEventCallState.RuntimeOnly;
    }
}

[Serializable]
public class UnityEvent : UnityEventBase
{
    [NonSerialized] private readonly List<UnityAction> m_calls = new();

    public void AddListener(UnityAction call) => m_calls.Add(call);

    public override void RemoveAllListeners() => m_calls.Clear();

    public void Invoke()
    {
        InvokePersistent(Array.Empty<object>());
        foreach (var call in m_calls.ToArray()) call();
    }
}

[Serializable]
public class UnityEvent<T0> : UnityEventBase
{
    [NonSerialized] private readonly List<UnityAction<T0>> m_calls = new();

    public void AddListener(UnityAction<T0> call) => m_calls.Add(call);

    public override void RemoveAllListeners() => m_calls.Clear();

    public void Invoke(T0 arg0)
    {
        InvokePersistent(new object?[] { arg0 });
        foreach (var call in m_calls.ToArray()) call(arg0);
    }
}
