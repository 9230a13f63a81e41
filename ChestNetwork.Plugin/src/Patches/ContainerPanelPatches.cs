/*
 * Routes item gestures in the game's inventory screen to an open container panel while the game
 * has no container of its own open, and leaves them to vanilla otherwise. Each gesture prefix
 * first cancels any drag or grid whose inventory ContainerPanels reports stale. It then either
 * returns true so vanilla runs, or hands the gesture to Handle, whose false return skips vanilla.
 * Handle runs the panel action for the local player, logs and closes the panel if the action
 * throws, and clears the drag item in every case. UpdateContainer draws the active panel into
 * vanilla's container grid, and Hide and CloseContainer close every panel.
 */
using System;
using ChestNetwork.Plugin.Interaction;
using HarmonyLib;
using UnityEngine;

namespace ChestNetwork.Plugin.Patches;

/// <summary>
/// Hosts open container panels inside the game's own inventory container area. Gestures that
/// involve an open panel are routed to it; everything else reaches vanilla as before.
/// </summary>
internal static class ContainerPanelPatches
{
    /// <summary>
    /// A panel counts as active only while m_currentContainer is null, so a vanilla chest that is
    /// open takes precedence over ContainerPanels.Open.
    /// </summary>
    private static IContainerPanel Active(InventoryGui gui) =>
        gui.m_currentContainer == null ? ContainerPanels.Open : null;

    /// <summary>
    /// The null check keeps a drag-less state from matching a panel whose Contents is null.
    /// </summary>
    private static bool FromPanel(InventoryGui gui, IContainerPanel panel) =>
        gui.m_dragInventory != null && gui.m_dragInventory == panel.Contents;

    /// <summary>
    /// A drag or grid that belongs to a panel that is no longer valid cancels the gesture at the
    /// earliest vanilla seam, so vanilla never works on a stale inventory.
    /// </summary>
    private static bool CancelStale(InventoryGui gui, InventoryGrid grid)
    {
        // Either the dragged inventory or the clicked grid's inventory being stale cancels the
        // gesture; a null grid, as OnDropOutside passes, checks only the drag.
        if (!ContainerPanels.IsStale(gui.m_dragInventory) && (grid == null || !ContainerPanels.IsStale(grid.GetInventory())))
        {
            return false;
        }

        // Clearing the drag item ends the gesture, and true tells the caller to skip vanilla.
        gui.SetupDragItem(null, null, 1);
        return true;
    }

