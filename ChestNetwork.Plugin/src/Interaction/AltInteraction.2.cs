/*
 * Runs two player shortcuts and shapes what they show on screen. AltInteraction keeps three
 * ordered handler lists. Tick hands the hovered object to the general handlers until one claims
 * the press. Harmony patches on Switch route Alt uses and plain uses to the switch handlers, and
 * they add those handlers' text to the switch's hover text. FillAllInput records the frame in
 * which its letter arrives through keyboard text input. When the modifier is also held, Tick
 * starts a fill on the aimed machine. Patches on ZInput then report any button bound to that key
 * as not pressed until the key is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core.Internal;
using ChestNetwork.Plugin.Machines;
using ChestNetwork.Plugin.Net;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace ChestNetwork.Plugin.Interaction;

// Routes the Alt shortcut to registered handlers, both for hovered objects and for switches,
// and appends their hover lines to a switch's hover text.
internal static class AltInteraction
{
    /// <summary>
    /// Each entry pairs an Alt action with its hover line. Registration order decides which action
    /// claims a use and which line is shown.
    /// </summary>
    private static readonly List<SwitchHandler> SwitchHandlers = new();
    /// <summary>
    /// Each entry may claim a plain use of a switch and may rewrite the switch's whole hover text.
    /// Entries run in registration order.
    /// </summary>
    private static readonly List<SwitchUseHandler> SwitchUseHandlers = new();
    /// <summary>
    /// Tick offers the hovered object to these handlers in registration order and stops at the
    /// first one that returns true.
    /// </summary>
    private static readonly List<Func<Player, GameObject, bool>> Handlers = new();

    public static bool Available
        => NetworkSession.FeaturesEnabled && ChestNetworkPlugin.Settings.UseAltInteract;

    /// <summary>
    /// True only for a single, non-hold Alt press by the local player with the setting on. Unlike
    /// Available, it does not check NetworkSession.FeaturesEnabled.
    /// </summary>
    public static bool IsAltUse(Humanoid user, bool hold, bool alt)
        => alt && !hold && user == Player.m_localPlayer && ChestNetworkPlugin.Settings.UseAltInteract;

    public static void Register(Func<Player, GameObject, bool> handler)
    {
        Handlers.Add(handler);
    }
    public static void RegisterSwitch(Func<Player, Switch, bool> act, Func<Player, Switch, string> hover)
    {
     SwitchHandlers.Add(new SwitchHandler(act, hover));
    }
    public static void RegisterSwitchUse(Func<Player, Switch, bool> act, Func<Player, Switch, string, string> rewrite)
    {
     SwitchUseHandlers.Add(new SwitchUseHandler(act, rewrite));
    }
    /// <summary>
    /// Wraps an action-name delegate for RegisterSwitch. It yields null, meaning no line, when
    /// Available is off or the action returns null. Otherwise it yields a formatted hover line.
    /// </summary>
    public static Func<Player, Switch, string> AltHover(Func<Player, Switch, string> action)
    {
        return (player, sw) =>
        {
            if (!Available)
            {
                return null;
            }
            var act = action(player, sw);
            return act == null ? null : HoverLine(act);
        };
    }

    public static string HoverLine(string action)
    {
        // The AltKeys label is used only when non-classic functionality and an active gamepad are
        // both true. Every other input mode gets the AltPlace label.
        var keys = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive() ? "$KEY_AltKeys + $KEY_Use" : "$KEY_AltPlace + $KEY_Use";
        return Line(keys, action);
    }

    public static string Line(string keys, string action)
    {
        // The leading newline lets callers append the result straight onto existing hover text, as
        // the SwitchHover postfix does.
        return Localization.instance.Localize("\n[<color=yellow><b>" + keys + "</b></color>] " + action);
    }

    public static void Tick()
    {
        var player = Player.m_localPlayer;
        if (player == null || !NetworkSession.FeaturesEnabled)
        {
            return;
        }

        // The shortcut is tested before TakeInput and the hover lookup, so on most frames nothing
        // else runs.
        if (!ChestNetworkPlugin.Settings.AltShortcut.IsDown())
        {
            return;
        }

        if (!player.TakeInput())
        {
            return;
        }

        var hovering = player.m_hovering;
        if (hovering == null)
        {
            return;
        }

        // The first handler that returns true consumes the press, and later handlers are not
        // asked.
        foreach (var handler in Handlers)
        {
            if (handler(player, hovering))
            {
                return;
            }
        }
    }

    private sealed class SwitchHandler(Func<Player, Switch, bool> act, Func<Player, Switch, string> hover)
    {
        internal Func<Player, Switch, bool> Act { get; } = act;
        internal Func<Player, Switch, string> Hover { get; } = hover;
    }

    private sealed class SwitchUseHandler(Func<Player, Switch, bool> act, Func<Player, Switch, string, string> rewrite)
    {
        internal Func<Player, Switch, bool> Act { get; } = act;
        internal Func<Player, Switch, string, string> Rewrite { get; } = rewrite;
    }

    [HarmonyPatch(typeof(Switch), nameof(Switch.Interact))]
    private static class SwitchInteract
    {
        // A plain (non-Alt) use stays vanilla unless one of the use handlers claims it.
        private static bool Prefix(Switch __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // Alt uses go to SwitchHandlers and plain local uses go to SwitchUseHandlers. Holds,
            // other characters and a null character take the vanilla path untouched.
            IEnumerable<Func<Player, Switch, bool>> actions;
            if (IsAltUse(character, hold, alt))
            {
                actions = SwitchHandlers.Select(handler => handler.Act);
            }
            else if (!hold && character == Player.m_localPlayer && character != null)
            {
                actions = SwitchUseHandlers.Select(handler => handler.Act);
            }
            else
            {
                return true;
            }

            // Both branches above require character to equal Player.m_localPlayer, so the cast
            // holds here.
            var player = (Player)character;
            foreach (var act in actions)
            {
                if (act(player, __instance))
                {
                    __result = true;
                    // Returning false skips vanilla Switch.Interact. Setting __result to true
                    // reports the use as handled.
                    return false;
                }
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Switch), nameof(Switch.GetHoverText))]
    private static class SwitchHover
    {
        // Each rewrite sees what the ones before it returned; then the first Alt hover line is appended.
        private static void Postfix(Switch __instance, ref string __result)
        {
            var player = Player.m_localPlayer;
            if (player == null || !NetworkSession.FeaturesEnabled)
            {
                return;
            }

            // The ?? keeps the previous text when a rewrite returns null, so null means "leave
            // unchanged".
            foreach (var rewrite in SwitchUseHandlers)
            {
                __result = rewrite.Rewrite(player, __instance, __result) ?? __result;
            }

            foreach (var handler in SwitchHandlers)
            {
                var line = handler.Hover(player, __instance);
                if (line != null)
                {
                    __result += line;
                    // Only the first non-null Alt line is added, so two Alt handlers never both
                    // show a line.
                    return;
                }
            }
        }
    }
}

// The modifier plus a typed letter fills every machine of the aimed kind. While that keystroke
// is in use, reads of any button bound to the same key are held back.
internal static class FillAllInput
{
    /// <summary>
    /// This ZInput button name is both the modifier that must be held and the source of the $KEY_
    /// token in the hint.
    /// </summary>
    private const string ModifierButton = "AltPlace";
    /// <summary>
    /// Typed characters are lowercased before comparing, so Shift or caps lock still match.
    /// </summary>
    private const char Letter = 'a';

    /// <summary>
    /// These keys are skipped when looking for the pressed key, so the modifier itself is never
    /// taken as the keystroke.
    /// </summary>
    private static readonly Key[] Modifiers = { Key.LeftAlt, Key.RightAlt };

    private static Keyboard s_keyboard;
    /// <summary>
    /// Holds the frame of the last matching typed letter. The value -1 matches no frame.
    /// </summary>
    private static int s_typedFrame = -1;

    // The key that started a fill, held back until it is released.
    private static KeyControl s_heldKey;

    // Set while the modifier is read here, so that read is not held back.
    private static bool s_reading;

    public static bool Available
        => NetworkSession.FeaturesEnabled
            && ChestNetworkPlugin.Settings.FillEnabled
            && ChestNetworkPlugin.Settings.FillAll;

    /// <summary>
    /// Before localization the hint reads "$KEY_AltPlace + A".
    /// </summary>
    public static string HoverLine(string action)
        => AltInteraction.Line("$KEY_" + ModifierButton + " + " + char.ToUpperInvariant(Letter), action);

    public static void Tick()
    {
        // Listen runs first on every tick, so text events follow whichever keyboard is current
        // before PressedKey checks the frame.
        Listen();

        // Releasing the remembered key ends the hold-back.
        if (s_heldKey != null && !s_heldKey.isPressed)
        {
            s_heldKey = null;
        }

        var player = Player.m_localPlayer;
        var key = PressedKey();
        if (player == null || key == null || !Available || !player.TakeInput())
        {
            return;
        }

        var machine = Machine.Aimed(player.m_hovering);
        // The key is held back only after a fill actually starts. A failed start leaves later
        // button reads untouched.
        if (machine != null && FillCoordinator.TryStartAll(player, machine))
        {
            s_heldKey = key;
        }
    }

    private static void Listen()
    {
        var current = Keyboard.current;
        if (ReferenceEquals(current, s_keyboard))
        {
            return;
        }
        // Unsubscribing from the old device keeps a single keyboard feeding OnTextInput.
        if (s_keyboard != null)
        {
            s_keyboard.onTextInput -= OnTextInput;
        }

        s_keyboard = current;
        if (current != null)
        {
            current.onTextInput += OnTextInput;
        }
    }

    private static void OnTextInput(char typed)
    {
        if (char.ToLowerInvariant(typed) == Letter)
        {
            s_typedFrame = Time.frameCount;
        }
    }

    /// <summary>
    /// A non-modifier key pressed this frame, provided the letter was typed this frame and the
    /// modifier button is held.
    /// </summary>
    private static KeyControl PressedKey()
    {
        // The letter must have been typed in this very frame. The modifier is read through Read so
        // that this read is not held back itself.
        if (s_typedFrame != Time.frameCount || s_keyboard == null || !Read(ModifierButton))
        {
            return null;
        }

        // If several keys go down in the same frame, the first non-modifier key in allKeys order
        // is returned.
        foreach (var key in s_keyboard.allKeys)
        {
            if (key != null && key.wasPressedThisFrame && Array.IndexOf(Modifiers, key.keyCode) < 0)
            {
                return key;
            }
        }

        return null;
    }

    private static bool Read(string button)
    {
        // Without this flag, Read would call GetButton, whose postfix calls HoldBack, then
        // HeldBackKey, then PressedKey, then Read again. The flag ends that loop and lets the
        // modifier's true result through. The finally block clears the flag even if the call
        // throws.
        s_reading = true;
        try
        {
            return ZInput.GetButton(button);
        }
        finally
        {
            s_reading = false;
        }
    }

    private static KeyControl HeldBackKey()
    {
        // Once a fill has started, the key stays held back until released, wherever the player
        // aims.
        if (s_heldKey != null)
        {
            return s_heldKey;
        }

        // A fresh keystroke is only held back while aiming at a machine that can be filled.
        var player = Player.m_localPlayer;
        var key = PressedKey();
        if (player == null || key == null || !Available)
        {
            return null;
        }

        var machine = Machine.Aimed(player.m_hovering);
        // IsFillable is looser than a started fill: a slot with zero room still counts, so the
        // keystroke can be held back even when no fill starts.
        return machine != null && machine.IsFillable ? key : null;
    }

    private static bool IsBoundTo(string button, KeyControl key)
    {
        // A missing ZInput instance or an unknown button name yields false.
        var def = ZInput.instance?.GetButtonDef(button);
        if (def == null)
        {
            return false;
        }

        foreach (var control in def.ButtonAction.controls)
        {
            // Matching is by reference, so only the very control object that was pressed matches.
            if (ReferenceEquals(control, key))
            {
                return true;
            }
        }

        return false;
    }

    private static void HoldBack(string name, ref bool result)
    {
        // False results are never changed. The modifier read made inside Read is also let through.
        if (!result || s_reading)
        {
            return;
        }

        var key = HeldBackKey();
        if (key != null && IsBoundTo(name, key))
        {
            result = false;
        }
    }

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButton))]
    private static class GetButton
    {
        private static void Postfix(string name, ref bool __result)
        {
            HoldBack(name, ref __result);
        }
    }

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown))]
    private static class GetButtonDown
    {
        private static void Postfix(string name, ref bool __result)
        {
            HoldBack(name, ref __result);
        }
    }
}
