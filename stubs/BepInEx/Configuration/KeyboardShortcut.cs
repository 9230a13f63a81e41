// Stand-in for the mod loader's KeyboardShortcut (BepInEx.Configuration): a main key with the
// modifier keys held with it, written in the file as "K + LeftControl" (the main key first). It is
// down in the frame its main key goes down while its modifiers are held.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration;

public readonly struct KeyboardShortcut : IEquatable<KeyboardShortcut>
{
    public static readonly KeyboardShortcut Empty = new();

    private readonly KeyCode[]? _modifiers;

    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        MainKey = mainKey;
        _modifiers = modifiers.Where(modifier => modifier != mainKey && modifier != KeyCode.None).Distinct().ToArray();
    }

    public KeyCode MainKey { get; }

    public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

    /// <summary>Blank or unreadable text gives Empty.</summary>
    public static KeyboardShortcut Deserialize(string str)
    {
        var keys = new List<KeyCode>();
        foreach (var part in str.Split('+').Select(part => part.Trim()).Where(part => part.Length > 0))
        {
            if (!Enum.TryParse(part, true, out KeyCode key)) return Empty;
            keys.Add(key);
        }
        return keys.Count == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
    }

    public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

    public override string ToString() => MainKey == KeyCode.None ? "None" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

    /// <summary>The same main key and the same modifiers, in any order.</summary>
    public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.OrderBy(k => k).SequenceEqual(other.Modifiers.OrderBy(k => k));

    public override bool Equals(object? obj) => obj is KeyboardShortcut other && Equals(other);

    public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (hash, key) => hash ^ (1 << ((int)key % 31)));
}
