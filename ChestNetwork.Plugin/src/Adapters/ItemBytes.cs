/*
 * Converts one item to bytes by saving a 1x1 holder inventory that holds only a copy of it, and
 * converts back by loading the bytes into a fresh 1x1 holder and taking its one item.
 */
using System;

namespace ChestNetwork.Plugin.Adapters;

/// <summary>
/// Converts an item to bytes and back.
/// </summary>
internal static class ItemBytes
{
    private const string Name = "chestnetwork_item";

    public static byte[] Of(ItemDrop.ItemData item)
    {
        var copy = item.Clone();
        // The copy sits in the holder's only cell and is stored unequipped, and the caller's item
        // is left unchanged.
        copy.m_gridPos = new Vector2i(0, 0);
        copy.m_equipped = false;

        var holder = new Inventory(Name, null, 1, 1);
        holder.m_inventory.Add(copy); // resets quality if AddItem is used.

        var package = new ZPackage();
        holder.Save(package);
        return package.GetArray();
    }

    public static ItemDrop.ItemData Item(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0)
            return null;

        try
        {
            var holder = new Inventory(Name, null, 1, 1);
            holder.Load(new ZPackage(bytes));

            var loaded = holder.GetAllItems();
            // Bytes that load zero items or several items give null.
            return loaded.Count == 1 ? loaded[0] : null;
        }
        catch (Exception e) when (e is System.IO.EndOfStreamException
                                      or ArgumentException
                                      or IndexOutOfRangeException)
        {
            // Malformed or truncated bytes yield no item.
            return null;
        }
    }
}
