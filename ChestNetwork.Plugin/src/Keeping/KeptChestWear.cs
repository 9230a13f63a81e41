using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using ChestNetwork.Core;
using ChestNetwork.Core.Keeping;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Net;
using HarmonyLib;
using UnityEngine;

namespace ChestNetwork.Plugin.Keeping;

/// <summary>
/// The weathering of the kept chests on a client of a server keeping them: the client runs the wear of a
/// chest the server holds, collects what it would write and the damage it would deal, and reports it to the
/// server, which applies it to the chest.
/// </summary>
internal static class KeptChestWear
{
  /// <summary>
  /// Whether the transpilers found the writes they redirect, and whether a wear update has written the
  /// chest's data after all.
  /// </summary>
  private static bool s_wearRedirected;
  private static bool s_supportRedirected;
  private static bool s_broken;

  /// <summary>
  /// The chest whose wear update is being collected, and its data revision at the start of the update.
  /// </summary>
  private static ZDO? s_zdo;
  private static WearNTear? s_wear;
  private static uint s_revision;

  /// <summary>
  /// The damage the wear would have dealt the chest.
  /// </summary>
  private static float s_damage;

  /// <summary>
  /// The values the wear would have written to the chest.
  /// </summary>
  private static float? s_support;
  private static float? s_snow;
  private static bool? s_preSnow;

  /// <summary>
  /// Which peers report on each kept chest's wear.
  /// </summary>
  private static readonly WearReporters Reporters = new();

  internal static readonly PeerRpc Channel = new("ChestNetwork_Wear", Receive, null);

  /// <summary>
  /// The errors and unexpected writes already logged, each written once.
  /// </summary>
  private static readonly HashSet<string> LoggedErrors = [];

  /// <summary>The wear reports ruled on, each kind counted.</summary>
  internal static readonly Dictionary<string, double> Stats = [];

  /// <summary>
  /// Drops what is held of a chest's reporters.
  /// </summary>
  public static void Forget(ObjectId chest) =>
    Reporters.Forget(chest);

  public static void Clear() =>
    Reporters.Clear();

  /// <summary>
  /// Starts collecting the wear of a chest the server holds, when it is to be computed here.
  /// </summary>
  private static ZDO? Begin(WearNTear wear)
  {
    // Collecting needs both transpilers to have matched and no earlier update to have written the
    // chest's data. Only one chest is collected at a time: while s_zdo is set, a nested update
    // runs as the base game's own.
    if (!s_wearRedirected ||
        !s_supportRedirected ||
        s_broken ||
        s_zdo is not null ||
        !ServerKeeping.OnClient)
      return null;

    ZNetView view = wear.m_nview;
    ZNetPeer server = ZNet.instance.GetServerPeer();
    if (view == null || !view.IsValid() || server is null)
      return null;

    ZDO zdo = view.GetZDO();
    // Held means the server owns the chest's data. Whether it is computed here is left to
    // KeptWear.ShouldCompute.
    bool held = zdo.GetOwner() == server.m_uid;
    if (!KeptWear.ShouldCompute(true, held && NetworkChest.IsKeepable(zdo), held, zdo.IsOwner()))
      return null;

    s_zdo = zdo;
    s_wear = wear;
    // End compares this revision, so any write that got past the redirects shows up as a changed
    // revision.
    s_revision = zdo.DataRevision;
    s_damage = 0;
    s_support = null;
    s_snow = null;
    s_preSnow = null;

    // The data reads as owned here for the length of the update. End resets the flag from the real
    // owner.
    zdo.Owner = true;

    return zdo;
  }

  private static void End(ZDO zdo)
  {
    // The flag is reset before anything else, so it is put back even when the update is found to
    // have written the chest.
    zdo.Owner = zdo.GetOwner() == ZDOMan.GetSessionID();
    s_zdo = null;
    s_wear = null;

    // A changed revision means a write reached the chest directly. s_broken is never cleared, so
    // kept chests' wear stays off for the rest of the process.
    if (zdo.DataRevision != s_revision)
    {
      s_broken = true;
      ChestNetworkPlugin.Log.LogError($"The wear update of the kept chest {zdo.m_uid} wrote its data: kept chests' wear disabled.");
      return;
    }

    // A report with nothing in it is not sent.
    WearReport report = new(new ObjectId(zdo.m_uid.UserID, zdo.m_uid.ID), s_damage, s_support, s_snow, s_preSnow);
    if (report.HasContent)
      Channel.ToServer(WearCodec.Encode(report));
  }

