using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ChestNetwork.Core;
using ChestNetwork.Core.Credit;
using ChestNetwork.Core.Deposit;
using ChestNetwork.Core.Serving;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Telemetry;
using UnityEngine;

namespace ChestNetwork.Plugin.Serving;

/// <summary>
/// The game-side half of the serving: reading a container, moving items in and out
/// of it and resolving a container ID.
/// </summary>
internal static class ServerChests
{
    /// <summary>
    /// Keys are "{uid}@{revision}", so each container warns once per data revision.
    /// </summary>
    private static readonly HashSet<string> ReportedLosses = new();

    /// <summary>
    /// Per container, the data revision last checked and whether its saved items
    /// decoded exactly at that revision.
    /// </summary>
    private static readonly Dictionary<ZDOID, (uint Revision, bool Exact)> DecodedExactly = new();

    /// <summary>
    /// Resolves a ZDOID to the loaded container, or null if it is not pinned
    /// or not loaded.
    /// </summary>
    public static Container? Instance(ZDOID id)
    {
        // An unpinned container is treated as absent even when it is loaded.
        if (!ChestNetwork.Plugin.Keeping.ChestKeeper.IsPinned(id))
        {
            return null;
        }

        var zdo = ZDOMan.instance.GetZDO(id);
        // Unity's != treats a destroyed view as null, so a torn-down object resolves to null as
        // well.
        var view = zdo is not null && ZNetScene.instance != null
            ? ZNetScene.instance.FindInstance(zdo) : null;
        return view != null && view.IsValid() ? view.GetComponent<Container>() : null;
    }

    /// <summary>
    /// Reloads a container's inventory from its ZDO and refreshes its use visual
    /// when it loaded.
    /// </summary>
    public static void Reload(Container container)
    {
        if (container.Load())
        {
            container.UpdateUseVisual();
        }
    }

    /// <summary>What a container holds, as another player would see it.</summary>
    /// <param name="wards">The wards that may guard the container.</param>
    public static ContainerSnapshot? Snapshot(
        Container container, long playerId, IReadOnlyCollection<WardSnapshot> wards)
    {
        var zdo = container.m_nview.GetZDO();
        // Reloads from the ZDO so the snapshot and the decode check both see the current saved
        // data rather than a stale inventory.
        Reload(container);

        // A container whose saved items do not decode exactly is not offered at all.
        if (!IsDecodedExactly(container))
        {
            return null;
        }

        var inventory = container.GetInventory();
        var position = GameSnapshots.ToNumerics(container.transform.position);
        // A chest owned by another session counts as in use even when nobody has it open.
        bool inUse = zdo.GetOwner() != ZDOMan.GetSessionID()
                        || zdo.GetInt(ZDOVars.s_inUse, 0) == 1;
        return new ContainerSnapshot(
            GameSnapshots.IdOf(container),
            position,
            ContainerKind.Chest,
            GameSnapshots.Items(inventory),
            inUse,
            ChestAccess.IsAccessible(
                (ChestPrivacy)container.m_privacy,
                zdo.GetLong(ZDOVars.s_creator, 0),
                playerId,
                container.m_checkGuardStone,
                position,
                wards),
            inventory.GetWidth() * inventory.GetHeight());
    }

    /// <summary>
    /// Remove up to <paramref name="amount"/> of an item from a container, which
    /// must be pinned and loaded and owned by this session: ownership is never
    /// taken here.
    /// </summary>
    public static long Withdraw(ZDOID id, string itemId, int quality, long amount)
    {
        var container = Instance(id);
        // This never takes ownership: a container held by another session yields 0.
        if (amount < 1 || container == null || !container.m_nview.IsOwner())
        {
            return 0;
        }

        Reload(container);
        if (!IsDecodedExactly(container))
        {
            return 0;
        }

        return InventoryOps.Remove(container.GetInventory(), itemId, quality, amount, true);
    }

