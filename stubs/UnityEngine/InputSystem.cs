// Stand-in for the engine's Input System (UnityEngine.InputSystem): a keyboard and a mouse, and a
// gamepad once one is made current, each with named button controls; FindControl looks a control up
// by a path such as "<Keyboard>/a". Whoever plays the engine presses and releases buttons between
// frames; a press counts as "this frame" in the frame that follows it.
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

        public abstract void MakeCurrent();

        protected ButtonControl Button(string controlName, string displayName)
        {
            var control = new ButtonControl(controlName, displayName);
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
            "leftShift", "rightShift", "leftCtrl", "rightCtrl", "leftAlt", "rightAlt",
        };

        public Keyboard() : base("Keyboard")
        {
            for (var c = 'a'; c <= 'z'; c++) Button(c.ToString(), char.ToUpperInvariant(c).ToString());
            for (var d = 0; d <= 9; d++) Button("digit" + d, d.ToString());
            for (var f = 1; f <= 12; f++) Button("f" + f, "F" + f);
            foreach (var control in s_named) Button(control, Words(control));
        }

        public static Keyboard current { get; private set; } = new();

        public override void MakeCurrent() => current = this;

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

        public static Mouse current { get; private set; } = new();

        public override void MakeCurrent() => current = this;
    }

    public sealed class Gamepad : InputDevice
    {
        public Gamepad() : base("Gamepad")
        {
            buttonSouth = Button("buttonSouth", "Button South");
            buttonEast = Button("buttonEast", "Button East");
            buttonNorth = Button("buttonNorth", "Button North");
            buttonWest = Button("buttonWest", "Button West");
            startButton = Button("start", "Start");
            selectButton = Button("select", "Select");
            leftShoulder = Button("leftShoulder", "Left Shoulder");
            rightShoulder = Button("rightShoulder", "Right Shoulder");
        }

        /// <summary>Null until a gamepad is made current.</summary>
        public static Gamepad? current { get; private set; }

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }

        public override void MakeCurrent() => current = this;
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
    public sealed class ButtonControl : InputControl
    {
        private int m_pressFrame = -1;

        internal ButtonControl(string name, string displayName) : base(name, displayName)
        {
        }

        public bool isPressed { get; private set; }

        public bool wasPressedThisFrame => isPressed && m_pressFrame == Time.frameCount;

        /// <summary>Held from now on; counts as pressed this frame in the next frame.</summary>
        public void Press()
        {
            if (isPressed) return;
            isPressed = true;
            m_pressFrame = Time.frameCount + 1;
        }

        public void Release() => isPressed = false;
    }
}
