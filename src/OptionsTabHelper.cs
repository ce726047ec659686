/*
 * Reads and sets which category the options dialog shows, through reflection on its private
 * fields. Field lookups walk the dialog's type hierarchy and are cached in static fields after the
 * first hit. Category matching accepts either a defName or a substring of the label, and setting a
 * category also clears the selected mod.
 */
using System;                 // for StringComparison
using HarmonyLib;
using RimWorld;              
using Verse;                
using System.Reflection;     
using System.Linq;

namespace DK_Patches
{
    internal static class OptionsTabHelper
    {
        // Cache reflection hits
        private static FieldInfo _selectedCategoryField;
        /// <summary>
        /// Like the category field, a failed lookup is not cached, so it is retried on every later
        /// call.
        /// </summary>
        private static FieldInfo _selectedModField;

        private static FieldInfo FindFieldInTypeHierarchy(System.Type t, string name)
        {
            // Walks base types because GetField with NonPublic does not return private fields
            // declared on a base class.
            for (; t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                if (f != null) return f;
            }
            return null;
        }

        static FieldInfo SelectedCategoryField(Dialog_Options dlg)
        {
            if (_selectedCategoryField != null) return _selectedCategoryField;
            // A null dialog returns before anything is cached, leaving the next call free to look
            // the field up.
            if (dlg == null) return null;

            _selectedCategoryField =
                FindFieldInTypeHierarchy(dlg.GetType(), "selectedCategory") ??
                FindFieldInTypeHierarchy(typeof(Dialog_Options), "selectedCategory");
            return _selectedCategoryField;
        }

        static FieldInfo SelectedModField(Dialog_Options dlg)
        {
            if (_selectedModField != null) return _selectedModField;
            if (dlg == null) return null;

            _selectedModField =
                FindFieldInTypeHierarchy(dlg.GetType(), "selectedMod") ??
                FindFieldInTypeHierarchy(typeof(Dialog_Options), "selectedMod");
            return _selectedModField;
        }

        public static OptionCategoryDef CurrentCategory(Dialog_Options dlg)
        {
            var f = SelectedCategoryField(dlg);
            // Returns null when no field was found or it holds something other than an
            // OptionCategoryDef.
            return f?.GetValue(dlg) as OptionCategoryDef;
        }

        // Success = show tip in General
        public static bool IsGeneral(Dialog_Options dlg)
        {
            var cat = CurrentCategory(dlg);
            if (cat == null) return false;

            if (string.Equals(cat.defName, "General", StringComparison.OrdinalIgnoreCase))
                return true;

            // Any label containing General in any case also counts, so "general settings" matches.
            if (!string.IsNullOrEmpty(cat.label) &&
                cat.label.IndexOf("General", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            return false;
        }

        // Success = show tip in Mod Options
        public static bool IsModOptions(Dialog_Options dlg)
        {
            var cat = CurrentCategory(dlg);
            if (cat == null) return false;

            if (string.Equals(cat.defName, "ModOptions", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(cat.defName, "Mods", StringComparison.OrdinalIgnoreCase))       return true;

            // The label test is broad: any label containing Mod in any case, such as "Mod
            // Settings", counts as mod options.
            if (!string.IsNullOrEmpty(cat.label) &&
                cat.label.IndexOf("Mod", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            return false;
        }

        // (Optional helpers if you ever want the popup to force tabs)
        public static void ForceGeneral(Dialog_Options dlg) => SetCategory(dlg, "General", "General");
        public static void ForceModOptions(Dialog_Options dlg) => SetCategory(dlg, "ModOptions", "Mod");

        static void SetCategory(Dialog_Options dlg, string defNameHint, string labelContains)
        {
            if (dlg == null) return;
            var f = SelectedCategoryField(dlg);
            if (f == null) return;

            // Looks up by defName first, then takes the first loaded category whose label contains
            // the hint text; if both fail the dialog is left unchanged.
            var cat = DefDatabase<OptionCategoryDef>.GetNamedSilentFail(defNameHint)
                      ?? DefDatabase<OptionCategoryDef>.AllDefsListForReading.FirstOrDefault(
                            d => !string.IsNullOrEmpty(d.label) &&
                                 d.label.IndexOf(labelContains, StringComparison.OrdinalIgnoreCase) >= 0);

            if (cat == null) return;
            f.SetValue(dlg, cat);

            // If you set ModOptions, drop selected mod so we don't render a mod page
            var fMod = SelectedModField(dlg);
            // Runs for either category, so forcing General also clears the selected mod.
            fMod?.SetValue(dlg, null);
        }
    }
}
