/*
 * Harmony patches that send the inventory GUI's container-side gestures to ArmorStandPanel while
 * it is open and no real container is. Prefixes that take a gesture return false, which skips the
 * game's handler. A gesture that involves an inventory ArmorStandPanel flags as stale is cancelled
 * before anything else runs. UpdateContainer draws the panel's contents into the container grid,
 * and IsContainerOpen reports the panel as an open container. Hide and CloseContainer close the
 * panel, and a stand's ownership request is refused while its panel is open.
 */
using ChestNetwork.Plugin.Armor;
using HarmonyLib;
using UnityEngine;

namespace ChestNetwork.Plugin.Patches;

internal static class ArmorStandPanelPatches
{
    private static bool Active(InventoryGui gui) =>
        ArmorStandPanel.IsOpen && gui.m_currentContainer == null;

    private static bool FromPanel(InventoryGui gui) =>
        gui.m_dragInventory != null && gui.m_dragInventory == ArmorStandPanel.Contents;

    /// <summary>
    /// Returns true, after dropping the current drag, when either the dragged inventory or the
    /// clicked grid's inventory is stale. With a null grid only the drag is checked.
    /// </summary>
    private static bool CancelStale(InventoryGui gui, InventoryGrid? grid)
    {
        if (!ArmorStandPanel.IsStale(gui.m_dragInventory) &&
            (grid == null || !ArmorStandPanel.IsStale(grid.GetInventory())))
        {
            return false;
        }

        gui.SetupDragItem(null, null, 1);
        return true;
    }

