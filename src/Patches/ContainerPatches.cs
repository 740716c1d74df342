/*
 * Three Harmony hooks hand game events to ChestLoot: a postfix after a container gets its default
 * items, a first-priority prefix when a player asks to open one, and a postfix when a network
 * session starts. Both container hooks catch and log every exception, so a failed bonus roll never
 * breaks the game's own fill or open handling.
 */
using Gravegoods.Loot;
using HarmonyLib;
using UnityEngine;

namespace Gravegoods.Patches
{
    /// <summary>
    /// Rolls bonus loot once a container has received its default items.
    /// </summary>
    [HarmonyPatch(typeof(Container), "AddDefaultItems")]
    internal static class AddDefaultItemsPatch
    {
        private static void Postfix(Container __instance)
        {
            try
            {
                ChestLoot.OnDefaultItemsAdded(__instance);
            }
            catch (System.Exception e)
            {
                GravegoodsPlugin.LogError($"Bonus roll failed on {__instance?.name}: {e}");
            }
        }
    }

    /// <summary>
    /// Rolls bonus loot for chests that were filled earlier, when a player with
    /// access asks to open them and legacy rolling is enabled.
    /// </summary>
    [HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
    internal static class RequestOpenPatch
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Container __instance, long playerID)
        {
            try
            {
                // A request from a player without access gets no roll, so a refused open never
                // marks the chest as rolled.
                if (!__instance.CheckAccess(playerID))
                    return;

                ChestLoot.OnOpenRequested(__instance);
            }
            catch (System.Exception e)
            {
                GravegoodsPlugin.LogError($"Legacy roll failed on {__instance?.name}: {e}");
            }
        }
    }

    /// <summary>
    /// Drops deferred containers and waits for the server's loot tables at session start.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class SessionStartPatch
    {
        private static void Postfix()
        {
            // Cleared before waiting resumes, so containers from a previous session are never
            // rolled when the new session's tables arrive.
            ChestLoot.ClearPending();
            LootTables.BeginWaitingForServer();
        }
    }
}
