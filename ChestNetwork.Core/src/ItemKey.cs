namespace ChestNetwork.Core;

/// <summary>
/// The identity of an item, independent of how many of it there are.
/// </summary>
public readonly record struct ItemKey(string ItemId, int Quality);