  /// <summary>
  /// Stands in for the chest's writes in the wear: a write to the chest being collected is kept for the
  /// report instead.
  /// </summary>
  private static void SetFloat(ZDO zdo, int hash, float value)
  {
    // Writes to any other ZDO pass straight through. Only the chest being collected is held back.
    if (!ReferenceEquals(zdo, s_zdo))
    {
      zdo.Set(hash, value);
      return;
    }

    if (hash == ZDOVars.s_support)
      s_support = value;
    else if (hash == ZDOVars.s_snow)
      s_snow = value;
    else
      Unexpected($"float {hash}");
  }

  private static void SetBool(ZDO zdo, int hash, bool value)
  {
    if (!ReferenceEquals(zdo, s_zdo))
    {
      zdo.Set(hash, value);
      return;
    }

    if (hash == ZDOVars.s_preSnow)
      s_preSnow = value;
    else
      Unexpected($"bool {hash}");
  }

  /// <summary>
  /// The damage the wear would put on a kept chest: counted instead, what the host is then sent.
  /// </summary>
  private static bool ApplyDamage(WearNTear wear, float damage, HitData? hit)
  {
    // Damage to any other piece is dealt as usual.
    if (!ReferenceEquals(wear, s_wear))
      return wear.ApplyDamage(damage, hit);

    // Damage is summed over the update and reported once: two hits of 5 are sent as 10. Returning
    // true tells the wear code it was dealt.
    s_damage += damage;
    return true;
  }

  private static void Unexpected(string write)
  {
    // HashSet.Add is false on a repeat, so each distinct write is logged once.
    if (!LoggedErrors.Add(write))
      return;

    ChestNetworkPlugin.Log.LogWarning($"Unexpected write held back from a kept chest's wear update: {write}.");
  }

  private static void Receive(ZNetPeer peer, byte[] bytes)
  {
    WearReport report = WearCodec.Decode(bytes);

    string outcome;
    try
    {
      outcome = Apply(peer, report);
    }
    catch (Exception ex)
    {
      // One report's failure left free to unwind would take the bytes of the connection with it.
      outcome = "error";
      // Each exception type and message is logged once, though every failure is still counted as
      // "error".
      if (LoggedErrors.Add($"{ex.GetType().Name}: {ex.Message}"))
        ChestNetworkPlugin.Log.LogError($"Applying a kept chest's wear failed: {ex}");
    }

    // Every report is counted under its outcome, whether or not it was applied.
    Count(outcome);
  }

  private static string Apply(ZNetPeer peer, WearReport report)
  {
    if (!ChestKeeper.Keeps)
      return "off";

    ZDO? zdo = ZDOMan.instance.GetZDO(new ZDOID(report.Chest.UserId, report.Chest.Id));
    if (zdo is null || !ChestKeeper.IsKept(zdo))
      return "notKept";

    ZNetView? view = ZNetScene.instance.FindInstance(zdo);
    WearNTear? wear = view != null ? view.GetComponent<WearNTear>() : null;
    if (wear == null)
      return "noInstance";

    // A chest the host simulates itself takes nothing of what is reported of it.
    if (ChestKeeper.SimulatedByHost(view!))
      return WearVerdict.Owned.ToString();

    double time = Time.timeAsDouble;
    Vector3 position = zdo.GetPosition();
    // Reporters picks which peer's reports count for this chest. A peer counts as near only while
    // it is connected and the chest lies in its active area.
    WearVerdict verdict = Reporters.Accept(report.Chest, peer.m_uid, time, uid =>
    {
      ZNetPeer player = ZNet.instance.GetPeer(uid);
      return player is not null && ZNetScene.InActiveArea(position, player.GetRefPos());
    });
    if (verdict != WearVerdict.Apply)
      return verdict.ToString();

    // The report is settled against the chest's current health and maximum support. Null leaves
    // nothing to apply.
    WearReport? settled = KeptWear.Settle(report, wear.m_health, wear.GetMaxSupport());
    if (settled is null)
      return verdict.ToString();

    if (settled.Support is { } support)
    {
      zdo.Set(ZDOVars.s_support, support);
      Count("support");
    }
    if (settled.Snow is { } snow)
      zdo.Set(ZDOVars.s_snow, snow);
    if (settled.PreSnow is { } preSnow)
      zdo.Set(ZDOVars.s_preSnow, preSnow);

    // Damage is dealt only when positive, when the piece can be removed, and while that global key
    // is not set.
    if (settled.Damage > 0 && wear.CanBeRemoved() && !ZoneSystem.instance.GetGlobalKey((GlobalKeys)37))
    {
      Count("damage", settled.Damage);
      wear.ApplyDamage(settled.Damage, null);
    }

    return verdict.ToString();
  }

