/*
 * Adds an icon button to the map view's play-settings row that opens the display-name dialog, but
 * only once a colony id is available.
 */
using HarmonyLib;
using UnityEngine;
using Verse;
using RimWorld;
using DK_Patches.Helpers;

namespace DK_Patches
{
    [StaticConstructorOnStartup]
    [HarmonyPatch(typeof(PlaySettings), "DoPlaySettingsGlobalControls")]
    public static class Patch_JellyDisplayNameButton
    {
        private static readonly Texture2D NameIcon = ContentFinder<Texture2D>.Get("RenameIcon", true);

        public static void Postfix(WidgetRow row, bool worldView)
        {
            if (worldView) return;

            if (row.ButtonIcon(NameIcon, "Set Zelora Display Name"))
            {
                // With an empty id after this call, the click ends with a rejection message and no
                // dialog opens.
                DKSession.InitializeColonyId();
                if (string.IsNullOrEmpty(DKSession.ColonyId))
                {
                    Messages.Message("[ALVITIA DisplayName Button]: Unable to find UID.", MessageTypeDefOf.RejectInput, false);
                    return;
                }

                Find.WindowStack.Add(new Dialog_SetJellyDisplayName());
            }
        }
    }
}
