/*
 * Keeps the Options window out of its mod-options category and, at the main menu, draws a server
 * whitelist panel beside it. The prefix on DoWindowContents switches a mod-options view back to
 * General and posts a rejection message at most once per opening. The postfix draws the panel when
 * the mod-options category is showing at ProgramState.Entry. A PreOpen patch clears the message
 * flag each time Options opens.
 */
using System;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace DK_Patches
{
    [HarmonyPatch(typeof(Dialog_Options), "DoWindowContents")]
    public static class Patch_Options_TabAwarePopouts
    {
        private static readonly int WhitelistWinId = 61940217; // stable ID
        private const float WhitelistW = 420f;
        private const float WhitelistH = 540f;

        /// <summary>
        /// Static, so it is shared across all Options windows. ResetBlockedFlag clears it from the
        /// PreOpen patch below.
        /// </summary>
        private static bool _blockedThisOpen;

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Dialog_Options __instance)
        {
            // Exceptions are logged and swallowed, so a failure here never stops the Options
            // window from drawing.
            try
            {
                if (Current.ProgramState != ProgramState.Playing) return;
                // If user navigates INTO mod options, bounce back and show message once.
                if (!OptionsTabHelper.IsModOptions(__instance))
                    return;

                OptionsTabHelper.ForceGeneral(__instance);

                // Only message once per open
                if (!_blockedThisOpen)
                {
                    _blockedThisOpen = true;
                    Messages.Message(
                        "Mod options are disabled while in-game on this server.\nExit to main menu if you need to edit them.",
                        MessageTypeDefOf.RejectInput,
                        historical: false
                    );
                    DKLog.Write("Blocked Mod Options category while in-game; forced back to General.");
                }
            }
            catch (Exception ex)
            {
                DKLog.Write("Patch_Options_TabAwarePopouts Prefix exception: " + ex);
            }
        }

        [HarmonyPostfix]
        private static void Postfix(Dialog_Options __instance, Rect inRect)
        {
            try
            {
                // Ignore if we’re not in main menu
                if (Current.ProgramState != ProgramState.Entry)
                    return;

                // Only draw into the Mod Options category
                if (OptionsTabHelper.IsModOptions(__instance))
                {
                    DrawWhitelistPopout(__instance);
                }
            }
            catch (Exception ex)
            {
                DKLog.Write("Patch_Options_TabAwarePopouts Postfix exception: " + ex);
            }
        }

        public static void ResetBlockedFlag() => _blockedThisOpen = false;

        private static void DrawWhitelistPopout(Dialog_Options options)
        {
            // Anchor next to the Options window (wherever it is on screen)
            Rect a = options.windowRect;

            // Prefers a spot 10 px right of Options but never past the screen edge. With a
            // 1920-wide screen and Options ending at 1700, min(1710, 1490) puts the panel at 1490,
            // overlapping the window.
            float x = Mathf.Min(a.xMax + 10f, UI.screenWidth - WhitelistW - 10f);
            // Starts 36 px below the top of Options and is clamped so the 540-high panel keeps a
            // 10 px margin at the top and bottom.
            float y = Mathf.Clamp(a.yMin + 36f, 10f, UI.screenHeight - WhitelistH - 10f);

            Rect r = new Rect(x, y, WhitelistW, WhitelistH);

            // Kick off the server whitelist load once.
            Patch_ModWhitelistPanel_UI.EnsureLoadedAsyncOnce();

            // Called on every DoWindowContents pass, and the fixed ID makes each call address the
            // same window.
            Find.WindowStack.ImmediateWindow(
                WhitelistWinId,
                r,
                WindowLayer.Dialog,
                delegate { Patch_ModWhitelistPanel_UI.DrawPanelContents(r); },
                true,
                false,
                0.35f,
                null,
                false
            );
        }
    }

    // Reset “blocked this open” flag each time Options is opened
    [HarmonyPatch(typeof(Window), nameof(Window.PreOpen))]
    public static class Patch_ResetBlockedFlag_OnOptionsOpen
    {
        private static void Prefix(Window __instance)
        {
            if (__instance is Dialog_Options)
                Patch_Options_TabAwarePopouts.ResetBlockedFlag();
        }
    }
}
