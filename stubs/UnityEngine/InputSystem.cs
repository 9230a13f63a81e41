// Stand-in for the engine's Input System (UnityEngine.InputSystem): a keyboard and a mouse (no
// gamepad is plugged in), each with named button controls; FindControl looks a control up
// by a path such as "<Keyboard>/a"; an InputAction bound to controls. Whoever plays the engine presses
// and releases buttons between frames; a press counts as "this frame" in the frame that follows it,
// and a key that types a character (a letter, a digit, space) sends it to onTextInput at the start
// of that frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        internal InputControl(string name, string displayName)
        {
            this.name = name;
            this.displayName = displayName;
        }

        public string name { get; }

        public string displayName { get; }
    }

    public abstract class InputDevice : InputControl
    {
        private readonly List<ButtonControl> m_controls = new();

        protected InputDevice(string layout) : base(layout, layout)
        {
        }

        public IReadOnlyList<ButtonControl> allControls => m_controls;

        /// <summary>The control of that name, ignoring case; null when the device has none.</summary>
        public ButtonControl? this[string controlName] =>
            m_controls.Find(control => string.Equals(control.name, controlName, StringComparison.OrdinalIgnoreCase));

        protected ButtonControl Button(string controlName, string displayName) => Add(new ButtonControl(controlName, displayName));

        protected T Add<T>(T control) where T : ButtonControl
        {
            m_controls.Add(control);
            return control;
        }
    }

    public sealed class Keyboard : InputDevice
    {
        private static readonly string[] s_named =
        {
            "space", "enter", "tab", "escape", "backspace", "delete", "insert", "home", "end", "pageUp", "pageDown",
            "upArrow", "downArrow", "leftArrow", "rightArrow",
            "leftShift", "rightShift", "leftCtrl", "rightCtrl", "leftAlt", "rightAlt", "leftMeta", "rightMeta",
        };

        private readonly List<KeyControl> m_keys = new();
        private readonly Queue<char> m_typed = new();

        public Keyboard() : base("Keyboard")
        {
            for (var c = 'a'; c <= 'z'; c++) Key(c.ToString(), char.ToUpperInvariant(c).ToString());
            for (var d = 0; d <= 9; d++) Key("digit" + d, d.ToString());
            for (var f = 1; f <= 12; f++) Key("f" + f, "F" + f);
            foreach (var control in s_named) Key(control, Words(control));
        }

        public static Keyboard current { get; } = new();

        public IReadOnlyList<KeyControl> allKeys => m_keys;

        /// <summary>The characters typed, one call each, at the start of the frame after the press.</summary>
        public event Action<char>? onTextInput;

        internal void Typed(char character) => m_typed.Enqueue(character);

        internal void SendText()
        {
            while (m_typed.Count > 0)
            {
                var character = m_typed.Dequeue();
                onTextInput?.Invoke(character);
            }
        }

        private void Key(string controlName, string displayName) =>
            m_keys.Add(Add(new KeyControl(this, controlName, displayName, (Key)Enum.Parse(typeof(Key), controlName, true))));

        /// <summary>"leftShift" reads "Left Shift".</summary>
        internal static string Words(string controlName) =>
            string.Concat(controlName.Select((c, i) => i == 0 ? char.ToUpperInvariant(c).ToString() : char.IsUpper(c) ? " " + c : c.ToString()));
    }

    public sealed class Mouse : InputDevice
    {
        public Mouse() : base("Mouse")
        {
            foreach (var control in new[] { "leftButton", "rightButton", "middleButton", "backButton", "forwardButton" })
                Button(control, Keyboard.Words(control));
        }

        public static Mouse current { get; } = new();
    }

    public sealed class Gamepad : InputDevice
    {
        private Gamepad() : base("Gamepad")
        {
        }

        /// <summary>Null: no gamepad is plugged in.</summary>
        public static Gamepad? current => null;

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
    }

    /// <summary>The keyboard's keys, as the Input System names them.</summary>
    public enum Key
    {
        None,
        Space, Enter, Tab, Escape, Backspace, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, LeftArrow, RightArrow,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftCtrl, RightCtrl, LeftAlt, RightAlt, LeftMeta, RightMeta,
        AltGr = RightAlt,
    }

    /// <summary>An action and the controls bound to it.</summary>
    public sealed class InputAction
    {
        public InputAction(params InputControl[] controls) => this.controls = controls;

        public IReadOnlyList<InputControl> controls { get; }
    }

    public static class InputSystem
    {
        /// <summary>"&lt;Layout&gt;/control" on the current device of that layout; null when not found.</summary>
        public static InputControl? FindControl(string path)
        {
            var slash = path.IndexOf('/');
            if (!path.StartsWith("<", StringComparison.Ordinal) || slash < 0) return null;
            InputDevice? device = path.Substring(1, slash - 2) switch
            {
                "Keyboard" => Keyboard.current,
                "Mouse" => Mouse.current,
                "Gamepad" => Gamepad.current,
                _ => null,
            };
            return device?[path.Substring(slash + 1)];
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        private int m_pressFrame = -1;

        internal ButtonControl(string name, string displayName) : base(name, displayName)
        {
        }

        public bool isPressed { get; private set; }

        public bool wasPressedThisFrame => isPressed && m_pressFrame == Time.frameCount;

        /// <summary>Held from now on; counts as pressed this frame in the next frame.</summary>
        public virtual void Press()
        {
            if (isPressed) return;
            isPressed = true;
            m_pressFrame = Time.frameCount + 1;
        }

        public void Release() => isPressed = false;
    }

    public sealed class KeyControl : ButtonControl
    {
        private readonly Keyboard m_keyboard;

        internal KeyControl(Keyboard keyboard, string name, string displayName, Key keyCode) : base(name, displayName)
        {
            m_keyboard = keyboard;
            this.keyCode = keyCode;
        }

        public Key keyCode { get; }

        /// <summary>Also types the key's character, capital while a shift key is held.</summary>
        public override void Press()
        {
            if (isPressed) return;
            base.Press();
            var shift = m_keyboard["leftShift"]!.isPressed || m_keyboard["rightShift"]!.isPressed;
            if (keyCode >= Key.A && keyCode <= Key.Z) m_keyboard.Typed((char)((shift ? 'A' : 'a') + (keyCode - Key.A)));
            else if (keyCode >= Key.Digit0 && keyCode <= Key.Digit9) m_keyboard.Typed((char)('0' + (keyCode - Key.Digit0)));
            else if (keyCode == Key.Space) m_keyboard.Typed(' ');
        }
    }
}
