/*
 * Removes a fixed set of vehicle research projects from the research database at startup, and
 * destroys things with any of a fixed set of wreck defNames on maps. The wreck cleanup runs
 * through the shared CleanseMap in three places: when the game component finishes init, after a
 * save loads, and after each newly generated map once the current long event ends.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;

namespace DK_Patches
{
    [StaticConstructorOnStartup]
    public static class RemoveTier3Techs
    {
        static RemoveTier3Techs()
        {
            // List of tech/project defNames to remove (robust against base RimWorld classes/defs being renamed/removed)
            string[] techsToRemove = new string[]
            {
                "VVE_BattleTanks",
                "VVE_LightArmoredVehicles",
                "VVE_SelfpropelledArtillery",
                "VVE_RocketArtillery",
                "VVE_SiegePods"
            };

            foreach (string defName in techsToRemove)
            {
                // GetNamedSilentFail returns null for a name that is not loaded, so projects from
                // absent mods are skipped without an error.
                var tech = DefDatabase<ResearchProjectDef>.GetNamedSilentFail(defName);
                if (tech != null)
                {
                    // The def is removed from the list returned by AllDefsListForReading. Nothing
                    // else in this code touches other references to it.
                    DefDatabase<ResearchProjectDef>.AllDefsListForReading.Remove(tech);
                }
            }
        }
    }

    public class RemoveTier3Wrecks : GameComponent
    {
        internal static void CleanseMap(Map map)
        {
            // SAFE COLLECT (do NOT modify map.listerThings.AllThings while enumerating it)
            var bad = map.listerThings.AllThings
                .Where(thing => bannedWrecks.Contains(thing.def.defName))
                .ToList();

            foreach (var thing in bad)
            {
                Log.Warning($"[DKPatches] Removing banned wreck: {thing.def.defName} at {thing.Position}");
                thing.Destroy(DestroyMode.Vanish);
            }
        }

        /// <summary>
        /// Matching uses the default comparer, so a defName must match exactly, including case.
        /// </summary>
        internal static readonly HashSet<string> bannedWrecks = new HashSet<string>
        {
            // === Vanilla Vehicle Expanded – Boxy Tanks ===
            "VVE_BattleTankWreck",
            "VVE_LightArmoredVehicleWreck",
            "VVE_ArtilleryWreck",
            "VVE_InfantryFightingVehicleWreck",
            "VVE_RocketArtilleryWreck",
            "VVE_SiegePodWreck"
        };

        /// <summary>
        /// A constructor that takes a Game is what the game uses to create the component. It needs
        /// no state.
        /// </summary>
        public RemoveTier3Wrecks(Game game) { }

        public override void FinalizeInit()
        {
            base.FinalizeInit();
            CleanseAllMaps();
        }

        public override void LoadedGame()
        {
            base.LoadedGame();
            CleanseAllMaps();
        }

        private void CleanseAllMaps()
        {
            foreach (var map in Find.Maps)
            {
                CleanseMap(map);
            }
        }
    }

    [HarmonyPatch(typeof(MapGenerator), "GenerateMap")]
    public static class RemoveTier3Wrecks_MapGenPatch
    {
        static void Postfix(Map __result)
        {
            if (__result == null) return;

            // The cleanse is deferred with ExecuteWhenFinished, so it runs after the current long
            // event rather than straight after GenerateMap returns.
            LongEventHandler.ExecuteWhenFinished(() =>
            {
                RemoveTier3Wrecks.CleanseMap(__result);
            });
        }
    }
}
