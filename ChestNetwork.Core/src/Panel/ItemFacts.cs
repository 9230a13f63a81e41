namespace ChestNetwork.Core.Panel;

/// <summary>What the game knows the item is: <c>ItemDrop.ItemData.m_shared</c>.</summary>
public sealed record ItemFacts(string ItemType, bool IsFood);
