using System;
using System.Collections.Generic;
using System.Linq;
using ChestNetwork.Core;
using ChestNetwork.Core.Credit;
using ChestNetwork.Core.Panel;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Consumption;
using ChestNetwork.Plugin.Net;
using ChestNetwork.Plugin.Ownership;
using UnityEngine;

namespace ChestNetwork.Plugin.Panel;

/// <summary>
/// One request for an item on the network's panel: the player has pressed a
/// button saying they are after this many of it, and they are taken from
/// wherever in the network they are, into the player's hand.
///
/// Units keeps the regulated take: <see cref="PanelTake" /> picks the chests
/// that keep the network level (an undamaged piece before a damaged one, never
/// emptying a chest while another still holds the item) and takes what is asked
/// from them only, never moving an item and keeping back what the network's
/// regulation asks - stacks that could still be moved, kept so they exist when
/// they do move. Pieces are taken whole, the player after one piece rather than
/// a unit count, and draw from where the panel showed them: a piece that left -
/// the player took theirs, a furnace took it - has nothing to give back, and
/// the take says so rather than taking somebody else's.
/// </summary>
internal sealed partial class PanelTakeAction : NetworkAction<PanelTakePlan>
{
    /// <summary>
    /// <param name="shown">The row the panel was showing, with the fingerprints
    /// of its pieces from the render: what the player saw is what is asked for.</param>
    /// <param name="wanted">What the button asks; a piece is always taken one at a time.</param>
    /// <param name="cell">
    /// The panel cell the caller emptied, where what is taken goes rather than
    /// wherever an inventory first fits.
    /// </param>
    /// </summary>
    public PanelTakeAction(Player player, PanelItem shown, int wanted, Vector2i? cell)
        : base(player, "Network panel take", () => player.transform.position)
    {
        _item = shown.Item;
        _shown = shown.Piece;
        // An item whose stack holds at most one is a piece. However many the button asks for, only
        // one is taken.
        _piece = shown.MaxStack <= 1;
        _wanted = _piece ? 1 : wanted;
        _cell = cell;
    }

    private readonly ItemKey _item;
    private readonly bool _piece;
    private readonly PanelPiece? _shown;
    private readonly int _wanted;
    private readonly Vector2i? _cell;
    private PiecePin? _pin;
    private ItemDrop.ItemData? _pieceItem;

    /// <summary>The take is one operation, its entry and its receipt told apart.</summary>
    protected override string Flow => "panel_take";

    protected override bool PaysWithCredit => true;

    /// <summary>
    /// Only when the piece the player saw is the one behind the slot: a piece
    /// that left - taken, burnt, moved - pays nothing, and the prepared take
    /// fails instead of taking whatever stands there now.
    /// </summary>
    protected override IReadOnlyList<PiecePin> CreditPieces(PanelTakePlan plan, NetworkContext wide)
    {
        var source = plan.Piece;
        // An empty slot, or no piece in the plan, offers nothing to pin, and the take pays
        // nothing.
        var item = source == null ? null : wide.ItemAt(source.Chest, source.Slot);
        if (item == null)
        {
            return Array.Empty<PiecePin>();
        }

        var seen = _shown?.Seen;
        // This compares only when the render carried a fingerprint. Without one, whatever stands
        // in the slot is pinned.
        if (seen != null && GameSnapshots.Fingerprint(item) != seen)
        {
            // The player took their own piece since the panel drew it; the
            // chest holds somebody else's by now.
            return Array.Empty<PiecePin>();
        }

        // The pin holds the fingerprint of the item in the slot now, which Plan checks against the
        // ledger.
        _pin = new PiecePin(source!.Chest, source.Slot, GameSnapshots.Fingerprint(item));
        // The clone is what Apply hands over, so what the player gets is the item as it was
        // pinned.
        _pieceItem = item.Clone();
        return new[] { _pin };
    }

