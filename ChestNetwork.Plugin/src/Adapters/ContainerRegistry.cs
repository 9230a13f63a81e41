using System.Collections.Generic;
using HarmonyLib;
using ChestNetwork.Core;
using UnityEngine;

namespace ChestNetwork.Plugin.Adapters;

/// <summary>
/// The piece and its classification are read once, when the container is built,
/// rather than on every snapshot.
/// </summary>
internal static class ContainerRegistry
{
    /// <summary>
    /// The live containers, purging the ones the game already destroyed.
    /// </summary>
    public static IReadOnlyList<Entry> Live()
    {
        // Unity's null check is true for destroyed objects. This prunes the shared list itself,
        // not a copy.
        Entries.RemoveAll(entry => entry.Container == null);
        return Entries;
    }

    /// <summary>
    /// The registered container behind <paramref name="id"/>, or <see langword="null"/>.
    /// </summary>
    public static Entry Find(string id)
    {
        foreach (var entry in Live())
        {
            var nview = entry.Container.m_nview;
            // Entries without a valid net view are skipped. The first entry with a matching id
            // wins.
            if (nview != null && nview.IsValid() && GameSnapshots.IdOf(entry.Container) == id)
                return entry;
        }

        return null;
    }

    private static void Register(Container container)
    {
        // A container without a ZDO is never registered, because its id could not be read.
        if (container.m_nview == null || container.m_nview.GetZDO() == null)
            return;

        Entries.Add(new Entry(
            container,
            container.GetComponentInParent<Piece>(),
            NetworkChest.KindOf(container)));
    }

    /// <summary>
    /// Filled only by the Awake postfix and pruned only by Live.
    /// </summary>
    private static readonly List<Entry> Entries = new();

    internal sealed class Entry(Container container, Piece piece, ContainerKind kind)
    {
        public Container Container { get; } = container;
        public Piece Piece { get; } = piece;
        public ContainerKind Kind { get; } = kind;
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
    private static class ContainerAwakePatch
    {
        private static void Postfix(Container __instance)
        {
            // Nothing is registered on a dedicated server.
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
                return;

            Register(__instance);
        }
    }
}
