/*
 * Swaps armor between one armor stand and the player. Plan reads the stand's managed slots and the
 * worn pieces into ArmorPiece maps, counts occupied weapon slots and free inventory slots, and
 * asks ArmorSwapPlanner for a plan. It caches those inputs in SwapState, and Validate must get
 * that same plan object, which PlanValidator checks against the cached numbers. Apply takes
 * planned stand pieces and all weapons down, puts worn pieces up, returns everything taken down to
 * the inventory or the ground, then equips the stand's pieces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core;
using ChestNetwork.Core.Actions;
using ChestNetwork.Core.Armor;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Net;
using ChestNetwork.Plugin.Ownership;
using ChestNetwork.Plugin.Telemetry;

namespace ChestNetwork.Plugin.Armor
{
  // Swaps the pieces on one ArmorStand with the pieces worn, in full sets.
  internal sealed class ArmorSwapAction : NetworkAction<ArmorSwapPlan>
  {
    /// <summary>
    /// Shown for every invalid result, whatever PlanValidator rejected.
    /// </summary>
    private const string InventoryFull = "$inventory_full";

    private readonly ArmorStandView _view;
    private SwapState _state;
    /// <summary>
    /// Set by Plan when the stand has left managed mode; ReportNothing uses it to tell the player
    /// why nothing happened.
    /// </summary>
    private bool _emptiedSince;

    public ArmorSwapAction(Player player, ArmorStandView view)
      : base(player, "Armor stand swap", () => player.transform.position,
             ViewSource.Fresh, view.View, "$chestnetwork_armor_busy", "$chestnetwork_armor_preparing",
             ActionLane.Player)
    {
      _view = view;
    }

    protected override string Flow => "armor_swap";

    protected override ArmorSwapPlan Plan(Player player, NetworkContext context, IReadOnlyList<ContainerSnapshot> sources)
    {
      // A stand no longer in managed mode gets no plan at all.
      _emptiedSince = !_view.StillIn(ArmorStandMode.Managed);
      if (_emptiedSince) { return null; }

      var managed = _view.ManagedSlots();
      var stand   = new Dictionary<ArmorSlot, ArmorPiece>();
      foreach (var slot in managed)
      {
        var item  = _view.Read(slot.Value);
        // Stand pieces carry the stand id and slot index; worn pieces below carry a null id and
        // the armor slot cast to int.
        var piece = item == null ? null : ArmorPieces.Of(item, _view.Id, slot.Value);
        if (piece != null) { stand[slot.Key] = piece; }
      }

      var worn = new Dictionary<ArmorSlot, ArmorPiece>();
      foreach (var equipped in ArmorPieces.Worn(player))
      {
        var piece = ArmorPieces.Of(equipped.Value, null, (int)equipped.Key);
        if (piece != null) { worn[equipped.Key] = piece; }
      }

      // Occupied weapon slots are counted because Apply takes them all down, and they need
      // inventory room too.
      int weapons = _view.WeaponSlots().Count(_view.Has);
      int free    = player.GetInventory().GetEmptySlots();
      var plan    = new ArmorSwapPlanner().Plan(stand, worn, weapons, free, managed.Keys);
      // Caches the exact inputs the plan was built from, so Validate checks the same numbers the
      // planner saw.
      _state      = new SwapState(plan, stand, worn, weapons, free);
      return plan;
    }

    protected override ValidationResult Validate(ArmorSwapPlan plan, NetworkContext context, IReadOnlyList<ContainerSnapshot> current)
    {
      // A reference check: validating before Plan, or with another plan, throws.
      if (_state == null || _state.Plan != plan)
      {
        throw new InvalidOperationException("Swap validated against another plan than the last one.");
      }

      var state = _state;
      return new PlanValidator(NetworkSession.Config)
        .ValidateArmorSwap(state.Plan, state.Stand, state.Worn, state.Weapons, state.Free, _view.Id);
    }

    protected override void ReportNothing(Player player, ArmorSwapPlan plan)
    {
      if (_emptiedSince) { player.Message(MessageHud.MessageType.Center, "$chestnetwork_armor_busy"); }
    }

    protected override InvalidReaction OnInvalid(Player player, ValidationResult result)
    {
      player.Message(MessageHud.MessageType.Center, InventoryFull);
      return InvalidReaction.RefreshAndReport;
    }

    protected override IEnumerable<string> Apply(Player player, ArmorSwapPlan plan, NetworkContext context)
    {
      var managed   = _view.ManagedSlots();
      var worn      = ArmorPieces.Worn(player);
      var inventory = player.GetInventory();
      var surplus   = new List<ItemDrop.ItemData>();
      var mine      = new List<ItemDrop.ItemData>();

      // All stand pieces come down first, so store can hand one its own slot and
      // still get up to a full set back.
      foreach (var drop in plan.ToPlayer)
      {
        // Null when the slot is empty or its prefab is unknown; such slots are skipped and left as
        // they are.
        var item = _view.Read(managed[drop.Key]);
        if (item == null) { continue; }
        surplus.Add(item);
        mine.Add(item);
        // Cleared after reading, so the piece lives only in the lists until it is given back.
        _view.Clear(managed[drop.Key]);
      }

      // Every occupied weapon slot is emptied, whatever the plan says.
      foreach (var slot in _view.WeaponSlots().Where(_view.Has))
      {
        var item = _view.Read(slot);
        _view.Clear(slot);
        if (item != null) { surplus.Add(item); }
      }

      try
      {
        foreach (var place in plan.ToStand)
        {
          // PlaceFromInventory throws on failure; the finally block still returns the surplus and
          // the exception goes on to the caller.
          _view.PlaceFromInventory(player, managed[place.Key], worn[place.Key]);
        }
      }
      finally
      {
        // A piece is never left on neither side: everything taken off the stand
        // goes back into the inventory, or onto the ground when even that is full.
        foreach (var item in surplus) { ItemReturn.GiveBack(player, item, inventory); }
      }

      // The pieces taken off the stand go on in the same click.
      foreach (var item in mine.Where(item => inventory.ContainsItem(item) && !player.IsItemEquiped(item)))
      {
        // Only pieces that reached the inventory and are not yet worn are equipped; dropped ones
        // are skipped.
        player.ToggleEquipped(item);
      }

      // Both directions count, weapons taken down included.
      ModTelemetry.Record((this, surplus.Count + plan.ToStand.Count), (metrics, s) =>
        metrics.ItemsMoved.Record(s.Item2, s.Item1.Flow));
      _view.PlayEffect();
      return Array.Empty<string>();
    }

    /// <summary>
    /// Holds the plan together with the stand, worn, weapon and free-slot inputs it came from.
    /// </summary>
    private sealed class SwapState
    {
      public SwapState(ArmorSwapPlan plan, Dictionary<ArmorSlot, ArmorPiece> stand,
                       Dictionary<ArmorSlot, ArmorPiece> worn, int weapons, int free)
      {
        Plan = plan; Stand = stand; Worn = worn; Weapons = weapons; Free = free;
      }

      public ArmorSwapPlan Plan    { get; }
      public Dictionary<ArmorSlot, ArmorPiece> Stand { get; }
      public Dictionary<ArmorSlot, ArmorPiece> Worn  { get; }
      public int Weapons { get; }
      public int Free    { get; }
    }
  }
}
