/*
 * Holds the remote-sync settings, draws their panel in the mod settings list, applies all Harmony
 * patches at startup and keeps the mod options tab closed during play. RemoteSyncMod loads the
 * saved settings into a static field when the game constructs the mod. The settings window edits
 * that same object, so other code reads changes straight from RemoteSyncMod.Settings. The Sync now
 * button hands work to RemoteSyncRunner.QueueSync and writes to both the game log and DKLog.
 */
using System;
using Verse;
using UnityEngine;

namespace DK_Patches
{
    public class RemoteSyncSettings : ModSettings
    {
        public bool enableAutoSync = true;

        public string payloadZipUrl = "https://sync.example/Launcher/Configs/Config.zip";
        public string whitelistZipUrl = "https://sync.example/Launcher/Configs/Whitelist.zip";

        public override void ExposeData()
        {
            // The third argument is the default used when the key is missing from the saved file.
            // For the URLs, the field's current initializer value serves as that default.
            Scribe_Values.Look(ref enableAutoSync, "enableAutoSync", true);
            Scribe_Values.Look(ref payloadZipUrl, "payloadZipUrl", payloadZipUrl);
            Scribe_Values.Look(ref whitelistZipUrl, "whitelistZipUrl", whitelistZipUrl);
        }
    }

    public class RemoteSyncMod : Mod
    {
        public static RemoteSyncSettings Settings;

        public RemoteSyncMod(ModContentPack content) : base(content)
        {
            // GetSettings loads the saved values into an instance tied to this mod. Keeping it in
            // a static field lets other code reach it.
            Settings = GetSettings<RemoteSyncSettings>();
        }

        public override string SettingsCategory() => "Mod Config Sync (Remote)";

        public override void DoSettingsWindowContents(Rect inRect)
        {
            var listing = new Listing_Standard();
            listing.Begin(inRect);

            listing.CheckboxLabeled("Auto-sync in main menu", ref Settings.enableAutoSync);
            listing.Gap(12f);

            listing.Label("Payload ZIP URL:");
            // The ?? "" hands TextEntry an empty string instead of null when a saved value is
            // missing.
            Settings.payloadZipUrl = listing.TextEntry(Settings.payloadZipUrl ?? "");
            listing.Gap(12f);

            listing.Label("Whitelist ZIP URL:");
            Settings.whitelistZipUrl = listing.TextEntry(Settings.whitelistZipUrl ?? "");
            listing.Gap(12f);

            if (listing.ButtonText("Sync now"))
            {
                Log.Message("[ALVITIA Patches] ConfigSyncRemote - Manual sync requested.");
                DKLog.Write("Manual sync requested.");
                RemoteSyncRunner.QueueSync();
            }

            listing.End();
        }
    }

    [StaticConstructorOnStartup]
    public static class Bootstrap
    {
        static Bootstrap()
        {
            try
            {
                var harmony = new HarmonyLib.Harmony("com.example.modconfigsync.remote");
                // Applies every Harmony patch class in this assembly, including the precept,
                // xenotype and options patches. If this throws, none of them take effect.
                harmony.PatchAll(); // Auto-registers all [HarmonyPatch]-annotated patches
                Log.Message("[ALVITIA Patches] ConfigSyncRemote Loaded."); // Startup log
            }
            catch (System.Exception ex)
            {
                Log.Error("[ALVITIA Patches] ConfigSyncRemote - Harmony bootstrap failed: " + ex);
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(RimWorld.Dialog_Options), "DoWindowContents")]
    public static class Patch_BlockModOptionsTab
    {
        private static bool warned = false;

        /// <summary>
        /// Runs before every draw of the options dialog. Outside play it does nothing, so mod
        /// options stay usable from the main menu.
        /// </summary>
        private static void Prefix(RimWorld.Dialog_Options __instance)
        {
            if (Current.ProgramState != ProgramState.Playing) return;
            if (!OptionsTabHelper.IsModOptions(__instance)) return;

            // selectedCategory is private, so it is reached by reflection. If the field isn't
            // found, field is null and the switch is skipped.
            var field = typeof(RimWorld.Dialog_Options)
                .GetField("selectedCategory",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

            // Forces the dialog back to the General category on every draw, so the mod options tab
            // can't stay selected.
            field?.SetValue(__instance,
                DefDatabase<Verse.OptionCategoryDef>.GetNamed("General"));

            // warned is static and never reset, so the message appears only once per run of the
            // game.
            if (!warned)
            {
                warned = true;
                Messages.Message("Mod options are disabled while in-game on this server.\nExit to the main menu to change them.",
                                 RimWorld.MessageTypeDefOf.RejectInput,
                                false);
            }
        }
    }


}
