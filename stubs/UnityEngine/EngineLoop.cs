// Stand-in for the engine's player loop, Time, Application and Debug. The engine runs frames by itself; here
// whoever plays the engine (a host program, a test) calls EngineLoop.Tick once per frame.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public static class EngineLoop
{
    internal static readonly List<MonoBehaviour> s_behaviours = new();
    internal static readonly List<Coroutine> s_coroutines = new();

    /// <summary>One frame: time advances, Start runs on behaviours new since the last frame, then
    /// Update on every active and enabled behaviour, then one step of each coroutine; objects given
    /// to Destroy go last.</summary>
    public static void Tick(float seconds)
    {
        Time.frameCount++;
        Time.unscaledTime += seconds;
        Time.deltaTime = seconds;
        Time.timeAsDouble += seconds;
        InputSystem.Keyboard.current.SendText();

        var behaviours = s_behaviours.ToArray();
        foreach (var behaviour in behaviours.Where(b => b.IsOn && !b.m_started))
        {
            behaviour.m_started = true;
            behaviour.Send("Start");
        }
        foreach (var behaviour in behaviours.Where(b => b.IsOn && b.m_started)) behaviour.Send("Update");

        // A routine started in this frame's updates goes on in the next frame.
        foreach (var coroutine in s_coroutines.Where(c => c.StartFrame < Time.frameCount).ToArray())
        {
            var owner = coroutine.Owner;
            var alive = owner && owner.gameObject.activeInHierarchy;
            if (!alive || !Step(coroutine)) s_coroutines.Remove(coroutine);
        }

        Object.DestroyPending();
    }

    private static bool Step(Coroutine coroutine)
    {
        try
        {
            return coroutine.Routine.MoveNext();
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            return false;
        }
    }
}

public static class Time
{
    /// <summary>Seconds since the start, advanced by EngineLoop.Tick.</summary>
    public static float unscaledTime { get; internal set; }

    public static int frameCount { get; internal set; }

    /// <summary>Game time: the same as unscaledTime here (the time scale stays 1).</summary>
    public static float time => (float)timeAsDouble;

    public static double timeAsDouble { get; internal set; }

    /// <summary>The length of the last frame.</summary>
    public static float deltaTime { get; internal set; }
}

public static class Application
{
    public static event System.Action? quitting;

    /// <summary>Raises quitting once; whoever plays the engine then stops ticking.</summary>
    public static void Quit()
    {
        var handlers = quitting;
        quitting = null;
        handlers?.Invoke();
    }
}

public static class Debug
{
    public static void Log(object message) => Console.WriteLine(message);

    public static void LogWarning(object message) => Console.WriteLine(message);

    public static void LogError(object message) => Console.Error.WriteLine(message);

    public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
}
