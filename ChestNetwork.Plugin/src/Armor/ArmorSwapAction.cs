/*
 * Swaps armor between the player and one armor stand as a network action. Plan reads the stand's
 * managed slots and the player's worn pieces. It hands them, with the occupied weapon-slot count
 * and the free inventory slots, to ArmorSwapPlanner and keeps those inputs in _state. Validate
 * rechecks that plan against the same inputs, and Apply then reads the stand again to move the
 * items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core.Actions;
using ChestNetwork.Core.Armor;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Net;
using ChestNetwork.Plugin.Ownership;
using ChestNetwork.Plugin.Telemetry;
using ChestNetwork.Core;
using UnityEngine;

namespace ChestNetwork.Plugin.Armor;

/// <summary>
/// Swaps armor between the player and a stand in one move. The stand's planned
/// pieces and its weapons come off, and the planned worn pieces go onto the stand.
/// What came off is returned to the inventory, or dropped when it does not fit.
/// The armor pieces among it are then equipped.
/// </summary>
internal sealed class ArmorSwapAction(
    Player player,
    ArmorStandView view
    ) : NetworkAction<ArmorSwapPlan>(
        player,
        "Armor stand swap",
        () => player.transform.position, view.View,
        busyText: "$chestnetwork_armor_busy",
        preparingText: "$chestnetwork_armor_preparing")
{
    private const string InventoryFull = "$inventory_full";

    private SwapState _state;

    protected override string Flow => "armor_swap";

    /// <summary>
    /// Set during planning when the stand no longer holds its pieces. In that case
    /// nothing is planned and the player is told the stand is busy.
    /// </summary>
    private bool _emptiedSince;

    protected override ArmorSwapPlan Plan(
        Player player,
        NetworkContext context,
        IReadOnlyList<ContainerSnapshot> sources)
    {
        // If the stand's managed slots no longer match Swap mode, nothing is planned and
        // ReportNothing shows the busy message.
        _emptiedSince = !view.StillIn(ArmorStandMode.Swap);
        if (_emptiedSince)
            return null;

        var managed = view.ManagedSlots();

        // Stand pieces are keyed by armor slot. Empty slots, and items ArmorPieces.Of does not
        // turn into a piece, are left out.
        var stand = new Dictionary<ArmorSlot, ArmorPiece>();
        foreach (var entry in managed)
        {
            var item = view.Read(entry.Value);
            if (item == null)
                continue;

            var piece = ArmorPieces.Of(item, view.Id, entry.Value);
            if (piece != null)
                stand[entry.Key] = piece;
        }

        var worn = new Dictionary<ArmorSlot, ArmorPiece>();
        foreach (var entry in ArmorPieces.Worn(player))
        {
            var piece = ArmorPieces.Of(entry.Value, null, (int)entry.Key);
            if (piece != null)
                worn[entry.Key] = piece;
        }

        // Only weapon slots that hold an item are counted. This count and the number of empty
        // inventory slots go to the planner and are kept for validation.
        var weapons = view.WeaponSlots().Count(view.Has);
        var free = player.GetInventory().GetEmptySlots();

        var plan = new ArmorSwapPlanner().Plan(stand, worn, weapons, free, managed.Keys);

        _state = new SwapState(plan, stand, worn, weapons, free);

        return plan;
    }

    protected override ValidationResult Validate(
        ArmorSwapPlan plan,
        NetworkContext context,
        IReadOnlyList<ContainerSnapshot> current)
    {
        // Validate reuses the inputs stored by Plan, so it throws unless it gets the plan object
        // that the latest Plan call returned.
        if (_state == null || !ReferenceEquals(_state.Plan, plan))
            throw new InvalidOperationException("Swap validated against another plan than the last one.");

        var state = _state;

        return new PlanValidator(NetworkSession.Config).ValidateArmorSwap(
            state.Plan, state.Stand, state.Worn, state.Weapons, state.Free, view.Id);
    }

    protected override void ReportNothing(Player player, ArmorSwapPlan plan)
    {
        if (_emptiedSince)
            player.Message(MessageHud.MessageType.Center, "$chestnetwork_armor_busy");
    }

    /// <summary>
    /// Every invalid result is shown as a full inventory, and the action is aborted.
    /// </summary>
    protected override InvalidReaction OnInvalid(Player player, ValidationResult result)
    {
        player.Message(MessageHud.MessageType.Center, InventoryFull);
        return InvalidReaction.Abort;
    }

    protected override IEnumerable<string> Apply(
        Player player,
        ArmorSwapPlan plan,
        NetworkContext context)
    {
        var managed = view.ManagedSlots();
        var worn = ArmorPieces.Worn(player);
        var inventory = player.GetInventory();
        var takenOff = new List<ItemDrop.ItemData>();
        var equipped = new List<ItemDrop.ItemData>();

        // Each planned stand piece is read from its managed slot, cleared, and listed both for
        // return and for equipping. A slot found empty is skipped.
        foreach (var entry in plan.ToPlayer)
        {
            var item = view.Read(managed[entry.Key]);
            if (item == null)
                continue;

            takenOff.Add(item);
            equipped.Add(item);
            view.Clear(managed[entry.Key]);
        }

        // Every occupied weapon slot is emptied, whatever the plan says. Weapons are returned but
        // not equipped.
        foreach (var slot in view.WeaponSlots().Where(view.Has))
        {
            var item = view.Read(slot);
            view.Clear(slot);
            if (item != null)
                takenOff.Add(item);
        }

        // Worn pieces leave the inventory first, which can free cells for the returning items. The
        // finally block still returns the taken-off items when a placement throws, so items
        // already cleared from the stand are not lost, and the exception propagates.
        try
        {
            foreach (var entry in plan.ToStand)
                view.PlaceFromInventory(player, managed[entry.Key], worn[entry.Key]);
        }
        finally
        {
            foreach (var item in takenOff)
                ItemReturn.GiveBack(player, item, inventory);
        }

        // Only pieces from managed slots are equipped, and only if they reached the inventory
        // rather than the ground and are not already worn.
        foreach (var item in equipped)
        {
            if (inventory.ContainsItem(item) && !player.IsItemEquiped(item))
                player.ToggleEquipped(item);
        }

        // Both directions count: two pieces and one weapon taken off plus two pieces placed
        // records 3 + 2 = 5 under Flow.
        ModTelemetry.Record((Action: this, Moved: takenOff.Count + plan.ToStand.Count),
            (metrics, s) => metrics.ItemsMoved.Record(s.Moved, s.Action.Flow));

        view.PlayEffect();

        return Array.Empty<string>();
    }

    /// <summary>
    /// Planner inputs kept from Plan, so that Validate checks the plan against the same state it
    /// was planned from.
    /// </summary>
    private sealed class SwapState(
        ArmorSwapPlan plan,
        Dictionary<ArmorSlot, ArmorPiece> stand,
        Dictionary<ArmorSlot, ArmorPiece> worn,
        int weapons,
        int free)
    {
        public ArmorSwapPlan Plan { get; } = plan;
        public Dictionary<ArmorSlot, ArmorPiece> Stand { get; } = stand;
        public Dictionary<ArmorSlot, ArmorPiece> Worn { get; } = worn;
        public int Weapons { get; } = weapons;
        public int Free { get; } = free;
    }
}
