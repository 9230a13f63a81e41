// Stand-in for the game's ZInput: which engine key code is which Input System control, the game's
// own names for some controls, the key state (as the engine's Input reads it) and the gamepad's, and
// the game's buttons (Use: E, AltPlace: left Shift, Inventory: Tab, Attack: the left mouse button),
// each bound to controls of the keyboard and mouse.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

public class ZInput
{
    public class ButtonDef
    {
        /// <summary>paths: control paths such as "&lt;Keyboard&gt;/e".</summary>
        public ButtonDef(string name, params string[] paths)
        {
            Name = name;
            ButtonAction = new InputAction(paths.Select(InputSystem.FindControl).Where(control => control != null).ToArray());
        }

        public string Name { get; }

        /// <summary>Bound once to the controls of the keyboard and mouse, the only devices there are.</summary>
        public InputAction ButtonAction { get; }
    }

    private readonly Dictionary<string, ButtonDef> m_buttons = new[]
    {
        new ButtonDef("Use", "<Keyboard>/e"),
        new ButtonDef("AltPlace", "<Keyboard>/leftShift"),
        new ButtonDef("Inventory", "<Keyboard>/tab"),
        new ButtonDef("Attack", "<Mouse>/leftButton"),
    }.ToDictionary(button => button.Name);

    public static ZInput instance { get; } = new();

    /// <summary>Null for a button the game does not have.</summary>
    public ButtonDef GetButtonDef(string name) => m_buttons.TryGetValue(name, out var button) ? button : null;

    /// <summary>The name of the first control bound to the button, or "" when none.</summary>
    public string GetBoundKeyString(string name) =>
        GetButtonDef(name)?.ButtonAction.controls.FirstOrDefault()?.displayName ?? string.Empty;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => Controls(name).Any(control => control.isPressed);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => Controls(name).Any(control => control.wasPressedThisFrame);

    /// <summary>The classic control scheme is the one the stand-in knows.</summary>
    public static bool IsNonClassicFunctionality() => false;

    private static IEnumerable<ButtonControl> Controls(string name) =>
        instance.GetButtonDef(name)?.ButtonAction.controls.OfType<ButtonControl>() ?? Enumerable.Empty<ButtonControl>();

    /// <summary>Key code to keyboard control name.</summary>
    public static readonly Dictionary<KeyCode, string> s_keyCodeToKeyMap = KeyMap();

    /// <summary>Key code to mouse control name.</summary>
    public static readonly Dictionary<KeyCode, string> s_keyCodeToMouseButtonMap = new()
    {
        [KeyCode.Mouse0] = "leftButton",
        [KeyCode.Mouse1] = "rightButton",
        [KeyCode.Mouse2] = "middleButton",
        [KeyCode.Mouse3] = "backButton",
        [KeyCode.Mouse4] = "forwardButton",
    };

    /// <summary>Control name to the game's own name for it (plain English here, which Localize
    /// leaves as it is).</summary>
    public static readonly Dictionary<string, string> s_keyLocalizationMap = new()
    {
        ["space"] = "Space",
        ["leftShift"] = "Left Shift",
        ["rightShift"] = "Right Shift",
        ["leftCtrl"] = "Left Ctrl",
        ["rightCtrl"] = "Right Ctrl",
        ["leftAlt"] = "Left Alt",
        ["rightAlt"] = "Right Alt",
        ["leftButton"] = "Left Mouse Button",
        ["rightButton"] = "Right Mouse Button",
        ["middleButton"] = "Middle Mouse Button",
    };

    public static bool IsGamepadActive() => Gamepad.current != null;

    /// <summary>A gamepad is in use and no keyboard key is held.</summary>
    public static bool IsExclusiveGamepadActive() => IsGamepadActive() && !Keyboard.current.allControls.Any(key => key.isPressed);

    /// <summary>As the engine's Input reads the key.</summary>
    public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);

    public static bool GetKey(KeyCode key) => Input.GetKey(key);

    /// <summary>"&lt;Keyboard&gt;/a" for A; a key in neither map gives "" or, unless asked for "",
    /// the key code's name under the keyboard.</summary>
    public static string KeyCodeToPath(KeyCode key, bool emptyIfUnknown)
    {
        if (s_keyCodeToKeyMap.TryGetValue(key, out var control)) return "<Keyboard>/" + control;
        if (s_keyCodeToMouseButtonMap.TryGetValue(key, out control)) return "<Mouse>/" + control;
        return emptyIfUnknown ? string.Empty : "<Keyboard>/" + key;
    }

    private static Dictionary<KeyCode, string> KeyMap()
    {
        var map = new Dictionary<KeyCode, string>
        {
            [KeyCode.Backspace] = "backspace", [KeyCode.Tab] = "tab", [KeyCode.Return] = "enter", [KeyCode.Escape] = "escape",
            [KeyCode.Space] = "space", [KeyCode.Delete] = "delete", [KeyCode.Insert] = "insert", [KeyCode.Home] = "home",
            [KeyCode.End] = "end", [KeyCode.PageUp] = "pageUp", [KeyCode.PageDown] = "pageDown",
            [KeyCode.UpArrow] = "upArrow", [KeyCode.DownArrow] = "downArrow", [KeyCode.LeftArrow] = "leftArrow", [KeyCode.RightArrow] = "rightArrow",
            [KeyCode.LeftShift] = "leftShift", [KeyCode.RightShift] = "rightShift", [KeyCode.LeftControl] = "leftCtrl",
            [KeyCode.RightControl] = "rightCtrl", [KeyCode.LeftAlt] = "leftAlt", [KeyCode.RightAlt] = "rightAlt",
        };
        for (var key = KeyCode.A; key <= KeyCode.Z; key++) map[key] = key.ToString().ToLowerInvariant();
        for (var key = KeyCode.Alpha0; key <= KeyCode.Alpha9; key++) map[key] = "digit" + (key - KeyCode.Alpha0);
        for (var key = KeyCode.F1; key <= KeyCode.F12; key++) map[key] = key.ToString().ToLowerInvariant();
        return map;
    }
}
