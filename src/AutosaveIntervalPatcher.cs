/*
 * In permadeath games, makes the game's autosave interval getter report the interval the player
 * chose in preferences. At startup a static constructor searches Autosaver by reflection for a
 * float days property and an int ticks property whose names contain the expected text, and
 * attaches a Harmony postfix to each getter it finds. Only when neither property exists does it
 * patch the first method whose name and return type fit. The postfixes read
 * Prefs.AutosaveIntervalDays on every call, overwrite __result when it differs, and share one flag
 * so only the first override is logged.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;              
using Verse;                   
using RimWorld;                
using UnityEngine;             

namespace DK_Patches
{
    [StaticConstructorOnStartup]
    public static class AutosaveIntervalPatcher
    {
        static readonly Harmony harmony;
        /// <summary>
        /// Shared by both postfixes; set after the first message and never cleared, so later
        /// overrides in the same session are not logged.
        /// </summary>
        static bool logged;

        static AutosaveIntervalPatcher()
        {
            harmony = new Harmony("com.zelora.autosave.override");

            try
            {
                var autosaverType = typeof(Autosaver);

                // --- Try days property on Autosaver ---
                var pDays = autosaverType
                    .GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(p => p.PropertyType == typeof(float)
                                      && p.GetMethod != null
                                      && p.Name.IndexOf("AutosaveIntervalDays", StringComparison.OrdinalIgnoreCase) >= 0);

                // Either search may find nothing; each patch is applied on its own, so both
                // getters can end up patched.
                if (pDays?.GetMethod != null)
                {
                    harmony.Patch(pDays.GetMethod, postfix: new HarmonyMethod(typeof(AutosaveIntervalPatcher), nameof(PostfixDays)));
                }

                // --- Try ticks property on Autosaver ---
                var pTicks = autosaverType
                    .GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(p => p.PropertyType == typeof(int)
                                      && p.GetMethod != null
                                      && p.Name.IndexOf("AutosaveIntervalTicks", StringComparison.OrdinalIgnoreCase) >= 0);

                if (pTicks?.GetMethod != null)
                {
                    harmony.Patch(pTicks.GetMethod, postfix: new HarmonyMethod(typeof(AutosaveIntervalPatcher), nameof(PostfixTicks)));
                }

                // --- Fallback: generic property/method finder ---
                if (pDays == null && pTicks == null)
                {
                    // This search covers property getters and ordinary methods alike, and takes
                    // the first match in reflection order.
                    var generic = autosaverType
                        .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .FirstOrDefault(m => (m.ReturnType == typeof(float) || m.ReturnType == typeof(int))
                                          && m.Name.IndexOf("AutosaveInterval", StringComparison.OrdinalIgnoreCase) >= 0);

                    if (generic != null)
                    {
                        // An int return is treated as ticks and anything else, which here can only
                        // be float, as days.
                        var post = generic.ReturnType == typeof(int)
                            ? new HarmonyMethod(typeof(AutosaveIntervalPatcher), nameof(PostfixTicks))
                            : new HarmonyMethod(typeof(AutosaveIntervalPatcher), nameof(PostfixDays));

                        harmony.Patch(generic, postfix: post);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error($"[ALVITIA Patches] Autosave patch bootstrap failed: {e}");
            }
        }

        // Expect float days
        public static void PostfixDays(ref float __result)
        {
            try
            {
                // Outside permadeath, or before a game exists, the game's own value passes through
                // untouched.
                if (Current.Game?.Info?.permadeathMode == true)
                {
                    float days = Prefs.AutosaveIntervalDays;
                    // Approximately avoids rewriting and logging when the two floats differ only
                    // by rounding noise.
                    if (!Mathf.Approximately(__result, days))
                    {
                        __result = days;
                        LogOnce($"Forcing autosave interval (days) to {days} in permadeath.");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error($"[ALVITIA Patches] PostfixDays error: {e}");
            }
        }

        // Expect ticks (int) if the game reports AutosaveIntervalTicks
        public static void PostfixTicks(ref int __result)
        {
            try
            {
                if (Current.Game?.Info?.permadeathMode == true)
                {
                    float days = Prefs.AutosaveIntervalDays; // user-chosen days
                    // Worked example: 0.5 days becomes 30000 ticks and 1.25 days becomes 75000.
                    int target = Mathf.RoundToInt(days * GenDate.TicksPerDay);
                    if (__result != target)
                    {
                        __result = target;
                        LogOnce($"Forcing autosave interval (ticks) to {target} ({days} days) in permadeath.");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error($"[ALVITIA Patches] PostfixTicks error: {e}");
            }
        }

        static void LogOnce(string msg)
        {
            if (logged) return;
            Log.Message("[ALVITIA Patches] " + msg);
            logged = true;
        }
    }
}