    protected override PanelTakePlan? Plan(
        Player player, NetworkContext context, IReadOnlyList<ContainerSnapshot> sources)
    {
        if (!_piece)
        {
            // Units go through the regulated take. The credit pin is only for pieces.
            return PanelTake.Plan(_item, _wanted, sources, NetworkSession.Config);
        }

        var credit = context.Credit;

        // The pin made at prepare time names the piece itself, the whole stack
        // with its damage, quality and flags; a ledger that no longer holds it
        // means the player took it in between, and naming a bare slot instead
        // could put somebody else's piece in the hand. Without a credit, the
        // slot the player saw is the only one asked about.
        if (credit != null)
        {
            // A null plan is returned when the pin is missing or no longer held.
            return _pin != null && credit.HoldsPiece(_pin)
                ? PanelTakePlan.OfPiece(_item, new ChestSlot(_pin.Chest, _pin.Slot))
                : null;
        }

        // With no credit, only the slot the panel showed is looked at. No piece of this item there
        // means no plan.
        var named = _shown == null ? null : PanelTake.PieceAt(sources, _item, _shown.Slot);
        return named == null ? null : PanelTakePlan.OfPiece(_item, named);
    }

    protected override ValidationResult Validate(
        PanelTakePlan plan, NetworkContext context, IReadOnlyList<ContainerSnapshot> current)
    {
        // What is to be taken is proven over again: a chest that emptied, or a
        // resource that stopped being reachable, refuses the whole take. Under credit a piece's
        // chest reads empty (its pieces are the credit's), so the held pin stands in its slot.
        if (plan.Piece != null && context.Credit != null && _pin != null && context.Credit.HoldsPiece(_pin))
        {
            current = current.Select(chest => chest.Id == _pin.Chest
                ? chest with { Items = chest.Items.Append(new ItemStack(_item.ItemId, _item.Quality, 1, Slot: _pin.Slot)).ToList() }
                : chest).ToList();
        }
        return new PlanValidator(NetworkSession.Config).ValidateTake(plan, current);
    }

    protected override IEnumerable<string> Apply(Player player, PanelTakePlan plan, NetworkContext context)
    {
        ItemDrop.ItemData? item;
        if (plan.Piece != null)
        {
            // The item is the clone made at prepare time - the choosing and
            // the applying are the game's serial calls, and rebuilding what
            // was already chosen invited a piece that had since turned
            if (context.Credit == null || _pin == null || _pieceItem == null
                || !ActionCredits.SpendPiece(context.Credit, _pin))
            {
                return Array.Empty<string>();
            }

            item = _pieceItem;
        }
        else
        {
            // What the plan holds is what comes off the chests, never more
            context.Withdraw(plan.Withdrawals);
            // The item is built from the units the plan counts. If Units returns null, nothing is
            // given.
            item = Units(plan.Units);
        }

        if (item != null)
        {
            Give(player, item);
        }

        return Array.Empty<string>();
    }

    protected override void ReportNothing(Player player, PanelTakePlan plan)
    {
        // The panel is redrawn, so a row that offered nothing is replaced by what the network
        // holds now.
        NetworkPanel.Refresh();
    }

    /// <summary>
    /// What came off the network goes where it was asked for: the panel cell
    /// that came with the request, when there is one. Whatever is left over
    /// falls back to the ordinary path: hand, overflow back to the network.
    /// </summary>
    private void Give(Player player, ItemDrop.ItemData item)
    {
        var inventory = player.GetInventory();
        if (_cell is { } cell)
        {
            // With no cell, the whole stack goes the ordinary way.
            inventory.AddItem(item, item.m_stack, cell.x, cell.y);
        }

        // Whatever remains on the stack after the cell goes back through the ordinary path.
        if (item.m_stack > 0)
        {
            ItemReturn.GiveBack(player, item, inventory);
        }

        NetworkPanel.Refresh();
    }

    /// <summary>The units the plan took, as one fresh item of what was asked; null for an unknown item.</summary>
    private ItemDrop.ItemData? Units(long units) => Machines.PrefabIndex.NewItem(_item.ItemId, _item.Quality, units);
}