    /// <summary>
    /// Always returns false, so a prefix that returns Handle's result skips the vanilla method
    /// whether the gesture succeeded or failed.
    /// </summary>
    private static bool Handle(InventoryGui gui, IContainerPanel panel, Action<Player> gesture)
    {
        Player player = Player.m_localPlayer;
        try
        {
            // With no local player the gesture is skipped, but the drag is still cleared below.
            if (player != null)
            {
                gesture(player);
            }
        }
        catch (Exception error)
        {
            ChestNetworkPlugin.Log.LogError($"{panel.Name} failed: {error}");
            // The panel that faulted is closed so the next update cannot fault from it too.
            panel.Close();
        }

        // Clearing here means vanilla never sees the drag that the panel just handled or that
        // faulted.
        gui.SetupDragItem(null, null, 1);
        return false;
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
    private static class OnSelectedItem
    {
        private static bool Prefix(InventoryGui __instance,
            InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
        {
            // A stale drag is cancelled before any path below is chosen.
            if (CancelStale(__instance, grid))
            {
                return false;
            }

            IContainerPanel panel = Active(__instance);
            // With no active panel, no local player, or a teleporting player, vanilla handles the
            // click.
            if (panel == null || Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting())
            {
                return true;
            }

            // The container grid is where the active panel's contents are drawn, so a click there
            // is a click on the panel.
            bool panelGrid = grid == __instance.m_containerGrid;

            // A drag object in place means this click is a drop rather than a pickup.
            if (__instance.m_dragGo != null)
            {
                ItemDrop.ItemData dragged = __instance.m_dragItem;
                int amount = __instance.m_dragAmount;
                if (panelGrid)
                {
                    bool fromPanel = FromPanel(__instance, panel);
                    // A drag from outside the panel whose item is no longer in its source
                    // inventory is left to vanilla.
                    if (!fromPanel && !__instance.m_dragInventory.ContainsItem(dragged))
                    {
                        return true;
                    }

                    // fromPanel lets DropOnPanel tell a move within the panel from a deposit from
                    // the player's inventory.
                    return Handle(__instance, panel, player => panel.DropOnPanel(player, dragged, amount, fromPanel, pos));
                }

                // A drop on any other grid is handled here only when the drag came from the panel.
                if (!FromPanel(__instance, panel))
                {
                    return true;
                }

                return Handle(__instance, panel, player => panel.DropOnInventory(player, dragged, amount, pos));
            }

            // A click on an empty slot with nothing dragged stays with vanilla.
            if (item == null)
            {
                return true;
            }

            switch (mod)
            {
                case InventoryGrid.Modifier.Split:
                    // PickUp's own return value goes back to Harmony, so on the panel grid the
                    // panel decides whether vanilla also runs; true asks for a split pickup.
                    return panelGrid ? panel.PickUp(__instance, item, true) : true;
                case InventoryGrid.Modifier.Move:
                    // On the panel grid the item moves to the inventory; from any other grid it
                    // moves into the panel, except quest items, whose true result short-circuits
                    // to vanilla.
                    return panelGrid
                        ? Handle(__instance, panel, player => panel.MoveToInventory(player, item))
                        : item.m_shared.m_questItem || Handle(__instance, panel, player => panel.MoveToPanel(player, item));
                case InventoryGrid.Modifier.Drop:
                    if (!panelGrid)
                    {
                        return true;
                    }

                    // Only items on the panel grid are dropped by the panel; other grids keep
                    // vanilla's drop.
                    return Handle(__instance, panel, _ => panel.DropOutside(item));
                case InventoryGrid.Modifier.Select:
                    // false asks PickUp for a whole-stack pickup.
                    return panelGrid ? panel.PickUp(__instance, item, false) : true;
                default:
                    return true;
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
    private static class OnRightClickItem
    {
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
        {
            if (CancelStale(__instance, grid))
            {
                return false;
            }

            IContainerPanel panel = Active(__instance);
            // Right clicks are taken only on the panel grid and only on an item.
            if (panel == null || grid != __instance.m_containerGrid || item == null)
            {
                return true;
            }

            return Handle(__instance, panel, player => panel.RightClick(player, item));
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

            IContainerPanel panel = Active(__instance);
            // Only a drag that started in the panel is dropped by the panel; any other drag falls
            // to vanilla.
            if (panel == null || __instance.m_dragGo == null || !FromPanel(__instance, panel))
            {
                return true;
            }

            ItemDrop.ItemData dragged = __instance.m_dragItem;
            return Handle(__instance, panel, _ => panel.DropOutside(dragged));
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTakeAll))]
    private static class OnTakeAll
    {
        private static bool Prefix(InventoryGui __instance)
        {
            IContainerPanel panel = Active(__instance);
            // Vanilla's take-all runs only when there is no panel, no local player, or a
            // teleporting player; otherwise Handle's false skips it.
            return panel == null || Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting()
                || Handle(__instance, panel, panel.TakeAll);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnStackAll))]
    private static class OnStackAll
    {
        private static bool Prefix(InventoryGui __instance)
        {
            // Stack-all is blocked entirely while a panel is active.
            return Active(__instance) == null;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
    private static class UpdateContainer
    {
        private static bool Prefix(InventoryGui __instance, Player player)
        {
            // Members that are gone close first.
            foreach (IContainerPanel candidate in ContainerPanels.All)
            {
                // Gone panels close before Active is read, so a gone panel is never drawn this
                // update.
                if (candidate.IsGone)
                {
                    candidate.Close();
                }
            }

            IContainerPanel panel = Active(__instance);
            // With the inventory screen hidden, vanilla's own update runs.
            if (panel == null || !InventoryGui.IsVisible())
            {
                return true;
            }

            try
            {
                // A false from Update hands this frame back to vanilla's container update.
                if (!panel.Update(player, __instance))
                {
                    return true;
                }

                __instance.m_container.gameObject.SetActive(true);
                // Passing the current drag item lets the grid draw the panel's contents alongside
                // the item being dragged.
                __instance.m_containerGrid.UpdateInventory(panel.Contents, null, __instance.m_dragItem);
                panel.Decorate(__instance);
                // The view is reset only on the first update after opening, then the flag is
                // cleared so later updates keep the scroll position.
                if (__instance.m_firstContainerUpdate)
                {
                    __instance.m_containerGrid.ResetView();
                    __instance.m_firstContainerUpdate = false;
                }

                return false;
            }
            catch (Exception error)
            {
                // A panel that throws must not leave the next rebuild throwing as well. Close it
                // and let vanilla keep the surface alive.
                ChestNetworkPlugin.Log.LogError($"{panel.Name} failed: {error}");
                panel.Close();
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.IsContainerOpen))]
    private static class IsContainerOpen
    {
        private static void Postfix(InventoryGui __instance, ref bool __result)
        {
            // Any caller asking whether a container is open also gets true while a panel is
            // active; != binds before |, so this ORs in a boolean.
            __result = __result | Active(__instance) != null;
        }
    }

    /// <summary>
    /// Every member closes, because "panel open" and "the game's container slot open" stop meaning
    /// the same thing the moment the slot can host more than one board.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    private static class Hide
    {
        private static void Postfix()
        {
            // Hiding the inventory closes all panels, not just the active one.
            ContainerPanels.CloseAll();
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.CloseContainer))]
    private static class CloseContainer
    {
        private static void Postfix()
        {
            // Closing the container slot likewise closes every panel.
            ContainerPanels.CloseAll();
        }
    }
}
