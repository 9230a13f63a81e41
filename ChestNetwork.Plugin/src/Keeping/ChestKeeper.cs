/*
 * Holds pinned chests under server ownership and keeps them built on the server. Two Harmony
 * prefixes drive it. The one on ZDOMan.ReleaseNearbyZDOS replaces the game's release with Release,
 * which pins keepable chests near the releasing peer, returns kept chests to the server and hands
 * out the remaining ZDOs. The one on ZNetScene.CreateObjects calls KeepInstances, which builds
 * pinned chests a few per call and adds them to the distant object list. Tick reviews the pinned
 * set every two seconds. Pinned, Failed and the wear and effect records are static state shared by
 * these paths, and all of it is dropped whenever this process is not the server.
 */
using System;
using System.Collections.Generic;
using ChestNetwork.Core.Keeping;
using ChestNetwork.Plugin.Adapters;
using ChestNetwork.Plugin.Serving;
using HarmonyLib;
using UnityEngine;

namespace ChestNetwork.Plugin.Keeping
{
    /// <summary>
    /// Network authority over a claimed chest. A chest in the active area is physics,
    /// so the first client to reach it takes it over; when a kept chest was released
    /// from its author, the server takes it back.
    /// </summary>
    internal static class ChestKeeper
    {
        private static readonly PinnedChests Pinned = new PinnedChests();

        /// <summary>
        /// Chests whose instantiation failed. They count as done, so KeepInstances doesn't retry
        /// them every frame; Unpin and Forget clear the entry so a later pin gets another try.
        /// </summary>
        private static readonly HashSet<ObjectId> Failed = new HashSet<ObjectId>();

        /// <summary>
        /// Keys of errors already logged by the release patch, built from the type name and
        /// message, so an error repeated on every release is logged once.
        /// </summary>
        private static readonly HashSet<string> ReleaseErrors = new HashSet<string>();
        /// <summary>
        /// Seconds between reviews of the pinned set in Tick; s_nextReview holds the Time.time at
        /// which the next review may run.
        /// </summary>
        private const float ReviewInterval = 2f;
        /// <summary>
        /// Upper bound on the chests KeepInstances instantiates in one CreateObjects call; any
        /// others that are waiting follow on later calls.
        /// </summary>
        private const int CreationsPerFrame = 5;
        private static float s_nextReview;

        private static bool IsServer
        {
            // ZDOMan.instance is checked as well because Tick, Release, KeepInstances and StateOf
            // all look up ZDOs through it.
            get { return ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null; }
        }

        private static bool Enabled
        {
            get { return ChestNetworkPlugin.Settings.Enabled; }
        }

        public static bool Keeps
        {
            get { return IsServer && Enabled; }
        }

        public static bool Active
        {
            // Stays true while chests remain pinned after the setting is switched off, so both
            // patches keep handling those chests until none are left pinned.
            get { return IsServer && (Enabled || Pinned.Count > 0); }
        }

        public static void Tick()
        {
            if (!IsServer)
            {
                // Off the server all keeping state is dropped, so a later session as server starts
                // with no pinned, failed, wear or effect records.
                Pinned.Clear();
                Failed.Clear();
                KeptChestWear.Clear();
                KeptChestEffects.Clear();
                return;
            }

            // s_nextReview is not advanced while nothing is pinned, so once enough time has
            // passed, the first review after a pin can run at once.
            if (Pinned.Count == 0 || Time.time < s_nextReview)
            {
                return;
            }

            s_nextReview = Time.time + ReviewInterval;

            // Return takes ownership back; Unpin and Forget clear the failure and wear records so a
            // re-pinned chest starts fresh.
            foreach (var result in Pinned.Review(Enabled, delegate(ObjectId id) { return StateOf(id); }))
            {
                ObjectId id = result.Item1;
                ReviewAction action = result.Item2;

                if (action == ReviewAction.Return)
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(ZdoId(id));
                    if (zdo != null)
                    {
                        ReturnToServer(zdo);
                    }
                }
                else if (action == ReviewAction.Unpin || action == ReviewAction.Forget)
                {
                    Failed.Remove(id);
                    KeptChestWear.Forget(id);
                }
            }
        }

