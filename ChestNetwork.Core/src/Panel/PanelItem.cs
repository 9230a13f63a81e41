namespace ChestNetwork.Core.Panel;

public sealed record PanelItem(
    ItemKey Item,
    long Units,
    int MaxStack,
    PanelCategory Category,
    ItemProgression Progression,
    PanelPiece? Piece = null,
    MaterialGroup? Group = null)
{
    /// <summary>
    /// Non-materials rank 0. A material without a group gets int.MaxValue, so it sorts after every
    /// grouped material.
    /// </summary>
    public int GroupRank => Category == PanelCategory.Materials
        ? Group is { } group ? (int)group : int.MaxValue
        : 0;

    /// <summary>
    /// What sorts a group's items together; a material without a group sorts last.
    /// </summary>
    public int RowBlock => Category == PanelCategory.Materials
        ? Group is { } group ? (int)MaterialGroups.Row(group) : int.MaxValue
        : 0;
}
