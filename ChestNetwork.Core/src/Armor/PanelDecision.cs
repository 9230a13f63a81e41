namespace ChestNetwork.Core.Armor;

/// <summary>What the panel does next, and on which slot.</summary>
public readonly record struct PanelDecision(PanelMove Move, int Slot = -1);