        public static bool IsKept(ZDO zdo)
        {
            // True only while keeping is enabled, the chest is pinned and this server session
            // still owns it; a pinned chest that a client has taken over gives false.
            return Keeps && Pinned.Contains(IdOf(zdo)) && zdo.GetOwner() == ZDOMan.GetSessionID();
        }

        public static void Release(ZDOMan zdoMan, Vector3 refPosition, long uid)
        {
            // Only sectors within the near simulation distance of the zone holding refPosition are
            // scanned; the distant radius is passed as 0.
            Vector2s zone = ZoneSystem.GetZone(refPosition);
            SimulationDistance distance = ZNet.instance.GetSyncedSimulationDistance();

            // ZDOMan's shared scratch list is reused, so it is cleared first and is not held past
            // this call.
            List<ZDO> zdos = zdoMan.m_tempNearObjects;
            zdos.Clear();
            zdoMan.FindSectorObjects(zone, new SimulationDistance(distance.NearSimulationDistance, 0, distance.IsClassic), zdos, null);

            // Read once so every ZDO in the loop sees the same setting.
            bool keeps = Enabled;
            // The released peer's simulation distance, so a chest in that peer's loaded area is
            // pinned even when it lies outside the active area.
            SimulationDistance departing = DistanceOf(uid);

            foreach (ZDO zdo in zdos)
            {
                // Only persistent ZDOs take part in pinning or ownership changes here.
                if (!zdo.Persistent)
                {
                    continue;
                }

                Vector3 position = zdo.GetPosition();
                bool inActiveArea = ZNetScene.InActiveArea(position, zone);
                ObjectId id = IdOf(zdo);
                bool kept = Pinned.Contains(id);

                // A chest is pinned the first time a release pass finds it keepable within the
                // peer's active or loaded area; on later passes it is already kept and skips this
                // test.
                if (!kept && keeps && ChestKeeping.ShouldPin(keeps, NetworkChest.IsKeepable(zdo), inActiveArea || IsLoaded(position, refPosition, departing)))
                {
                    Pinned.Pin(id);
                    kept = true;
                }

                if (kept)
                {
                    // A kept chest is never handed to the releasing peer; Decide looks only at who
                    // owns it now and where that owner is, as OwnerOf reports.
                    if (ChestKeeping.Decide(true, OwnerOf(zdo, position)) == KeepAction.ReturnToServer)
                    {
                        ReturnToServer(zdo);
                    }
                }
                else if (zdo.GetOwner() == uid)
                {
                    // For unkept ZDOs, the releasing peer gives up those outside its active area
                    // by setting the owner to 0. It takes those inside that area that have no
                    // owner, or whose owner is outside its own active area.
                    if (!inActiveArea)
                    {
                        zdo.SetOwner(0);
                    }
                }
                else if ((!zdo.HasOwner() || !zdoMan.IsInPeerActiveArea(position, zdo.GetOwner())) && inActiveArea)
                {
                    zdo.SetOwner(uid);
                }
            }
        }

