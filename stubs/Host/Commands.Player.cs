// The player's body and hands: where it stands, what it aims at, the keys it presses.
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace ChestNetwork.Host;

internal static partial class Commands
{
    /// <summary>
    /// Drives the player as a user would. Position and hover target are set directly on the Player,
    /// keys go through Host.Press, and the Shortcut is read from the plug-in's own config and
    /// pressed by its Input System path.
    /// </summary>
    [Command("goto", "PIECE|X,Y,Z", "walks the player to a spot, or next to a piece (1.5 m in front of it)")]
    private static void Goto(string[] args)
    {
        var to = args[0].Contains(',') ? Parse.Vector(args[0]) : Host.Find(args[0]).transform.position + new Vector3(0f, 0f, 1.5f);
        // Sets the position outright, so the player does not move through the space in between.
        Host.Player.transform.position = to;
        Host.Say($"{Host.Player.GetPlayerName()} at {Parse.Of(to)}");
    }

    [Command("aim", "PIECE[.PART]|none", "looks at a piece, or a part of it (smelter.ore, smelter.fuel, cooking.fuel, stand.helmet...)")]
    private static void Aim(string[] args)
    {
        Host.Player.m_hovering = args[0] == "none" ? null : Host.Find(args[0]);
        Hover(args);
    }

    [Command("hover", "", "the hover text of what the player aims at")]
    private static void Hover(string[] args)
    {
        var target = Host.Player.m_hovering;
        var hoverable = target != null ? target.GetComponentInParent<Hoverable>() : null;
        Host.Say(target == null ? "aiming at nothing" : hoverable == null ? $"{target.name}: no hover text" : "hover: " + Host.Shown(hoverable.GetHoverText()));
    }

    [Command("use", "", "presses Use (E) on what the player aims at")]
    private static void Use(string[] args) => Host.Press("e");

    [Command("altuse", "", "presses AltPlace+Use (left Shift held, E)")]
    private static void AltUse(string[] args) => Host.Press("leftShift", "e");

    [Command("press", "KEY[+KEY...]", "holds the keys together for one frame, then lets 4 more pass (Input System names: e, leftShift, leftCtrl, tab, digit1, f1, mouse/leftButton...)", Menu = true)]
    private static void Press(string[] args) => Host.Press(args[0].Split('+'));

    [Command("type", "TEXT", "types the letters one a frame (a capital holds left Shift), e.g. `type A` with AltPlace held is Shift+a", Menu = true)]
    private static void Type(string[] args)
    {
        foreach (var c in string.Join(' ', args))
        {
            var key = char.IsDigit(c) ? "digit" + c : c == ' ' ? "space" : char.ToLowerInvariant(c).ToString();
            if (char.IsUpper(c)) Host.Press("leftShift", key);
            else Host.Press(key);
        }
    }

    [Command("shortcut", "", "presses the plug-in's Shortcut as its config file sets it (Interaction.Shortcut)")]
    private static void Shortcut(string[] args)
    {
        var entry = Host.Plugin.Config.Where(e => e.Key.Key == "Shortcut" && e.Value.SettingType == typeof(KeyboardShortcut)).Select(e => e.Value).FirstOrDefault();
        var shortcut = entry != null ? (KeyboardShortcut)entry.BoxedValue : KeyboardShortcut.Empty;
        if (shortcut.MainKey == KeyCode.None) throw new ArgumentException("no Shortcut is set (e.g. `config Interaction.Shortcut F`)");
        var keys = shortcut.Modifiers.Append(shortcut.MainKey).Select(key => ZInput.KeyCodeToPath(key, true)).ToArray();
        Host.Press(keys.Select(path => path.StartsWith("<Mouse>") ? "mouse/" + path[8..] : path[(path.IndexOf('/') + 1)..]).ToArray());
        Host.Say($"pressed {shortcut}");
    }

    [Command("tab", "", "presses the inventory key (Tab): opens or closes the inventory screen")]
    private static void Tab(string[] args)
    {
        Host.Press("tab");
        Host.Say(InventoryGui.IsVisible() ? "inventory screen open" : "inventory screen closed");
    }
}
