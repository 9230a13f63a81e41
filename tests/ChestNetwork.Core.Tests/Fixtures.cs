/*
 * Builders that keep test snapshots short, with item ids doubling as stack keys.
 */
using System.Numerics;

namespace ChestNetwork.Core.Tests;

/// <summary>Short builders for the snapshots the plug-in hands to core.</summary>
internal static class Fixtures
{
    public static readonly ItemKey Wood = new("Wood", 1);

    /// <summary>
    /// Quality defaults to 1 and max stack to 50, and the stack key is the item id.
    /// </summary>
    public static ItemStack Stack(string item, int amount, int? slot = null, int quality = 1, int maxStack = 50) =>
        new(item, quality, amount, Slot: slot, StackKey: item, MaxStack: maxStack);

    /// <summary>
    /// Only x is varied, so chests lower on x sit nearer the origin.
    /// </summary>
    public static ContainerSnapshot Chest(string id, float x, int slots, params ItemStack[] items) =>
        new(id, new Vector3(x, 0, 0), ContainerKind.Chest, items, slotCount: slots);
}
