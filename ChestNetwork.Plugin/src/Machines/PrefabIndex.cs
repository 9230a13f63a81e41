/*
 * Resolves an item's shared name to its prefab in ObjectDB by a linear scan, caching hits and
 * remembering misses, and builds new item data from that prefab. NewItem depends on Find, so a
 * miss there yields null.
 */
using System.Collections.Generic;
using UnityEngine;

#nullable enable

namespace ChestNetwork.Plugin.Machines;

internal static class PrefabIndex
{
    private static readonly Dictionary<string, GameObject> ByShared = new();
    private static readonly HashSet<string> Misses = new();
    /// <summary>
    /// Recorded misses hold only for the ObjectDB instance and item count stored in these two
    /// fields.
    /// </summary>
    private static ObjectDB? s_missesOf;
    private static int s_missesItems;

    public static GameObject? Find(string sharedName)
    {
        // A cached prefab that has since been destroyed compares equal to null and falls through
        // to a rescan.
        if (ByShared.TryGetValue(sharedName, out var cached) && cached != null) return cached;
        if (ObjectDB.instance == null) return null;
        // A prefab registered after a miss cannot be found otherwise.
        if (s_missesOf != ObjectDB.instance || s_missesItems != ObjectDB.instance.m_items.Count)
        {
            Misses.Clear();
            s_missesOf = ObjectDB.instance;
            s_missesItems = ObjectDB.instance.m_items.Count;
        }
        else if (Misses.Contains(sharedName)) return null;
        foreach (var prefab in ObjectDB.instance.m_items)
        {
            if (prefab != null && prefab.GetComponent<ItemDrop>() is { } item &&
                item.m_itemData.m_shared.m_name == sharedName)
            {
                ByShared[sharedName] = prefab;
                return prefab;
            }
        }
        Misses.Add(sharedName);
        return null;
    }

    public static ItemDrop.ItemData? NewItem(string sharedName, int quality, long stack)
    {
        var prefab = Find(sharedName);
        if (prefab == null) return null;
        var data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_dropPrefab = prefab;
        // The stack is clamped to the int range, so 3000000000 becomes 2147483647.
        data.m_stack = (int)System.Math.Min(stack, int.MaxValue);
        data.m_quality = quality;
        // The world level is truncated to a byte.
        data.m_worldLevel = (byte)Game.m_worldLevel;
        return data;
    }
}
