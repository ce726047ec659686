/*
 * Hooks the main-menu root and the Options window to decide when RemoteSyncRunner syncs: once when
 * a menu instance first updates, and again each time Options closes, both only with enableAutoSync
 * on. Root_Entry.Start and the opening of Options clear the flags that guard against repeats.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using RimWorld;
using Verse;

namespace DK_Patches
{
    [HarmonyPatch(typeof(Root_Entry), "Update")]
    public static class Patch_SyncOnMenuActive
    {
        private static bool didMenuSync = false;

        /// <summary>
        /// Runs every menu frame. didMenuSync is set only when auto-sync is on, so turning the
        /// setting on later still triggers a sync in the same menu.
        /// </summary>
        private static void Prefix()
        {
            if (didMenuSync)
                return;
            if (!RemoteSyncMod.Settings.enableAutoSync) return;

            didMenuSync = true;
            DKLog.Write("Main menu active — syncing now.");
            RemoteSyncRunner.TrySyncOncePerFlow();
        }

        // Reset when menu is recreated (returning from game / restart flows)
        [HarmonyPatch(typeof(Root_Entry), "Start")]
        public static class ResetMenuFlag
        {
            private static void Postfix()
            {
                Patch_SyncOnMenuActive.didMenuSync = false;
                RemoteSyncRunner.ResetFlowFlag();
                Patch_ModWhitelistPanel_UI.ResetForNewMenu();
                DKLog.Write("Main menu created — flags reset.");
            }
        }
    }

    [HarmonyPatch(typeof(Window), nameof(Window.PreOpen))]
    [HarmonyPriority(Priority.First)]
    public static class Patch_ResetOnOptionsOpen
    {
        /// <summary>
        /// Window.PreOpen is patched for every window, so the type test limits this to Options.
        /// </summary>
        private static void Prefix(Window __instance)
        {
            if (__instance is Dialog_Options)
            {
                RemoteSyncRunner.ResetFlowFlag();
                DKLog.Write("Options opened — flow flag reset.");
            }
        }
    }

    [HarmonyPatch(typeof(Window), nameof(Window.PostClose))]
    public static class Patch_SyncAfterOptionsClose
    {
        private static void Postfix(Window __instance)
        {
            if (!RemoteSyncMod.Settings.enableAutoSync) return;
            // The flow flag is cleared first so that TrySyncOncePerFlow queues a run even if a
            // sync already happened in this flow.
            if (__instance is Dialog_Options)
            {
                DKLog.Write("Options closed — syncing now.");
                RemoteSyncRunner.ResetFlowFlag();
                RemoteSyncRunner.TrySyncOncePerFlow();
            }
        }
    }
}