    /// <summary>
    /// Always returns false, so a caller's `return Handle(...)` skips the original method. The drag
    /// is cleared even when the gesture throws or there is no local player. On an exception the
    /// error is logged and the panel is closed.
    /// </summary>
    private static bool Handle(InventoryGui gui, System.Action<Player> gesture)
    {
        var player = Player.m_localPlayer;
        try
        {
            if (player != null)
            {
                gesture(player);
            }
        }
        catch (System.Exception ex)
        {
            ChestNetworkPlugin.Log.LogError($"Armor stand panel failed: {ex}");
            ArmorStandPanel.Close();
        }

        gui.SetupDragItem(null, null, 1);
        return false;
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
    private static class OnSelectedItem
    {
        private static bool Prefix(
            InventoryGui __instance,
            InventoryGrid grid,
            ItemDrop.ItemData item,
            Vector2i pos,
            InventoryGrid.Modifier mod)
        {
            if (CancelStale(__instance, grid))
            {
                return false;
            }

            if (!Active(__instance) || Player.m_localPlayer == null ||
                Player.m_localPlayer.IsTeleporting())
            {
                return true;
            }

            // While Active holds, the container grid shows the panel's contents, so a click there
            // is a click on the stand.
            var fromContainer = grid == __instance.m_containerGrid;
            if (__instance.m_dragGo != null)
            {
                var dragged = __instance.m_dragItem;
                if (fromContainer)
                {
                    var fromStand = FromPanel(__instance);
                    // A drag from the player's own inventory that no longer holds the dragged item
                    // is left to the game.
                    if (!fromStand && !__instance.m_dragInventory.ContainsItem(dragged))
                    {
                        return true;
                    }

                    return Handle(__instance, player => ArmorStandPanel.DropOnStand(
                        player, dragged, fromStand, pos));
                }

                // On the player's grid, only drags that started on the panel are handled. Any
                // other drag runs the original.
                return !FromPanel(__instance) ||
                       Handle(__instance, player => ArmorStandPanel.DropOnInventory(
                           player, dragged, pos));
            }

            if (item == null)
            {
                return true;
            }

            switch (mod)
            {
                case InventoryGrid.Modifier.Move:
                    // Move from the panel sends the item to the inventory. Move from the inventory
                    // sends it onto the stand, except that quest items fall through to the game.
                    return fromContainer
                        ? Handle(__instance, player => ArmorStandPanel.MoveToInventory(
                            player, item, false))
                        : item.m_shared.m_questItem ||
                          Handle(__instance, player => ArmorStandPanel.MoveToStand(player, item));
                // Drop is taken over only for items on the panel grid. Drops from the player's
                // grid keep the game's behaviour.
                case InventoryGrid.Modifier.Drop when fromContainer:
                    return Handle(__instance, _ => ArmorStandPanel.DropToGround(item));
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
    private static class OnRightClickItem
    {
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
        {
            // A right-click on a panel item moves it to the inventory with the flag set. Every
            // other click runs the original, unless a stale drag was cancelled.
            return !CancelStale(__instance, grid) &&
                   (!Active(__instance) || grid != __instance.m_containerGrid || item == null ||
                    Handle(__instance, player => ArmorStandPanel.MoveToInventory(player, item, true)));
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnDropOutside))]
    private static class OnDropOutside
    {
        private static bool Prefix(InventoryGui __instance)
        {
            if (CancelStale(__instance, null))
            {
                return false;
            }

            if (!Active(__instance) || __instance.m_dragGo == null || !FromPanel(__instance))
            {
                return true;
            }

            var dragged = __instance.m_dragItem;
            return Handle(__instance, _ => ArmorStandPanel.DropToGround(dragged));
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTakeAll))]
    private static class OnTakeAll
    {
        private static bool Prefix(InventoryGui __instance)
        {
            // Take-all is handled only when the panel is active and a local player exists who is
            // not teleporting.
            return !Active(__instance) || Player.m_localPlayer == null ||
                   Player.m_localPlayer.IsTeleporting() ||
                   Handle(__instance, ArmorStandPanel.TakeAll);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnStackAll))]
    private static class OnStackAll
    {
        /// <summary>
        /// Stack-all is switched off entirely while the panel is active.
        /// </summary>
        private static bool Prefix(InventoryGui __instance) => !Active(__instance);
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
    private static class UpdateContainer
    {
        private static bool Prefix(InventoryGui __instance, Player player)
        {
            // A vanished stand closes the panel before the Active check, so no frame draws a stand
            // that is gone.
            if (ArmorStandPanel.IsGone)
            {
                ArmorStandPanel.Close();
            }

            if (!Active(__instance) || !InventoryGui.IsVisible())
            {
                return true;
            }

            try
            {
                // When Update returns false, the game's own container drawing runs for this frame.
                if (!ArmorStandPanel.Update(player, __instance.m_autoCloseDistance))
                {
                    return true;
                }

                __instance.m_container.gameObject.SetActive(true);
                __instance.m_containerGrid.UpdateInventory(ArmorStandPanel.Contents, null,
                    __instance.m_dragItem);
                ArmorStandPanelLook.Decorate(__instance, ArmorStandPanel.Stand,
                    ArmorStandPanel.Layout, ArmorStandPanel.Contents);
                // The grid view is reset only on the first update after opening, and then the flag
                // is cleared.
                if (__instance.m_firstContainerUpdate)
                {
                    __instance.m_containerGrid.ResetView();
                    __instance.m_firstContainerUpdate = false;
                }

                return false;
            }
            catch (System.Exception ex)
            {
                ChestNetworkPlugin.Log.LogError($"Armor stand panel failed: {ex}");
                ArmorStandPanel.Close();
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.IsContainerOpen))]
    private static class IsContainerOpen
    {
        private static void Postfix(InventoryGui __instance, ref bool __result)
        {
            // ORed into the result, so an open game container still reports true.
            __result |= Active(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    private static class Hide
    {
        private static void Postfix() => ArmorStandPanel.Close();
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.CloseContainer))]
    private static class CloseContainer
    {
        private static void Postfix() => ArmorStandPanel.Close();
    }

    [HarmonyPatch(typeof(ArmorStand), nameof(ArmorStand.RPC_RequestOwn))]
    private static class RequestOwn
    {
        /// <summary>
        /// Skips the ownership RPC while this stand's view has the panel open, which keeps
        /// ownership from moving mid-edit.
        /// </summary>
        private static bool Prefix(ArmorStand __instance) =>
            !ArmorStandPanel.IsOpenOn(__instance.m_nview);
    }
}
