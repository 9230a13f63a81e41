using System;
using System.Diagnostics.CodeAnalysis;
using ChestNetwork.Plugin.Machines;
using ChestNetwork.Plugin.Net;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace ChestNetwork.Plugin.Interaction;

/// <summary>
/// Fill-all on a machine with a letter typed while the alternative modifier is held, read from the
/// keyboard's text input; the key that started it is held back from whatever else is bound to it.
/// </summary>
internal static class FillAllInput
{
  /// <summary>
  /// The letter pressed with the held modifier: letter-based, rather than being one key's position.
  /// </summary>
  private const char Letter = 'a';

  /// <summary>
  /// The modifier keys, never taken as the key of the letter.
  /// </summary>
  private static readonly Key[] Modifiers =
  [
    Key.LeftAlt,
    Key.RightAlt,
    Key.AltGr,
    Key.LeftShift,
    Key.RightShift,
    Key.LeftCtrl,
    Key.RightCtrl,
    Key.LeftMeta,
    Key.RightMeta
  ];

  /// <summary>
  /// The keyboard whose text input is listened to.
  /// </summary>
  private static Keyboard? s_keyboard;

  /// <summary>
  /// The frame on which the letter was last typed.
  /// </summary>
  private static int s_typedFrame;

  /// <summary>
  /// The key that started a fill-all, held back until released.
  /// </summary>
  private static KeyControl? s_heldKey;

  /// <summary>
  /// Whether the modifier is being read by this class itself, which is never held back.
  /// </summary>
  private static bool s_reading;

  /// <summary>
  /// Whether <c>FillAll</c> is offered: on only with the whole of filling's own switch and its own.
  /// </summary>
  public static bool Available =>
    NetworkSession.FeaturesEnabled &&
    ChestNetworkPlugin.Settings.FillEnabled &&
    ChestNetworkPlugin.Settings.FillAll;

  /// <summary>
  /// The hover line for <c>FillAll</c>.
  /// </summary>
  public static string HoverLine(string action) =>
    AltInteraction.Line($"$KEY_{AltInteraction.ModifierButton} + {char.ToUpperInvariant(Letter)}", action);

  public static void Tick()
  {
    // Listening comes first, so a keyboard that changed since the last frame is heard on this one.
    Listen();

    // Once the key is up, its own bindings read normally again.
    if (s_heldKey is { } held && !held.isPressed)
      s_heldKey = null;

    Player? player = Player.m_localPlayer;
    KeyControl? key = PressedKey();
    if (player == null ||
      key is null ||
      !Available ||
      !player.TakeInput())
      return;

    Machine? machine = Machine.Aimed(player.m_hovering);
    if (machine is not null && FillCoordinator.TryStartAll(player, machine))
      // Only once accepted: a refused start may still be taken up again while the key is held.
      s_heldKey = key;
  }

  private static void Listen()
  {
    Keyboard? keyboard = Keyboard.current;
    // Subscriptions change only with the keyboard. The old one is dropped first, so text is never
    // handled twice.
    if (keyboard == s_keyboard)
      return;

    if (s_keyboard is not null)
      s_keyboard.onTextInput -= OnTextInput;

    s_keyboard = keyboard;
    if (keyboard is not null)
      keyboard.onTextInput += OnTextInput;
  }

  private static void OnTextInput(char typed)
  {
    // Comparing in lower case lets a shifted capital count as well.
    if (char.ToLowerInvariant(typed) == Letter)
      s_typedFrame = Time.frameCount;
  }

  /// <summary>
  /// The key pressed on this frame that typed <see cref="Letter"/> while the modifier is held, if any.
  /// </summary>
  private static KeyControl? PressedKey()
  {
    // The letter must have been typed on this very frame. The modifier is read through Read so
    // that HoldBack doesn't hide it.
    if (s_typedFrame != Time.frameCount || s_keyboard is null || !Read(AltInteraction.ModifierButton))
      return null;

    foreach (KeyControl key in s_keyboard.allKeys)
      if (key is { } && key.wasPressedThisFrame && Array.IndexOf(Modifiers, key.keyCode) < 0)
        return key;

    return null;
  }

  /// <summary>
  /// Reads a button without it being held back.
  /// </summary>
  private static bool Read(string button)
  {
    // HoldBack skips while this flag is set. The finally block clears it even if GetButton throws.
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

  /// <summary>
  /// The key to keep from whatever is bound to it: the one that started a fill-all, or one pressing it now
  /// on a fillable machine.
  /// </summary>
  private static KeyControl? HeldBackKey()
  {
    // The key that started a fill-all is held back until it is released.
    if (s_heldKey is not null)
      return s_heldKey;

    Player? player = Player.m_localPlayer;
    KeyControl? key = PressedKey();
    // The key is held back on a fillable machine before any fill starts, so the same press doesn't
    // also act through the key's own binding.
    if (player == null ||
      key is null ||
      !Available ||
      Machine.Aimed(player.m_hovering) is not { IsFillable: true })
      return null;

    return key;
  }

  /// <summary>
  /// Whether <paramref name="key"/> is among the controls of <paramref name="button"/>'s action.
  /// </summary>
  private static bool IsBoundTo(string button, KeyControl key)
  {
    ZInput.ButtonDef? definition = ZInput.instance?.GetButtonDef(button);
    if (definition is null)
      return false;

    foreach (InputControl? control in definition.ButtonAction.controls)
      if (ReferenceEquals(control, key))
        return true;

    return false;
  }

  private static void HoldBack(string name, ref bool result)
  {
    // A button reading false is never turned true. Only a true reading on the held-back key's own
    // bindings is changed.
    if (result && !s_reading && HeldBackKey() is { } key && IsBoundTo(name, key))
      result = false;
  }

  /// <summary>
  /// A held-back key reads as not held on the buttons bound to it.
  /// </summary>
  [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButton))]
  private static class GetButton
  {
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    private static void Postfix(string name, ref bool __result) =>
      HoldBack(name, ref __result);
  }

  /// <summary>
  /// A held-back key reads as not pressed on the buttons bound to it.
  /// </summary>
  [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown))]
  private static class GetButtonDown
  {
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    private static void Postfix(string name, ref bool __result) =>
      HoldBack(name, ref __result);
  }
}
