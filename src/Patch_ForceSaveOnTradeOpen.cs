/*
 * After the trade dialog opens, checks whether the trader's faction exists and is not the
 * player's, and in that case only writes a log message.
 */
using HarmonyLib;
using RimWorld;
using Verse;
using DK_Patches.Helpers; 

namespace DK_Patches
{
    [HarmonyPatch(typeof(Dialog_Trade), "PostOpen")]
    public static class Patch_ForceSaveOnTradeOpen
    {
    public static void Postfix()
    {
        var traderFaction = TradeSession.trader?.Faction;

        if (traderFaction != null && !traderFaction.IsPlayer) // Only if NOT the player
        {
            Log.Message("[DK_Trade_Save] Did not save, save method temporarily disabled in need of fix!");
        }
    }
    }
}