    /// <summary>
    /// Inserts a deposited stack into its target slot. <paramref name="sent"/>, the
    /// client's copy of the stack, is cloned when its <see cref="GameSnapshots.StackKey"/>
    /// matches the deposit's; otherwise the container's own stack of that key is. Either
    /// way the container must already hold a stack of that key.
    /// </summary>
    public static long Store(StackDeposit deposit, ItemDrop.ItemData? sent)
    {
        var id = ParseId(deposit.ContainerId);
        var container = id is { } known ? Instance(known) : null;
        if (deposit.Amount < 1 || container == null || !container.m_nview.IsOwner())
        {
            return 0;
        }

        Reload(container);
        var inventory = container.GetInventory();
        // A deposit only adds to a stack key the container already holds; without one nothing is
        // inserted.
        var found = inventory.GetAllItems().Find(item => GameSnapshots.StackKey(item) == deposit.StackKey);
        if (found is null || !IsDecodedExactly(container))
        {
            return 0;
        }

        // The template is cloned so setting m_stack below changes neither the client's copy nor
        // the container's stack.
        var candidate = sent is not null && GameSnapshots.StackKey(sent) == deposit.StackKey
            ? sent : found;
        var clone = candidate.Clone();
        // The long amount is clamped to int, e.g. 3,000,000,000 becomes 2,147,483,647.
        clone.m_stack = (int)Math.Min(deposit.Amount, int.MaxValue);
        int wanted = clone.m_stack;
        var grid = GameSnapshots.GridPosOf(deposit.TargetSlot, inventory.GetWidth());

        inventory.AddItem(clone, wanted, grid.x, grid.y);
        // Counted from what AddItem leaves on the clone: 50 wanted with 20 left over gives 30
        // inserted.
        int inserted = wanted - clone.m_stack;
        if (inserted > 0)
        {
            inventory.Changed(raiseEvents: false, flash: false);
        }

        return inserted;
    }

    /// <summary>The piece in a slot, to be watched so a withdrawal cannot take it.</summary>
    public static PieceFingerprint? PieceAt(string chestId, int slot)
    {
        var item = ItemAt(chestId, slot, out _);
        return item is not null ? GameSnapshots.Fingerprint(item) : null;
    }

    /// <summary>Takes one of the pinned item off its slot, or nothing if another piece is there.</summary>
    private static bool TakePiece(PiecePin pin)
    {
        var item = ItemAt(pin.Chest, pin.Slot, out var inventory);
        // The inventory is set whenever an item is returned, so the ! holds here. The fingerprint
        // must match before exactly one unit is removed.
        return item is not null && GameSnapshots.Fingerprint(item) == pin.Piece
               && inventory!.RemoveItem(item, 1);
    }

    /// <summary>The item in a pinned, loaded, owned container and slot: null on any failed check.</summary>
    private static ItemDrop.ItemData? ItemAt(string chestId, int slot, out Inventory? inventory)
    {
        // Cleared first so every early return leaves the out parameter null.
        inventory = null;
        var id = ParseId(chestId);
        var container = id is { } known ? Instance(known) : null;
        if (slot < 0 || container == null || !container.m_nview.IsOwner())
        {
            return null;
        }

        Reload(container);
        if (!IsDecodedExactly(container))
        {
            return null;
        }

        inventory = container.GetInventory();
        var grid = GameSnapshots.GridPosOf(slot, inventory.GetWidth());
        return inventory.GetItemAt(grid.x, grid.y);
    }

    /// <summary>
    /// Applies the planned withdrawals in order and returns how many units each took.
    /// For the first withdrawal of the <paramref name="pin"/>'s chest and item, the pinned
    /// piece is taken off its slot first and the rest drawn from the container.
    /// </summary>
    public static List<long> Apply(IEnumerable<Withdrawn> withdrawals, PiecePin? pin = null)
    {
        // One entry per withdrawal, in the same order, so callers can match results by position.
        var granted = new List<long>();
        foreach (var withdrawal in withdrawals)
        {
            long fromPiece = 0;
            if (pin is not null && withdrawal.Chest == pin.Chest && withdrawal.Item == pin.Item)
            {
                // If the piece is gone, fromPiece stays 0 and the whole amount is drawn from the
                // container instead.
                fromPiece = TakePiece(pin) ? 1 : 0;
                if (fromPiece == 0)
                {
                    ModTelemetry.Credit("server", "piece_moved", 1);
                    ChestNetworkPlugin.Log.LogWarning(
                        $"Piece {pin.Piece.ItemId} no longer in slot {pin.Slot} of chest {pin.Chest}: "
                        + "another one of its item taken.");
                }

                // The pin is used up by its first matching withdrawal. Later ones for the same
                // chest and item draw only from the container.
                pin = null;
            }

            var id = ParseId(withdrawal.Chest);
            // With the piece taken and 5 units planned, 1 comes from the piece and Withdraw is
            // asked for 4.
            long taken = fromPiece + (id is { } known ? Withdraw(known, withdrawal.Item.ItemId,
                withdrawal.Item.Quality, withdrawal.Units - fromPiece) : 0);
            if (taken < withdrawal.Units)
            {
                ChestNetworkPlugin.Log.LogWarning(
                    $"Withdrawal from chest {withdrawal.Chest}: {taken} of {withdrawal.Units} "
                    + $"{withdrawal.Item.ItemId} (quality {withdrawal.Item.Quality}) taken.");
            }

            granted.Add(taken);
        }

        return granted;
    }

