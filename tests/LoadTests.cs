/*
 * Loads the mod folder twice through Host.LoadMods with a fresh config folder each time. The first
 * load has no settings file and checks the defaults. The second writes RemoteSyncMod.xml and
 * checks that its values win while the missing whitelistZipUrl keeps its default. It then checks
 * the init log lines and that the Harmony patches are in place.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using DK_Patches;
using HarmonyLib;
using RimWorld;
using Verse;
using Xunit;

public class LoadTests : ModTest
{
    [Fact]
    public void LoadingTheModFolderReadsSettingsAndAppliesThePatches()
    {
        ModHost.NewConfig();
        Host.LoadMods(Path.Combine(ModHost.Root, "stubs", "GameClient"), ModHost.Root);
        Assert.True(RemoteSyncMod.Settings.enableAutoSync);
        Assert.Equal("https://sync.example/Launcher/Configs/Config.zip", RemoteSyncMod.Settings.payloadZipUrl);

        File.WriteAllText(Path.Combine(ModHost.NewConfig(), "RemoteSyncMod.xml"),
            "<SettingsBlock><enableAutoSync>False</enableAutoSync><payloadZipUrl>http://a/p.zip</payloadZipUrl></SettingsBlock>");
        Host.LoadMods(Path.Combine(ModHost.Root, "stubs", "GameClient"), ModHost.Root);
        Assert.False(RemoteSyncMod.Settings.enableAutoSync);
        Assert.Equal("http://a/p.zip", RemoteSyncMod.Settings.payloadZipUrl);
        Assert.Equal("https://sync.example/Launcher/Configs/Whitelist.zip", RemoteSyncMod.Settings.whitelistZipUrl);
        // Settings are static and shared with later tests, so auto-sync is switched back on.
        RemoteSyncMod.Settings.enableAutoSync = true;

        Assert.True(ModHost.Logged("ConfigSyncRemote Loaded."));
        Assert.True(ModHost.Logged("RWT hooks init OK."));
        Assert.False(ModHost.Logged("Could not load"));
        // A Research_Fast precept under the Research issue is refused, which is only possible with
        // the patched CanListPrecept.
        var research = new PreceptDef { defName = "Research_Fast", issue = new IssueDef { defName = "Research" } };
        Assert.False(IdeoUIUtility.CanListPrecept(research, null, IdeoEditMode.GameStart).Accepted);
        Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method("GameClient.Managers.SaveManager:SendSaveToServer")));
        Assert.NotNull(Harmony.GetPatchInfo(AccessTools.PropertyGetter(typeof(Autosaver), "AutosaveIntervalTicks")));
    }
}
