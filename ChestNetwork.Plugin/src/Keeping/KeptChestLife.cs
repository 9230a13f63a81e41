/*
 * Handles keepable chests around the game's Container and WearNTear code. On a client, a chest's
 * inventory is reloaded from its ZDO when it opens. The chest is given back to the server when it
 * closes, or during a once-a-second sweep when ShouldReturnIdle allows it. On a server, a chest
 * being destroyed reloads its inventory first; in a dedicated process, a WearNTear.Destroy that
 * throws on a chest is finished here. KeptChestEffects counts damage and destroy calls on pinned
 * chests the host doesn't simulate, and keeps the networked effects they spawn in the distant list
 * for their lifetime.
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
    [HarmonyPatch(typeof(Container), "SetInUse")]
    internal static class ChestReturnPatch
    {
        private static void Prefix(Container __instance, bool inUse)
        {
            ZNetView view = __instance.m_nview;
            // Only the opening transition counts: a call with inUse true on a chest not yet in
            // use, on a client that owns the chest and where the chest is keepable.
            if (!inUse || __instance.m_inUse || !ServerKeeping.OnClient
                || view == null || !view.IsValid() || !view.IsOwner() || !NetworkChest.IsKeepable(view.GetZDO()))
            {
                return;
            }

            try
            {
                // Reads the inventory from the ZDO before the chest is marked in use.
                __instance.Load();
            }
            catch (Exception e)
            {
                // m_loading is reset so a failed load doesn't leave the container marked as
                // loading.
                __instance.m_loading = false;
                ChestNetworkPlugin.Log.LogError(string.Format("Reading a kept chest's inventory at its opening failed: {0}", e));
            }
        }

        private static void Postfix(Container __instance, bool inUse)
        {
            try
            {
                // Wrapped so that a failure while giving the chest back doesn't escape from the
                // SetInUse postfix.
                GiveBack(__instance, inUse);
            }
            catch (Exception e)
            {
                ChestNetworkPlugin.Log.LogError(string.Format("Giving a chest back to the server failed: {0}", e));
            }
        }

        private static void GiveBack(Container __instance, bool inUse)
        {
            ZNetView view = __instance.m_nview;
            // Runs only on the closing transition: inUse is false and the container is no longer
            // marked in use.
            if (inUse || __instance.m_inUse || !ServerKeeping.OnClient || view == null || !view.IsValid())
            {
                return;
            }

            if (ChestKeeping.ShouldReturnOnClose(ServerKeeping.OnClient, NetworkChest.IsKeepable(view.GetZDO()), view.IsOwner()))
            {
                ServerKeeping.GiveBack(view);
            }
        }
    }

    internal static class IdleChestReturn
    {
        /// <summary>
        /// Seconds between idle sweeps; s_next holds the Time.time at which the next sweep runs.
        /// </summary>
        private const float Interval = 1f;
        private static float s_next;

        public static void Tick()
        {
            if (Time.time < s_next || !ServerKeeping.OnClient)
            {
                return;
            }

            s_next = Time.time + Interval;
            foreach (ContainerRegistry.Entry container in ContainerRegistry.Live())
            {
                ZNetView view = container.Container.m_nview;
                // ShouldReturnIdle gets true for its two flags that the surrounding checks already
                // settle; only keepability and whether the chest is open here vary.
                if (view == null || !view.IsValid() || !view.IsOwner()
                    || !ChestKeeping.ShouldReturnIdle(
                        true, NetworkChest.IsKeepable(view.GetZDO()), true, GameSnapshots.IsOpenHere(container.Container)))
                {
                    continue;
                }

                ServerKeeping.GiveBack(view);
            }
        }
    }

    [HarmonyPatch(typeof(Container), "OnDestroyed")]
    internal static class DestroyedChestReload
    {
        private static void Prefix(Container __instance)
        {
            ZNetView view = __instance.m_nview;
            // A listen server handles only pinned chests; a dedicated server handles every chest
            // it owns.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || view == null || !view.IsValid() || !view.IsOwner()
                || (!ZNet.instance.IsDedicated() && !ChestKeeper.IsPinned(view.GetZDO().m_uid)))
            {
                return;
            }

            if (ZNet.instance.IsDedicated())
            {
                // Marks the start of this container's content drop, so the Destroy finalizer
                // doesn't drop the content a second time.
                KeptChestDestroyFinalizer.ContentDropStarted.Add(__instance.GetInstanceID());
            }

            try
            {
                // The inventory is read from the ZDO before the game's OnDestroyed continues.
                __instance.Load();
            }
            catch (Exception e)
            {
                __instance.m_loading = false;
                ChestNetworkPlugin.Log.LogError(string.Format("Reading a kept chest's inventory before its destruction failed: {0}", e));
            }
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Destroy")]
    internal static class KeptChestDestroyFinalizer
    {
        // Instance ids of the containers whose content drop started on the dedicated server.
        internal static readonly HashSet<int> ContentDropStarted = new HashSet<int>();

        private static bool Prepare()
        {
            // The patch is applied only in a dedicated process.
            return ServerKeeping.DedicatedProcess;
        }

        private static Exception Finalizer(WearNTear __instance, Exception __exception)
        {
            Container container = __instance != null ? __instance.GetComponent<Container>() : null;
            // The entry is removed on every call, with or without an exception, so the set doesn't
            // keep the ids of destroyed containers.
            bool contentDropped = container != null && ContentDropStarted.Remove(container.GetInstanceID());
            // An exception outside a dedicated server, or on an object without a Container, is
            // passed through unchanged.
            if (__exception == null || container == null || ZNet.instance == null || !ZNet.instance.IsDedicated())
            {
                return __exception;
            }

            ChestNetworkPlugin.Log.LogError(string.Format("Destroying a kept chest failed, destroyed anyway: {0}", __exception));

            ZNetView view = __instance.m_nview;
            if (view == null || !view.IsValid() || ZNetScene.instance == null)
            {
                // Returning null swallows the exception; without a valid view or a scene there is
                // nothing further to do.
                return null;
            }

            // Content is dropped here only if the OnDestroyed prefix didn't already start the drop
            // and this process owns the chest.
            if (!contentDropped && view.IsOwner())
            {
                try
                {
                    container.Load();
                    container.DropAllItems();
                }
                catch (Exception e)
                {
                    container.m_loading = false;
                    ChestNetworkPlugin.Log.LogError(string.Format("Dropping a kept chest's content after a failed destruction failed: {0}", e));
                }
            }

            // The object is removed through ZNetScene, even though the original Destroy threw.
            ZNetScene.instance.Destroy(__instance.gameObject);
            return null;
        }
    }


    internal static class KeptChestEffects
    {
        /// <summary>
        /// Lifetimes of effect objects spawned by damage to kept chests, keyed by the effects' own
        /// ZDO ids.
        /// </summary>
        private static readonly KeptEffects Effects = new KeptEffects();
        /// <summary>
        /// Depth of the WearNTear RPC_Damage and Destroy calls now running on a pinned chest that
        /// the host doesn't simulate; Keep records effects only while this is above zero.
        /// </summary>
        private static int s_keptCalls;

        public static void Clear()
        {
            Effects.Clear();
        }

        public static void KeepAlive(ZNetScene scene, List<ZDO> distant)
        {
            if (Effects.Count == 0)
            {
                return;
            }

            // Alive yields the effects still within their lifetime whose instance exists; for this
            // frame, each one's ZDO joins the distant list.
            foreach (ObjectId id in Effects.Alive(Time.time, delegate(ObjectId candidate) { return Instance(scene, candidate) != null; }))
            {
                distant.Add(ZDOMan.instance.GetZDO(ChestKeeper.ZdoId(id)));
            }
        }

        private static ZNetView Instance(ZNetScene scene, ObjectId id)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(ChestKeeper.ZdoId(id));
            ZNetView view = zdo != null ? scene.FindInstance(zdo) : null;
            // Unity's overloaded null check turns a destroyed view into a plain null for the
            // caller.
            return view != null ? view : null;
        }

        private static void Keep(GameObject[] created)
        {
            if (s_keptCalls == 0 || created == null)
            {
                return;
            }

            foreach (GameObject effect in created)
            {
                ZNetView view = effect != null ? effect.GetComponent<ZNetView>() : null;
                bool linked = view != null && view.IsValid();
                // Only effects with a valid, persistent ZDO owned by this process are recorded.
                if (!KeptEffects.ShouldKeep(s_keptCalls > 0, linked, linked && view.GetZDO().Persistent, linked && view.IsOwner()))
                {
                    continue;
                }

                TimedDestruction clock = effect.GetComponent<TimedDestruction>();
                // The lifetime comes from the effect's TimedDestruction timeout if it has one;
                // otherwise LifetimeOf receives null.
                Effects.Keep(ChestKeeper.IdOf(view.GetZDO()), Time.time, KeptEffects.LifetimeOf(clock != null ? (double?)clock.m_timeout : null));
            }
        }

        private static bool Enter(WearNTear wear)
        {
            ZNetView view = wear.m_nview;
            // Only pinned chests that the host is not simulating are counted.
            bool kept = view != null && view.IsValid() && ChestKeeper.IsPinned(view.GetZDO().m_uid) && !ChestKeeper.SimulatedByHost(view);
            if (kept)
            {
                s_keptCalls++;
            }
            return kept;
        }

        /// <summary>
        /// Called from Finalizers, which run even when the original method throws, so every counted
        /// Enter is matched by a decrement.
        /// </summary>
        private static Exception Leave(bool kept, Exception exception)
        {
            if (kept)
            {
                s_keptCalls--;
            }
            return exception;
        }

        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        private static class DamagePatch
        {
            private static void Prefix(WearNTear __instance, out bool __state)
            {
                // __state carries Enter's result to the Finalizer of the same call.
                __state = Enter(__instance);
            }

            private static Exception Finalizer(bool __state, Exception __exception)
            {
                return Leave(__state, __exception);
            }
        }

        [HarmonyPatch(typeof(WearNTear), "Destroy")]
        private static class DestroyPatch
        {
            private static void Prefix(WearNTear __instance, out bool __state)
            {
                __state = Enter(__instance);
            }

            private static Exception Finalizer(bool __state, Exception __exception)
            {
                return Leave(__state, __exception);
            }
        }

        [HarmonyPatch(typeof(EffectList), "Create")]
        private static class CreatePatch
        {
            private static void Postfix(GameObject[] __result)
            {
                Keep(__result);
            }
        }
    }
}
