using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ChestNetwork.Core.Credit;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Keeping;
using ChestNetwork.Plugin.Telemetry;
using HarmonyLib;
using UnityEngine;

namespace ChestNetwork.Plugin.Serving;

/// <summary>
/// Writes the registry's credit debts -- the items a peer created from the
/// disk after a chest was gone -- into the save folder, and hands them back
/// to the registry when the server loads the save. Items a peer holds are
/// meant to come back; without this the debt existed only in memory, and a
/// quit, a crash or a world swap dropped it.
/// </summary>
/// <remarks>
/// One UTF-8 text file per save number, in a folder per world. The debts are
/// captured in PrepareSave and written once the save has ended; files of
/// older save numbers are removed after a successful write.
/// </remarks>
internal static class DebtJournal
{
    /// The debts captured in PrepareSave, written by SaveSystem.EndSave. The
    /// world is taken at PrepareSave: a world swap lands in between.
    private static volatile Pending s_pending;

    /// True once a snapshot at shutdown reached the disk.
    private static volatile bool s_shutdownWritten;

    /// True while the server runs its own save-and-stop, set by the ZNet.Shutdown
    /// prefix; the snapshot it takes is stamped accordingly.
    private static volatile bool s_stopping;

    private static Restorable s_restorable;

    private static IReadOnlyList<CreditDebt> s_atShutdown = Array.Empty<CreditDebt>();

    /// <summary>
    /// The folder that keeps a world's debts files: "debts" under the
    /// ChestNetwork folder, one subfolder per world.
    /// </summary>
    internal static string FolderOf(WorldIdentity world)
        => Path.Combine(Utils.GetSaveDataPath(global::FileHelpers.FileSource.Legacy), "ChestNetwork",
            "debts", DebtFile.FolderName(world));

    private static WorldIdentity IdentityOf(World world) => new(world.m_name, world.m_uid);

    private static void Snapshot()
    {
        // A snapshot whose EndSave never came is dropped here; on the early return below nothing
        // is pending, so EndSave writes no file.
        s_pending = null;
        // Debts loaded but never restored are not in CreditServer.Debts and would be missing from
        // the file written now, so they are logged and counted as forgotten.
        if (s_restorable is not null)
        {
            Forget(s_restorable, "the server never kept chests before this save");
            s_restorable = null;
        }
        var debts = CreditServer.Debts;
        // When nothing is kept, an existing file is left alone until either keeping
        // is switched on (restored at the next load) or the debts are paid off.
        if (ZNet.m_world is null || (!ChestKeeper.Keeps && debts.Count == 0)) return;
        var world = IdentityOf(ZNet.m_world);
        // The world identity is fixed here, so a world swap before EndSave still writes to the
        // folder of the world that was saved.
        s_pending = new Pending(world, DebtFile.Snapshot(debts, Locate), s_stopping);
    }

    /// <summary>
    /// Where a chest is now -- prefab and position, read from the server's
    /// world. Null when the chest is gone.
    /// </summary>
    private static SavedChest? Locate(string chestId)
    {
        var zdoId = ServerChests.ParseId(chestId);
        var zdo = zdoId is { } id ? ZDOMan.instance.GetZDO(id) : null;
        return zdo is null ? null : new SavedChest(
            zdo.GetPrefab(), GameSnapshots.ToNumerics(zdo.GetPosition()));
    }

    private static void Saved(bool writeOK)
    {
        var pending = s_pending;
        s_pending = null;
        // Without a pending snapshot or after a failed save no file is written, and the snapshot
        // is still dropped.
        if (pending is null || !writeOK) return;  // a failed write clears, always

        var number = SaveSystem.GetSaveNumber();
        var folder = FolderOf(pending.World);
        Directory.CreateDirectory(folder);

        var path = Path.Combine(folder, DebtFile.FileName(number));
        // The file is first written under a ".tmp" name and flushed to disk, then swapped in, so a
        // crash mid-write leaves the previous debts file whole.
        var staging = path + ".tmp";
        var bytes = System.Text.Encoding.UTF8.GetBytes(new DebtFile(pending.World, number, pending.Debts).Encode());
        using (var stream = new FileStream(staging, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes, 0, bytes.Length);  // UTF-8, no byte order mark
            stream.Flush(true);
        }
        // File.Replace needs an existing target and File.Move fails on one, hence the branch.
        if (File.Exists(path)) File.Replace(staging, path, null);
        else File.Move(staging, path);

        // Only a successful write sets the flag; it stays set until the next Shutdown prefix
        // clears it.
        s_shutdownWritten |= pending.AtShutdown;

        var units = pending.Debts.Sum(debt => debt.Units);
        // A save without a debt leaves the server log and the telemetry silent.
        if (units > 0)
        {
            ModTelemetry.Credit("server", "debt_saved", units);
            ChestNetworkPlugin.Log.LogInfo(
                $"Credit debts written to the debts file of save {number}: "
                + $"{pending.Debts.Count} debts, {units} units.");
        }

        // Older files are removed only after the new file is in place; if the write throws, they
        // stay on disk.
        foreach (var obsolete in DebtFile.Obsolete(
            Directory.GetFiles(folder).Select(Path.GetFileName!), number))
        {
            File.Delete(Path.Combine(folder, obsolete));
        }
    }

