/*
 * While the General tab of the options dialog is drawn, shows a small floating panel beside it
 * with the autosave interval from preferences. The panel is an immediate window redrawn under one
 * fixed ID each frame, and a reflection helper can instead read the interval in ticks from the
 * running autosaver.
 */
using System;
using System.Linq;
using System.Reflection;
using RimWorld;
using UnityEngine;
using Verse;
using DK_Patches.Helpers;
using Newtonsoft.Json;

namespace DK_Patches
{
    [HarmonyLib.HarmonyPatch(typeof(Dialog_Options), "DoWindowContents")]
    public static class Patch_Options_AutosaveTooltip
    {
        static readonly int InfoWinId = 52349871; // unique-ish ID
        const float W = 270f;
        const float H = 74f;

        static void Postfix(Dialog_Options __instance, Rect inRect)
{
    if (!OptionsTabHelper.IsGeneral(__instance)) return; // hide unless General

    Rect parent = __instance.windowRect;

    // Position: to the right of Options
    float x = Mathf.Min(parent.xMax + 10f, Verse.UI.screenWidth  - W - 10f);
    float y = Mathf.Clamp(parent.yMin + 36f, 10f, Verse.UI.screenHeight - H - 10f);
    Rect popupRect = new Rect(x, y, W, H);

    Find.WindowStack.ImmediateWindow(InfoWinId, popupRect, WindowLayer.Dialog, () =>
    {
        var r = new Rect(6f, 6f, popupRect.width - 12f, popupRect.height - 12f);

        Widgets.Label(new Rect(r.x, r.y, r.width, 22f), "Autosave Status:~                             ^-^");
        var days = Prefs.AutosaveIntervalDays;

        GUI.color = new Color(0.4f, 1f, 1f);
        // Format 0.## drops trailing zeros, so 2 shows as 2 and 1.5 as 1.5.
        Widgets.Label(new Rect(r.x, r.y + 22f, r.width, 22f), $"Active autosave interval: {days:0.##} day(s)");
        GUI.color = Color.white;
    }, true, false, 0.35f);
}


        // Read the runtime autosave interval (days) from Autosaver via reflection
        static float GetActiveAutosaveDays()
        {
            var autosaver = Current.Game?.autosaver;
            if (autosaver == null) return Prefs.AutosaveIntervalDays;

            var t = autosaver.GetType();

            // Try ticks property
            var pTicks = t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                          .FirstOrDefault(p => p.PropertyType == typeof(int) && p.GetMethod != null &&
                                               p.Name.IndexOf("AutosaveIntervalTicks", StringComparison.OrdinalIgnoreCase) >= 0);
            // Example: 30000 ticks gives 0.5 days; without a game or such a property, preferences
            // are returned.
            if (pTicks != null)
            {
                int ticks = (int)pTicks.GetValue(autosaver, null);
                return (float)ticks / GenDate.TicksPerDay;
            }

            return Prefs.AutosaveIntervalDays;
        }
    }
}
