/*
 * Keeps a fixed set of ideology precepts out of the list shown while an ideology is built or
 * edited. A Harmony prefix runs before the game's CanListPrecept check. For each blocked pair of
 * issue defName and precept defName, it writes a rejecting AcceptanceReport and returns false, so
 * the game's own check never runs and the player sees the reason text. Any precept that matches no
 * pair returns true and falls through to the game's normal rules.
 */
using RimWorld;
using Verse;
using HarmonyLib;

namespace DK_Patches
{
    /// <summary>
    /// Harmony finds the target method by this name string, so it must match the game's method name
    /// exactly.
    /// </summary>
    [HarmonyPatch(typeof(IdeoUIUtility), "CanListPrecept")]
    public static class Patch_FilterResearchPrecepts
    {
        /// <summary>
        /// Parameter names must match those of CanListPrecept for Harmony to fill them. __result is
        /// the value the caller receives when this prefix returns false.
        /// </summary>
        static bool Prefix(PreceptDef precept, Ideo ideo, IdeoEditMode editMode, ref AcceptanceReport __result)
        {
            // Both the issue and the precept name must match. If precept.issue is null, ?. yields
            // null, which never equals a string, so precepts without an issue always pass every
            // check here. A precept under the Research issue with any defName other than these two
            // also passes.
            if (precept.issue?.defName == "Research" && (precept.defName == "Research_Fast" || precept.defName == "Research_VeryFast"))
            {
                // This text becomes the reason the game shows for refusing the precept.
                __result = new AcceptanceReport("This research speed is not permitted on this server. Nice try bucko! ^-^");
                return false; // Skip original method
            }
            // Every later block follows the same shape: one issue, the banned option or options
            // within it, and the shared refusal text. Adding a ban means adding another block like
            // this before the final return.
            if (precept.issue?.defName == "VVE_VehicleRepairs" && precept.defName == "VVE_VehicleRepairs_Fast")
            {
                __result = new AcceptanceReport("Disabled on this server, unbalanced ^-^");
                return false;
            }
            if (precept.issue?.defName == "VVE_Acceleration" && precept.defName == "VVE_Acceleration_High")
            {
                __result = new AcceptanceReport("Disabled on this server, unbalanced ^-^");
                return false;
            }
            if (precept.issue?.defName == "VVE_FuelEfficiency" && precept.defName == "VVE_FuelEfficiency_Efficient")
            {
                __result = new AcceptanceReport("Disabled on this server, unbalanced ^-^");
                return false;
            }
            if (precept.issue?.defName == "VVE_MaxSpeed" && precept.defName == "VVE_MaxSpeed_Increased")
            {
                __result = new AcceptanceReport("Disabled on this server, unbalanced ^-^");
                return false;
            }
            if (precept.issue?.defName == "VME_BookWritingSpeed" && precept.defName == "VME_BookWritingSpeed_Increased")
            {
                __result = new AcceptanceReport("Disabled on this server, unbalanced ^-^");
                return false;
            }
            if (precept.issue?.defName == "VME_FishingYield" && precept.defName == "VME_Fishing_Adept")
            {
                __result = new AcceptanceReport("Disabled on this server, unbalanced ^-^");
                return false;
            }
            if (precept.issue?.defName == "VME_PsyfocusGain" && precept.defName == "VME_PsyfocusGain_Doubled")
            {
                __result = new AcceptanceReport("Disabled on this server, unbalanced ^-^");
                return false;
            }
            if (precept.issue?.defName == "VME_PermitHonorCost" && precept.defName == "VME_PermitHonorCost_Halved")
            {
                __result = new AcceptanceReport("Disabled on this server, unbalanced ^-^");
                return false;
            }
            if (precept.issue?.defName == "VME_PermitCooldown" && precept.defName == "VME_PermitCooldown_Lowered")
            {
                __result = new AcceptanceReport("Disabled on this server, unbalanced ^-^");
                return false;
            }
            if (precept.issue?.defName == "VME_Mood" && precept.defName == "VME_Mood_HighExpectations")
            {
                __result = new AcceptanceReport("Disabled on this server, unbalanced ^-^");
                return false;
            }
            // Two options of the same issue are blocked here, joined with ||. Any other option of
            // VME_DumbLabor is still allowed.
            if (precept.issue?.defName == "VME_DumbLabor" && (precept.defName == "VME_DumbLabor_Liked" || precept.defName == "VME_DumbLabor_Exalted"))
            {
                __result = new AcceptanceReport("Disabled on this server, unbalanced ^-^");
                return false;
            }
            if (precept.issue?.defName == "VME_TaintedApparel" && precept.defName == "VME_TaintedApparel_DontCare")
            {
                __result = new AcceptanceReport("Disabled on this server, unbalanced ^-^");
                return false;
            }
            if (precept.issue?.defName == "VME_AutomationEfficiency" && precept.defName == "VME_AutomationEfficiency_Increased")
            {
                __result = new AcceptanceReport("Disabled on this server, unbalanced ^-^");
                return false;
            }
            if (precept.issue?.defName == "VME_BookReadingSpeed" && precept.defName == "VME_BookReadingSpeed_Increased")
            {
                __result = new AcceptanceReport("Disabled on this server, unbalanced ^-^");
                return false;
            }
            if (precept.issue?.defName == "VME_CraftingQuality" && precept.defName == "VME_CraftingQuality_Increased")
            {
                __result = new AcceptanceReport("Disabled on this server, unbalanced ^-^");
                return false;
            }
            if (precept.issue?.defName == "VME_Expectations" && precept.defName == "VME_Expectations_Low")
            {
                __result = new AcceptanceReport("Disabled on this server, unbalanced ^-^");
                return false;
            }
            if (precept.issue?.defName == "VME_Immunity" && precept.defName == "VME_Immunity_Enhanced")
            {
                __result = new AcceptanceReport("Disabled on this server, unbalanced ^-^");
                return false;
            }
            if (precept.issue?.defName == "VME_TradingPrice" && precept.defName == "VME_TradingPrice_Improved")
            {
                __result = new AcceptanceReport("Disabled on this server, unbalanced ^-^");
                return false;
            }
            if (precept.issue?.defName == "VME_WoodcuttingYield" && precept.defName == "VME_WoodcuttingYield_High")
            {
                __result = new AcceptanceReport("Disabled on this server, unbalanced ^-^");
                return false;
            }
            // Reached only when no block matched. Returning true lets Harmony run the original, so
            // the game's own rules still decide.
            return true;
        }
    }
}
