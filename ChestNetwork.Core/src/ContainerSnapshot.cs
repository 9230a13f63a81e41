/*
 * Captures a container's identity, position, kind, state flags and a private array copy of its
 * item stacks, with null entries dropped. The constructor and the Items init accessor both copy
 * through CopyItems, so a `with` that replaces Items copies too. Equality and hashing treat items
 * as a multiset: order is ignored, but repeat counts matter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ChestNetwork.Core;

/// <summary>
/// A plain, copying snapshot of one container at a moment in time. Every list is
/// read-only and defensively copied; holding a snapshot never reveals the live
/// inventory, and mutating the live inventory afterwards does not change the snapshot.
/// </summary>
public sealed record ContainerSnapshot
{
    private readonly IReadOnlyList<ItemStack> _items = System.Array.Empty<ItemStack>();

    public ContainerSnapshot(
        string id, Vector3 position, ContainerKind kind,
        IEnumerable<ItemStack>? items = null,
        bool isInUse = false, bool isAccessible = true, int slotCount = 0)
    {
        Id = id;
        Position = position;
        Kind = kind;
        Items = CopyItems(items);
        IsInUse = isInUse;
        IsAccessible = isAccessible;
        SlotCount = slotCount;
    }

    public string Id { get; init; }

    public Vector3 Position { get; init; }

    public ContainerKind Kind { get; init; }

    public bool IsInUse { get; init; }

    public bool IsAccessible { get; init; }

    public int SlotCount { get; init; }

    public IReadOnlyList<ItemStack> Items
    {
        get => _items;
        init => _items = CopyItems(value);
    }

    /// <summary>
    /// Compares the item lists by content through HaveSameItems, rather than comparing the list
    /// references.
    /// </summary>
    public bool Equals(ContainerSnapshot? other)
    {
        if (other is null)
        {
            return false;
        }

        return string.Equals(Id, other.Id, System.StringComparison.Ordinal)
            && Position.Equals(other.Position)
            && Kind == other.Kind
            && IsInUse == other.IsInUse
            && IsAccessible == other.IsAccessible
            && SlotCount == other.SlotCount
            && HaveSameItems(_items, other._items);
    }

    public override int GetHashCode()
    {
        var itemHash = 0;
        foreach (var item in _items)
        {
            // Order-independent so that snapshots whose item lists are equal in
            // different orders still collide.
            itemHash += item.GetHashCode();
        }

        // Summing item hashes keeps the hash consistent with order-independent equality.
        return System.HashCode.Combine(Id, Position, Kind, IsInUse, IsAccessible, SlotCount, _items.Count, itemHash);
    }

    private static IReadOnlyList<ItemStack> CopyItems(IEnumerable<ItemStack>? items)
    {
        if (items is null)
        {
            return System.Array.Empty<ItemStack>();
        }

        // ToArray detaches the copy from the caller's sequence, so [A, null] yields one item.
        return items.Select(item => item).Where(item => item is not null).ToArray();
    }

    private static bool HaveSameItems(IReadOnlyList<ItemStack> left, IReadOnlyList<ItemStack> right)
    {
        // Equal lengths let the second loop alone prove equality, since matching every right item
        // leaves all counts at zero.
        if (left.Count != right.Count)
        {
            return false;
        }

        var counts = new Dictionary<ItemStack, int>();
        foreach (var item in left)
        {
            counts.TryGetValue(item, out var current);
            counts[item] = current + 1;
        }

        foreach (var item in right)
        {
            // For left [A, A, B] and right [A, B, B], counts start at A=2 and B=1, then become A=1
            // and B=0, so the second B fails.
            if (!counts.TryGetValue(item, out var current) || current == 0)
            {
                return false;
            }

            counts[item] = current - 1;
        }

        return true;
    }
}