    private static void Load(World world)
    {
        var identity = IdentityOf(world);
        var number = world.SaveNumber();
        var path = Path.Combine(FolderOf(identity), DebtFile.FileName(number));
        var contents = File.Exists(path)
            ? File.ReadAllText(path, System.Text.Encoding.UTF8)
            : null;
        // Contents are null when the file is absent; Read then decides the status.
        var read = DebtFile.Read(contents, identity, number);

        // One counter per status, e.g. Applied gives "debt_file_applied".
        ModTelemetry.Credit("server", "debt_file_" + Snake(read.Status), 0);
        if (read.Status != DebtFileStatus.Applied)
        {
            var message =
                $"Debts file of save {number} of world {identity.Name} not applied: "
                + $"{read.Status} ({path}).";
            // An unreadable leftover is worth a line; a file of another world or
            // save is an anomaly.
            if (read.Status == DebtFileStatus.Unreadable) ChestNetworkPlugin.Log.LogInfo(message);
            else ChestNetworkPlugin.Log.LogWarning(message);
            return;
        }

        // Armed even with zero debts; Tick restores at once if the server already keeps chests.
        s_restorable = new Restorable(number, read.Debts);
        if (!ChestKeeper.Keeps && read.Debts.Count > 0)
        {
            ChestNetworkPlugin.Log.LogInfo(
                $"Debts file of save {number}: {read.Debts.Count} debts given back once the "
                + "server keeps chests.");
        }
        Tick();
    }

    /// <summary>
    /// Gives the restorable debts back once the server keeps chests -- and only
    /// then. The server may start with keeping off and switch it on while the
    /// game runs: the tick then restores the debts later.
    /// </summary>
    public static void Tick()
    {
        var restorable = s_restorable;
        if (restorable is null || !ChestKeeper.Keeps) return;
        // Cleared before restoring, so a restore that throws is logged once by Guard and not
        // retried on every tick.
        s_restorable = null;  // restored once, whatever happens below
        Guard("restore", () => Restore(restorable));
    }

    private static void Restore(Restorable restorable)
    {
        var number = restorable.SaveNumber;
        // Only objects of prefabs named in the debts are collected, which keeps the scan of all
        // objects small.
        var prefabs = new HashSet<int>(
            restorable.Debts.SelectMany(debt => debt.Chests).Select(chest => chest.Prefab));
        // The world as it is now: every object of a prefab the debts refer to.
        var candidates = ZDOMan.instance.m_objectsByID.Values
            .Where(zdo => prefabs.Contains(zdo.GetPrefab()))
            .Select(zdo => new ChestCandidate(
                GameSnapshots.IdOf(zdo), zdo.GetPrefab(), GameSnapshots.ToNumerics(zdo.GetPosition())))
            .ToList();

        // Chests not found, or found several times at their place, are left out of their debts;
        // the rest of each debt is still restored.
        var restoration = DebtRestore.Match(restorable.Debts, candidates);
        if (restoration.ChestsMissing + restoration.ChestsAmbiguous > 0)
        {
            foreach (var (counter, count) in new[]
            {
                ("debt_chest_missing", restoration.ChestsMissing),
                ("debt_chest_ambiguous", restoration.ChestsAmbiguous),
            })
            {
                if (count > 0) ModTelemetry.Credit("server", counter, count);
            }
            ChestNetworkPlugin.Log.LogWarning(
                $"Debts file of save {number}: {restoration.ChestsMissing} chests not found, "
                + $"{restoration.ChestsAmbiguous} ambiguous (several at their place), "
                + "left out of their debts.");
        }
        CreditServer.Restore(restoration.Debts);
    }