        public static void KeepInstances(ZNetScene scene, List<ZDO> distant)
        {
            // NextToInstantiate skips chests already created or already in Failed and yields at
            // most CreationsPerFrame others, spreading instantiation over frames.
            foreach (ObjectId id in Pinned.NextToInstantiate(delegate(ObjectId candidate) { return IsCreatedOrFailed(candidate); }, CreationsPerFrame))
            {
                ZDO zdo = ZDOMan.instance.GetZDO(ZdoId(id));
                // A ZDO that is gone, or queued for destruction, is not rebuilt.
                if (zdo == null || ZDOMan.instance.m_destroySendList.Contains(zdo.m_uid))
                {
                    continue;
                }

                // One prefab failing to build would kill CreateObjects for every chest after
                // it in the zone, too; only the one goes.
                try
                {
                    if (scene.CreateObject(zdo) == null)
                    {
                        // A null result means no instance was built; the chest goes into Failed so
                        // it is not tried again on every call.
                        Fail(id, "no prefab");
                    }
                }
                catch (Exception e)
                {
                    // A prefix that threw leaves the creation state behind, it would build
                    // the next ZDO with the cached prefab.
                    ZNetView.m_useInitZDO = false;
                    ZNetView.m_initZDO = null;
                    Fail(id, e.ToString());
                }
            }

            bool dedicated = ZNet.instance.IsDedicated();
            // Every created pinned chest is added to CreateObjects' distant list on each call,
            // whether or not a player is near it.
            foreach (ObjectId id in Pinned.Ids)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(ZdoId(id));
                if (zdo == null || !zdo.Created)
                {
                    continue;
                }

                distant.Add(zdo);
                HoldOnHost(scene, zdo, dedicated);
            }
        }

        public static bool IsPinned(ZDOID id)
        {
            return Pinned.Contains(new ObjectId(id.UserID, id.ID));
        }

        public static bool SimulatedByHost(ZNetView view)
        {
            return ChestKeeping.SimulatedByHost(ZNet.instance.IsDedicated(), ZNetScene.instance.OutsideActiveArea(view.transform.position));
        }

        private static void HoldOnHost(ZNetScene scene, ZDO zdo, bool dedicated)
        {
            // On a dedicated server no instance is looked up, so the method returns before
            // changing anything.
            ZNetView view = dedicated ? null : scene.FindInstance(zdo);
            if (view == null || !view.IsValid())
            {
                return;
            }

            bool away = ChestKeeping.HeldAwayFromHost(dedicated, scene.OutsideActiveArea(view.transform.position));
            // When away is false, m_distant takes the value set on the prefab's ZNetView instead
            // of staying forced on.
            view.m_distant = away || FlaggedDistant(scene, zdo);

            if (away)
            {
                WearNTear wear = view.GetComponent<WearNTear>();
                if (wear != null)
                {
                    // While the chest is held away, its creation time is reset to now on every
                    // call and the pre-snow flag is copied from the ZDO.
                    wear.m_createTime = Time.time;
                    wear.m_addPreSnow = zdo.GetBool(ZDOVars.s_preSnow, false);
                }
            }
        }

        private static bool FlaggedDistant(ZNetScene scene, ZDO zdo)
        {
            GameObject prefab = scene.GetPrefab(zdo.GetPrefab());
            ZNetView view = prefab != null ? prefab.GetComponent<ZNetView>() : null;
            return view != null && view.m_distant;
        }

        private static bool IsCreatedOrFailed(ObjectId id)
        {
            // Predicate for NextToInstantiate: a chest that failed or already has an instance
            // counts as done.
            return Failed.Contains(id) || IsPresent(id);
        }

        private static bool IsPresent(ObjectId id)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(ZdoId(id));
            return zdo != null && zdo.Created;
        }

        private static void Fail(ObjectId id, string reason)
        {
            Failed.Add(id);
            ChestNetworkPlugin.Log.LogError(string.Format("Could not instantiate the kept chest {0}: {1}", id, reason));
        }

        private static PinnedState StateOf(ObjectId id)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(ZdoId(id));
            if (zdo == null)
            {
                return PinnedState.Missing;
            }

            Vector3 position = zdo.GetPosition();
            // A chest is near a player if it lies within the active or loaded area of this
            // server's own player or of any connected peer; the loop stops at the first match.
            bool nearPlayer = NearPlayer(position, ZNet.instance.GetReferencePosition(), ZDOMan.GetSessionID());

            foreach (ZDOMan.ZDOPeer peer in ZDOMan.instance.m_peers)
            {
                if (NearPlayer(position, peer.m_peer.m_refPos, peer.m_peer.m_uid))
                {
                    nearPlayer = true;
                    break;
                }
            }

            return new PinnedState(nearPlayer, OwnerOf(zdo, position), CreditServer.Engages(zdo.m_uid.ToString()));
        }

        private static SimulationDistance DistanceOf(long uid)
        {
            // The server's own session uses the synced distance; a uid with no connected peer
            // gives a default SimulationDistance.
            if (uid == ZDOMan.GetSessionID())
            {
                return ZNet.instance.GetSyncedSimulationDistance();
            }

            ZNetPeer peer = ZNet.instance.GetPeer(uid);
            return peer == null ? default(SimulationDistance) : peer.m_simulationDistance;
        }

        private static bool NearPlayer(Vector3 position, Vector3 refPosition, long uid)
        {
            return ZNetScene.InActiveArea(position, refPosition) || IsLoaded(position, refPosition, DistanceOf(uid));
        }

        private static bool IsLoaded(Vector3 position, Vector3 refPosition, SimulationDistance distance)
        {
            // Compares zones rather than positions: a chest in zone (3, 5) seen from zone (1, 4)
            // passes offsets 2 and 1 to InLoadedArea with the holder's near distance.
            Vector2s zone = ZoneSystem.GetZone(position);
            Vector2s holder = ZoneSystem.GetZone(refPosition);
            return ChestKeeping.InLoadedArea(zone.x - holder.x, zone.y - holder.y, distance.NearSimulationDistance, distance.IsClassic);
        }

        private static OwnerState OwnerOf(ZDO zdo, Vector3 position)
        {
            long uid = zdo.GetOwner();
            // Ownership by this server session maps to NotOwned; owner 0, or a uid with no
            // connected peer, maps to None.
            if (uid == ZDOMan.GetSessionID())
            {
                return OwnerState.NotOwned;
            }

            ZNetPeer peer = uid == 0 ? null : ZNet.instance.GetPeer(uid);
            if (peer == null)
            {
                return OwnerState.None;
            }

            // A connected owner maps to ClientInArea or RemotePeer, depending on whether the chest
            // lies in that peer's active area.
            return ZNetScene.InActiveArea(position, peer.GetRefPos()) ? OwnerState.ClientInArea : OwnerState.RemotePeer;
        }

        private static void ReturnToServer(ZDO zdo)
        {
            // A chest a player was reading a moment ago can still name them an opener.
            zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set(ZDOVars.s_inUse, 0);
        }

        [HarmonyPatch(typeof(ZDOMan), "ReleaseNearbyZDOS")]
        private static class ReleasePatch
        {
            private static bool Prefix(ZDOMan __instance, Vector3 refPosition, long uid)
            {
                // With keeping off and nothing pinned, the game's own ReleaseNearbyZDOS runs.
                if (!Active)
                {
                    return true;
                }

                try
                {
                    Release(__instance, refPosition, uid);
                }
                catch (Exception e)
                {
                    // HashSet.Add returns false for a key already present, so each distinct type
                    // and message is logged only on its first occurrence.
                    if (ReleaseErrors.Add(e.GetType().Name + ": " + e.Message))
                    {
                        ChestNetworkPlugin.Log.LogError(string.Format("Release loop of the kept chests failed: {0}", e));
                    }
                }
                // The original is skipped even after Release threw, so the game's loop never runs
                // on top of a partial pass.
                return false;
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "CreateObjects")]
        private static class CreatePatch
        {
            private static void Prefix(ZNetScene __instance, List<ZDO> currentDistantObjects)
            {
                if (Active)
                {
                    KeepInstances(__instance, currentDistantObjects);
                }

                // Every frame, whether or not this is the keeping server.
                KeptChestEffects.KeepAlive(__instance, currentDistantObjects);
            }
        }

        /// <summary>
        /// ObjectId and ZDOID carry the same pair of user id and id; IdOf and ZdoId convert between
        /// them in both directions.
        /// </summary>
        internal static ObjectId IdOf(ZDO zdo)
        {
            return new ObjectId(zdo.m_uid.UserID, zdo.m_uid.ID);
        }

        internal static ZDOID ZdoId(ObjectId id)
        {
            return new ZDOID(id.UserId, id.Id);
        }
    }
}
