// Stand-in for the engine's key queries by key code (UnityEngine.Input), read off the Input
// System's keyboard and mouse: A is "a", Alpha1 "digit1", Return "enter", LeftControl "leftCtrl",
// Mouse0 the left button, and so on.
using System;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine;

public static class Input
{
    public static bool GetKey(KeyCode key) => Control(key)?.isPressed == true;

    public static bool GetKeyDown(KeyCode key) => Control(key)?.wasPressedThisFrame == true;

    private static ButtonControl? Control(KeyCode key)
    {
        var name = key.ToString();
        if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse4)
            return Mouse.current.allControls[key - KeyCode.Mouse0];
        name = key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9 ? "digit" + (key - KeyCode.Alpha0)
            : key == KeyCode.Return ? "enter"
            : name.Replace("Control", "Ctrl");
        return Keyboard.current[name];
    }
}