  private static void Count(string key, double amount = 1)
  {
    // Counts add up by amount, so "damage" totals the damage dealt rather than the number of hits.
    Stats[key] = Stats.TryGetValue(key, out double count) ? count + amount : amount;
  }

  /// <summary>
  /// These must be the exact overloads the wear code calls. If none match, the transpilers count no
  /// writes and kept chests' wear stays off.
  /// </summary>
  private static readonly MethodInfo ZdoSetFloat = AccessTools.Method(
    typeof(ZDO), nameof(ZDO.Set), [typeof(int), typeof(float)])!;

  private static readonly MethodInfo ZdoSetBool = AccessTools.Method(
    typeof(ZDO), nameof(ZDO.Set), [typeof(int), typeof(bool)])!;

  private static readonly MethodInfo WearApplyDamage = AccessTools.Method(
    typeof(WearNTear), nameof(WearNTear.ApplyDamage))!;

  /// <summary>
  /// The wear of a kept chest: its writes and its damage are collected between <see cref="Begin"/> and
  /// <see cref="End"/>, and reported to the host.
  /// </summary>
  [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateWear))]
  private static class UpdateWearPatch
  {
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    private static void Prefix(WearNTear __instance, out ZDO? __state) =>
      __state = Begin(__instance);

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
      List<CodeInstruction> code = Redirect(instructions, out int sets, out int damages);

      // UpdateWear must show at least three writes and exactly one damage call. Otherwise Begin
      // never starts collecting.
      s_wearRedirected = sets >= 3 && damages == 1;
      if (!s_wearRedirected)
        ChestNetworkPlugin.Log.LogError(
          $"WearNTear.UpdateWear not as expected ({sets} writes, {damages} damages): kept chests' wear disabled.");

      return code;
    }

    [SuppressMessage("ReSharper", "InconsistentNaming")]
    private static Exception? Finalizer(Exception? __exception, [SuppressMessage("ReSharper", "InconsistentNaming")] ZDO? __state)
    {
      if (__state is not null)
        End(__state);

      return __exception;
    }
  }

  [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateSupport))]
  [SuppressMessage("ReSharper", "UnusedType.Local")]
  private static class UpdateSupportPatch
  {
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
      List<CodeInstruction> code = Redirect(instructions, out int sets, out int damages);

      // UpdateSupport is expected to deal no damage. Begin needs both flags.
      s_supportRedirected = sets >= 3 && damages == 0;
      if (!s_supportRedirected)
        ChestNetworkPlugin.Log.LogError(
          $"WearNTear.UpdateSupport not as expected ({sets} writes, {damages} damages): kept chests' wear disabled.");

      return code;
    }
  }

  private static List<CodeInstruction> Redirect(
    IEnumerable<CodeInstruction> instructions, out int sets, out int damages)
  {
    // The same instruction objects are changed in place, so their labels and blocks stay attached.
    List<CodeInstruction> code = new(instructions);
    sets = 0;
    damages = 0;

    foreach (CodeInstruction instruction in code)
      if (instruction.Calls(ZdoSetFloat))
      {
        Replace(instruction, nameof(SetFloat));
        sets++;
      }
      else if (instruction.Calls(ZdoSetBool))
      {
        Replace(instruction, nameof(SetBool));
        sets++;
      }
      else if (instruction.Calls(WearApplyDamage))
      {
        Replace(instruction, nameof(ApplyDamage));
        damages++;
      }

    return code;
  }

  private static void Replace(CodeInstruction instruction, string method)
  {
    // The replacements are static and take the instance as their first argument, so the stack is
    // unchanged. For example, ZDO.Set(int, float) becomes SetFloat(ZDO, int, float).
    instruction.opcode = OpCodes.Call;
    instruction.operand = AccessTools.Method(typeof(KeptChestWear), method);
  }
}
