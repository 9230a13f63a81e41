using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using ChestNetwork.Plugin.Net;
using HarmonyLib;
using UnityEngine;

namespace ChestNetwork.Plugin.Interaction;

/// <summary>
/// Shared input for ChestNetwork's interactions: the modifier key, and the host for registering a handler
/// on the object being looked at.
/// </summary>
internal static class AltInteraction
{
  /// <summary>
  /// The button held for the alternative interactions.
  /// </summary>
  public const string ModifierButton = "AltPlace";

  /// <summary>
  /// Whether an alternative interaction is on offer at all.
  /// </summary>
  public static bool Available => NetworkSession.FeaturesEnabled && ChestNetworkPlugin.Settings.UseAltInteract;

  /// <summary>
  /// Whether a use is the local player's own alternative use, with alternative interactions on.
  /// </summary>
  public static bool IsAltUse(Humanoid user, bool hold, bool alt) =>
    alt &&
      !hold &&
      user == Player.m_localPlayer &&
      ChestNetworkPlugin.Settings.UseAltInteract;

  /// <summary>
  /// Registers an alternative interaction's handler, called with the hovered object when the alternative
  /// shortcut is pressed, in the order of registration until one returns <see langword="true"/>.
  /// </summary>
  public static void Register(Func<Player, GameObject, bool> handler) =>
    Handlers.Add(handler);

  /// <summary>
  /// Registers an alternative interaction of a switch with nothing of its base game's own behind it.
  /// </summary>
  public static void RegisterSwitch(
    Func<Player, Switch, bool> act,
    Func<Player, Switch, string?> hover) =>
    SwitchHandlers.Add(new SwitchHandler(act, hover));

  /// <summary>
  /// Registers a use of one of the base game's own switches, taken on the local player's plain use of it,
  /// with a rewrite of the hover text the base game shows for it.
  /// </summary>
  public static void RegisterSwitchUse(
    Func<Player, Switch, bool> act,
    Func<Player, Switch, string, string?> rewrite) =>
    SwitchUseHandlers.Add(new SwitchUseHandler(act, rewrite));

  /// <summary>
  /// An alternative interaction's hover line, shown only when its modifier is on offer and the answer is
  /// one of its own.
  /// </summary>
  public static Func<Player, Switch, string?> AltHover(Func<Player, Switch, string?> action) =>
    (player, sw) => Available &&
      action(player, sw) is { } text
        ? HoverLine(text)
        : null;

  /// <summary>
  /// The hover line of an alternative interaction, with the keys of the active input.
  /// </summary>
  public static string HoverLine(string action) =>
    Line(ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive()
      ? "$KEY_AltKeys + $KEY_Use"
      : "$KEY_AltPlace + $KEY_Use", action);

  /// <summary>
  /// A localized hover line of keys and the action they do.
  /// </summary>
  public static string Line(string keys, string action) =>
    Localization.instance.Localize($"\n[<color=yellow><b>{keys}</b></color>] {action}");

  /// <summary>
  /// Handlers are asked in registration order and never removed.
  /// </summary>
  private static readonly List<Func<Player, GameObject, bool>> Handlers = [];

  private static readonly List<SwitchHandler> SwitchHandlers = [];

  private static readonly List<SwitchUseHandler> SwitchUseHandlers = [];

  /// <summary>
  /// The act and hover of one registration are kept together, so the line shown belongs to the use
  /// taken.
  /// </summary>
  private sealed class SwitchHandler(Func<Player, Switch, bool> act, Func<Player, Switch, string?> hover)
  {
    public Func<Player, Switch, bool> Act { get; } = act;

    public Func<Player, Switch, string?> Hover { get; } = hover;
  }

  private sealed class SwitchUseHandler(Func<Player, Switch, bool> act, Func<Player, Switch, string, string?> rewrite)
  {
    public Func<Player, Switch, bool> Act { get; } = act;

    public Func<Player, Switch, string, string?> Rewrite { get; } = rewrite;
  }

  /// <summary>
  /// The registered uses of the switches: the first to take on the use answers, with the base game's own
  /// switching not run.
  /// </summary>
  [HarmonyPatch(typeof(Switch), nameof(Switch.Interact))]
  private static class SwitchInteract
  {
    // ReSharper disable once InconsistentNaming
    private static bool Prefix(Switch __instance, Humanoid character, bool hold, bool alt, ref bool __result)
    {
      IEnumerable<Func<Player, Switch, bool>> answerables;
      // An alternative use goes to the switch handlers and the local player's plain use to the use
      // handlers. Holds, other characters and everything else run the base game unchanged.
      if (IsAltUse(character, hold, alt))
        answerables = SwitchHandlers.Select(handler => handler.Act);
      else if (!hold && character == Player.m_localPlayer && character != null)
        answerables = SwitchUseHandlers.Select(handler => handler.Act);
      else
        return true;

      foreach (Func<Player, Switch, bool> answer in answerables)
        if (answer((Player)character, __instance))
        {
          // Returning false skips the base game's Switch.Interact, and __result reports the use as
          // taken.
          __result = true;
          return false;
        }

      return true;
    }
  }

  /// <summary>
  /// The hover text of a switch, rewritten by the registered uses and given the first alternative
  /// interaction's line.
  /// </summary>
  [HarmonyPatch(typeof(Switch), nameof(Switch.GetHoverText))]
  private static class SwitchHover
  {
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    private static void Postfix(Switch __instance, ref string __result)
    {
      Player? player = Player.m_localPlayer;
      if (player == null || !NetworkSession.FeaturesEnabled)
        return;

      // Every rewrite runs in turn on the previous one's result. Null keeps the text as it was.
      foreach (SwitchUseHandler handler in SwitchUseHandlers)
        __result = handler.Rewrite(player, __instance, __result) ?? __result;

      // Only the first alternative line found is appended.
      foreach (SwitchHandler handler in SwitchHandlers)
        if (handler.Hover(player, __instance) is { } action)
        {
          __result += action;
          break;
        }
    }
  }

  /// <summary>
  /// The alternative shortcut pressed, handed with the hovered object to whichever alternative interaction
  /// registered.
  /// </summary>
  public static void Tick()
  {
    Player? player = Player.m_localPlayer;
    // While the player takes no input, the shortcut does nothing.
    if (player == null
      || !NetworkSession.FeaturesEnabled
      || !ChestNetworkPlugin.Settings.AltShortcut.IsDown()
      || !player.TakeInput())
      return;

    // Unity's null check also catches a hovered object already destroyed.
    GameObject hovering = player.m_hovering;
    if (hovering == null)
      return;

    // The first asked to take the use answers, and no other is.
    foreach (Func<Player, GameObject, bool> handler in Handlers)
      if (handler(player, hovering))
        break;
  }
}
