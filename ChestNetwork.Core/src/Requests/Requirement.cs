namespace ChestNetwork.Core;

/// <summary>
/// One thing the player needs a number of: an item, optionally narrowed to one
/// quality tier. A null <see cref="Quality"/> means any quality.
/// </summary>
public sealed record Requirement(string ItemId, int Amount, int? Quality = null);