    /// <summary>
    /// Loudly removes a restorable debt nobody gets back.
    /// </summary>
    private static void Forget(Restorable restorable, string why)
    {
        foreach (var debt in restorable.Debts)
        {
            ModTelemetry.Credit("server", "debt_forgotten", debt.Units);
            ChestNetworkPlugin.Log.LogWarning(
                $"Credit debt forgotten, {why}: {debt.Units} {debt.Item.ItemId} "
                + $"(quality {debt.Item.Quality}) owed by peer {debt.PlayerId} at save {restorable.SaveNumber}.");
        }
    }

    /// <summary>
    /// Inserts "_" before each inner capital and lowercases, e.g. "AbcDef" gives "abc_def".
    /// </summary>
    private static string Snake(DebtFileStatus status)
        => string.Concat(status.ToString()
            .Select((c, i) => i > 0 && char.IsUpper(c) ? "_" + char.ToLowerInvariant(c) : char.ToLowerInvariant(c).ToString()));

    private static void Guard(string what, Action action)
    {
        // Errors are logged and swallowed so the game's own save, load or shutdown goes on.
        try { action(); }
        catch (Exception exc)
        {
            ChestNetworkPlugin.Log.LogError($"Debts file, {what} failed: {exc}");
        }
    }

    private sealed record Restorable(uint SaveNumber, IReadOnlyList<SavedDebt> Debts);

    private sealed record Pending(
        WorldIdentity World, IReadOnlyList<SavedDebt> Debts, bool AtShutdown);

    /// <summary>
    /// Snapshots the debts before the world is saved. The snapshot keeps its
    /// own try/catch: the save must go on.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.PrepareSave))]
    private static class SnapshotPatch
    {
        private static void Prefix()
        {
            // Only the server snapshots; a client's PrepareSave leaves s_pending untouched.
            if (ZNet.instance != null && ZNet.instance.IsServer()) Guard("snapshot", Snapshot);
        }
    }

    /// <summary>
    /// Writes -- or fails to write -- the snapshot PrepareSave captured, at the
    /// one place every save passes.
    /// </summary>
    [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.EndSave))]
    private static class WritePatch
    {
        private static void Postfix(bool writeOK)
        {
            Guard("write", () => Saved(writeOK));
        }
    }

    /// <summary>
    /// Arms the restore when the server loads the world.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.LoadWorld))]
    private static class LoadPatch
    {
        private static void Postfix(bool __result)
        {
            // Cleared on every load, failed or not, so debts from one world are never restored
            // into the next.
            s_restorable = null;
            if (__result && ZNet.m_world is { } world && ZNet.instance != null && ZNet.instance.IsServer())
            {
                Guard("restore", () => Load(world));
            }
        }
    }

    /// <summary>
    /// Captures what the server owes as Shutdown drops its memory, and flags
    /// the snapshot saved meanwhile. When none reaches the disk, the shutdown
    /// reports the debt as gone.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    private static class ShutdownPatch
    {
        private static void Prefix(ZNet __instance)
        {
            // Taken before Shutdown runs, because Shutdown drops the debts held in memory; a
            // client reports none.
            s_atShutdown = __instance.IsServer() ? CreditServer.Debts : Array.Empty<CreditDebt>();
            // Only a write during this shutdown counts as the debts reaching the disk.
            s_shutdownWritten = false;
            // Set before Shutdown's own save, so the snapshot it takes carries AtShutdown.
            s_stopping = true;
        }

        private static void Postfix()
        {
            foreach (var debt in s_atShutdown)
            {
                // Any snapshot written during the shutdown counts for every debt captured in the
                // prefix.
                if (s_shutdownWritten)
                {
                    ChestNetworkPlugin.Log.LogInfo(
                        $"Credit debt owed at shutdown, written to the debts file: "
                        + $"{debt.Units} {debt.Item.ItemId} (quality {debt.Item.Quality}) "
                        + $"owed by peer {debt.PlayerId} to chests {string.Join(", ", debt.Chests)}.");
                    continue;
                }
                ModTelemetry.Credit("server", "debt_forgotten", debt.Units);
                ChestNetworkPlugin.Log.LogWarning(
                    $"Credit debt forgotten at shutdown: {debt.Units} {debt.Item.ItemId} "
                    + $"(quality {debt.Item.Quality}) owed by peer {debt.PlayerId} to chests {string.Join(", ", debt.Chests)}.");
            }
            s_atShutdown = Array.Empty<CreditDebt>();
            s_stopping = false;
        }
    }
}
