using System.Collections.Generic;
using ChestNetwork.Core.Actions;
using ChestNetwork.Core.Armor;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Ownership;
using ChestNetwork.Core;
using UnityEngine;

namespace ChestNetwork.Plugin.Armor;

/// <summary>
/// A stand interaction that moves nothing. Its plan is always the panel opening,
/// and that plan is always valid.
/// </summary>
internal abstract class StandOnlyAction(
    Player player,
    string name,
    ZNetView stand,
    string busyText,
    string preparingText = null)
    : NetworkAction<StandPanelOpening>(
        player,
        name,
        () => player.transform.position, stand,
        busyText: busyText,
        preparingText: preparingText)
{
    /// <summary>
    /// Sealed, so no subclass can plan moves. Every run shares the single StandPanelOpening
    /// instance.
    /// </summary>
    protected sealed override StandPanelOpening Plan(
        Player player,
        NetworkContext context,
        IReadOnlyList<ContainerSnapshot> sources) => StandPanelOpening.Instance;

    /// <summary>
    /// Nothing moves, so nothing can turn invalid between planning and applying.
    /// </summary>
    protected sealed override ValidationResult Validate(
        StandPanelOpening plan,
        NetworkContext context,
        IReadOnlyList<ContainerSnapshot> current) => ValidationResult.Valid;
}