    /// <summary><c>{uid.userID}:{uid.id}</c> back to its ZDOID.</summary>
    public static ZDOID? ParseId(string id)
    {
        int sep = id.IndexOf(':');
        // Splits at the first colon. A missing colon or an empty user part gives null. The user
        // part may carry a sign, but the id part takes digits only, so "-12:34" parses while
        // "12:+34" and "1:2:3" do not.
        if (sep <= 0
            || !long.TryParse(id.AsSpan(0, sep), NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture, out long user)
            || !uint.TryParse(id.AsSpan(sep + 1), NumberStyles.None,
            CultureInfo.InvariantCulture, out uint value))
        {
            return null;
        }

        return new ZDOID(user, value);
    }

    /// <summary>
    /// True when the container's saved items, as the game decodes them, match its
    /// loaded inventory: only then may the server change it.
    /// </summary>
    public static bool IsDecodedExactly(Container container)
    {
        // The check is redone only when the ZDO's data revision changes, for instance
        // when another client edits the container meanwhile.
        var zdo = container.m_nview.GetZDO();
        // The cache is keyed by uid and stays valid only while the data revision is unchanged.
        if (DecodedExactly.TryGetValue(zdo.m_uid, out var known) && known.Revision == zdo.DataRevision)
        {
            return known.Exact;
        }

        bool exact = CheckDecodedExactly(container, zdo);
        // Failures are cached too, so a container that failed is not compared again until its
        // revision changes.
        DecodedExactly[zdo.m_uid] = (zdo.DataRevision, exact);
        return exact;
    }

    /// <summary>The full comparison, hence <see cref="IsDecodedExactly"/>'s cache.</summary>
    private static bool CheckDecodedExactly(Container container, ZDO zdo)
    {
        // Name, quality and stack of each loaded item are compared against the same fields decoded
        // from the saved bytes.
        var seen = container.GetInventory().GetAllItems()
            .Select(item => new SavedStack(item.m_shared.m_name, item.m_quality, item.m_stack))
            .ToList();
        var saved = Saved(zdo.GetByteArray(ZDOVars.s_items));
        // Undecodable bytes give null here, which always fails the check.
        if (saved is not null && InventoryIntegrity.IsPreserved(saved, seen))
        {
            return true;
        }

        // Reported once per container and revision.
        if (ReportedLosses.Add($"{zdo.m_uid}@{zdo.DataRevision}"))
        {
            ChestNetworkPlugin.Log.LogWarning(
                $"Chest {zdo.m_uid} at {container.transform.position}: its saved items are not "
                + "all decoded (unknown item, clamped or merged stack, or an old format); the "
                + "server never writes it.");
        }

        return false;
    }

    /// <summary>The stacks in the raw bytes, per the game's own decoder, or null if undecodable.</summary>
    private static List<SavedStack>? Saved(byte[]? bytes)
    {
        var stacks = new List<SavedStack>();
        if (bytes is null)
        {
            // With no saved bytes, the saved list is empty rather than null, so only an empty
            // inventory can match it.
            return stacks;
        }

        try
        {
            var pkg = new ZPackage(bytes);
            var version = (Version.Item)pkg.ReadInt();
            // Item data versions below 108 give null, so such a container is never exact.
            if ((int)version < 108)
            {
                return null;
            }

            // The count is an unsigned short, so at most 65,535 stacks are read.
            int count = pkg.ReadUShort();
            for (int i = 0; i < count; i++)
            {
                var (prefab, item) = ItemDrop.ItemData.Load(pkg, version);
                // A zero or unknown prefab leaves the name null, and the comparison decides what
                // that means.
                var drop = prefab != 0 ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
                stacks.Add(new SavedStack(drop != null ? drop.m_itemData.m_shared.m_name : null, item.m_quality, item.m_stack));
            }

            return stacks;
        }
        catch (Exception e) when (e is EndOfStreamException or ArgumentException)
        {
            return null;
        }
    }
}
