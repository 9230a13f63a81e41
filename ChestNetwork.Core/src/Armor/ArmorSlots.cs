namespace ChestNetwork.Core.Armor;

/// <summary>The distinct set of slots out of however the caller was handed them.</summary>
internal static class ArmorSlots
{
    /// <summary>The distinct set of slots out of however the caller was handed them.</summary>
    /// <remarks>Undefined values are dropped; a null sequence means no free slots, not an error.</remarks>
    public static SortedSet<ArmorSlot> Normalize(IEnumerable<ArmorSlot>? slots)
        => new(slots?.Where(s => Enum.IsDefined(typeof(ArmorSlot), s)) ?? Array.Empty<ArmorSlot>());
}
