/*
 * Drives the remote config sync. The mod downloads a payload ZIP of config XML files and a
 * whitelist ZIP, both served from ModHost.Data, and writes or merges them into the config folder
 * that ModHost.Menu creates. UseServer points both settings URLs at the server and serves an empty
 * whitelist, so each test serves only the payload it needs. The tests cover auto-sync at the main
 * menu with its restart offer, the settings window, a second sync after Options closes, the merge
 * rules, missing or failing URLs, the once-per-flow and menu-only guards, and the rolling of
 * ConfigSync.log.
 */
using System.IO;
using System.Linq;
using DK_Patches;
using RimWorld;
using Verse;
using Xunit;

public class SyncTests : ModTest
{
    /// <summary>
    /// Paths inside the server's data folder. ModHost.Url turns them into URLs.
    /// </summary>
    const string Payload = "Launcher/Configs/Config.zip", Whitelist = "Launcher/Configs/Whitelist.zip";

    static void UseServer()
    {
        RemoteSyncMod.Settings.payloadZipUrl = ModHost.Url(Payload);
        RemoteSyncMod.Settings.whitelistZipUrl = ModHost.Url(Whitelist);
        // With no entries the whitelist is empty, so no local file is kept back from the payload.
        ModHost.ServeZip(Whitelist);
    }

    [Fact]
    public void MainMenuAutoSyncWritesServerConfigsAndOffersARestart()
    {
        UseServer();
        ModHost.ServeZip(Payload, ("Mod_A.xml", "<S><speed>3</speed></S>"));
        string config = ModHost.Menu(autoSync: true);
        Host.PlayUntilIdle();

        Assert.Contains("<speed>3</speed>", File.ReadAllText(Path.Combine(config, "Mod_A.xml")));
        // The single changed file gives "Synced 1 configs (of 1)" and the desync dialog.
        Assert.True(ModHost.Shown("Synced 1 configs (of 1)"));
        Assert.True(ModHost.OnScreen("Dialog_MessageBox", "we found a config desync"));
        // The restart button logs the restart call and closes the dialog.
        Host.Click("In-Game Restart");
        Host.Frame();
        Assert.True(ModHost.Logged("ModsConfig.RestartFromChangedMods called."));
        Assert.Empty(Find.WindowStack.Windows);
    }

    [Fact]
    public void ModSettingsWindowEditsAndSavesTheSettingsAndSyncsNow()
    {
        string config = ModHost.Menu();
        Find.WindowStack.Add(new Dialog_Options());
        Host.Frame();
        Host.Click("Mod options");
        Host.Frame();
        Host.Click("Mod Config Sync (Remote)");
        Host.Frame();
        // Menu() turned auto-sync off, so toggling turns it on. Field 0 takes the payload URL, and
        // field 1, the whitelist URL, is cleared.
        Host.Toggle("Auto-sync in main menu");
        Host.Type(0, ModHost.Url(Payload), "Dialog_ModSettings");
        Host.Type(1, "", "Dialog_ModSettings");
        Host.Frame();
        Assert.True(RemoteSyncMod.Settings.enableAutoSync);
        Assert.Equal("", RemoteSyncMod.Settings.whitelistZipUrl);

        ModHost.ServeZip(Payload, ("Mod_C.xml", "<C/>"));
        Host.Click("Sync now");
        Host.Frame();
        Host.PlayUntilIdle();
        Assert.True(File.Exists(Path.Combine(config, "Mod_C.xml")));

        // Closing the window writes the edited settings to RemoteSyncMod.xml in the config folder.
        Host.Click("Close", "Dialog_ModSettings");
        Host.Frame();
        string saved = File.ReadAllText(Path.Combine(config, "RemoteSyncMod.xml"));
        Assert.Contains("<enableAutoSync>True</enableAutoSync>", saved);
        Assert.Contains(ModHost.Url(Payload), saved);

        // During play, Sync now is refused with a log line and queues no long event.
        ModHost.Play();
        Find.WindowStack.Add(new Dialog_ModSettings(LoadedModManager.ModHandles.OfType<RemoteSyncMod>().Single()));
        Host.Click("Sync now");
        Host.Frame();
        Assert.True(ModHost.Logged("Sync blocked (QueueSync). ProgramState=Playing"));
        Assert.False(LongEventHandler.AnyEventNowOrWaiting);
    }

    [Fact]
    public void ClosingOptionsSyncsAgain()
    {
        UseServer();
        ModHost.ServeZip(Payload, ("Mod_B.xml", "<S><a>1</a></S>"));
        string config = ModHost.Menu(autoSync: true);
        Host.PlayUntilIdle();
        // This button quits the application.
        Host.Click("Exit, Use Launcher");
        Host.Frame();
        Assert.True(ModHost.Logged("Application.Quit called."));

        ModHost.ServeZip(Payload, ("Mod_B.xml", "<S><a>2</a></S>"));
        // Opening Options resets the flow flag, so closing it syncs again and picks up the newer
        // server file.
        Find.WindowStack.Add(new Dialog_Options());
        Assert.Contains("Options opened — flow flag reset.", ModHost.DkLog());
        Host.Click("Close");
        Host.Frame();
        Host.PlayUntilIdle();
        Assert.Contains("<a>2</a>", File.ReadAllText(Path.Combine(config, "Mod_B.xml")));
    }

    [Fact]
    public void MergeRules()
    {
        UseServer();
        ModHost.ServeZip(Whitelist, ("Safe.xml", ""));
        string config = ModHost.NewConfig();
        void Local(string name, string xml) => File.WriteAllText(Path.Combine(config, name), xml);
        Local("Same.xml", "<Same/>");
        Local("Merge.xml", "<S mode=\"easy\" local=\"keep\"><speed>2</speed><localOnly>7</localOnly>" +
                           "<mods><li Name=\"a\">A1</li><li Name=\"b\">B1</li></mods><keys><k>1</k><k>2</k></keys><opts><o>1</o></opts></S>");
        Local("Root.xml", "<Other/>");
        Local("Bad.xml", "<Bad><b></Bad>");
        Local("Prefs.xml", "<Prefs>local</Prefs>");
        Local("Safe.xml", "<Safe>local</Safe>");
        // Seven payload entries. Prefs.xml is left out and Safe.xml is in the whitelist, so 5 are
        // candidates. Same.xml is identical to the local file, so 4 are written: "Synced 4 configs
        // (of 5)".
        ModHost.ServeZip(Payload, ("New.xml", "<New/>"), ("Same.xml", "<Same/>"),
            ("Merge.xml", "<S mode=\"hard\"><speed>3</speed><mods><li Name=\"b\">B2</li></mods><keys><k>1</k><k>9</k></keys>" +
                          "<opts><o>1</o><o>2</o></opts><added>n</added></S>"),
            ("Configs/Root.xml", "<Root/>"), ("Bad.xml", "<Bad/>"), ("Prefs.xml", "<Prefs>server</Prefs>"), ("Safe.xml", "<Safe>server</Safe>"));
        RemoteSyncMod.Settings.enableAutoSync = true;
        Host.ToMainMenu();
        Host.PlayUntilIdle();

        Assert.True(ModHost.Shown("Synced 4 configs (of 5)"));
        var merged = System.Xml.Linq.XElement.Load(Path.Combine(config, "Merge.xml"));
        // In Merge.xml, server attributes and elements override local ones, and local-only ones
        // such as local and localOnly are kept.
        Assert.Equal("hard", (string)merged.Attribute("mode"));
        Assert.Equal("keep", (string)merged.Attribute("local"));
        Assert.Equal("3", (string)merged.Element("speed"));
        Assert.Equal("7", (string)merged.Element("localOnly"));
        // Items with a Name attribute merge by that name: a keeps A1 and b becomes B2. Unnamed
        // lists take the server's list whole, so keys become 1, 9.
        Assert.Equal(new[] { "A1", "B2" }, merged.Element("mods").Elements().Select(e => e.Value));
        Assert.Equal(new[] { "1", "9" }, merged.Element("keys").Elements().Select(e => e.Value));
        Assert.Equal(new[] { "1", "2" }, merged.Element("opts").Elements().Select(e => e.Value));
        Assert.Equal("n", (string)merged.Element("added"));
        Assert.Equal("<New/>", File.ReadAllText(Path.Combine(config, "New.xml")));
        // Root.xml has a different root element from the server's and is replaced. The server
        // entry sits under Configs/ but is written at the top level by file name.
        Assert.Equal("<Root/>", File.ReadAllText(Path.Combine(config, "Root.xml")));
        // A local file that fails to parse is replaced by the server copy.
        Assert.Equal("<Bad/>", File.ReadAllText(Path.Combine(config, "Bad.xml")));
        Assert.Equal("<Prefs>local</Prefs>", File.ReadAllText(Path.Combine(config, "Prefs.xml")));
        Assert.Equal("<Safe>local</Safe>", File.ReadAllText(Path.Combine(config, "Safe.xml")));
        // A single backup folder holds the old versions of the three replaced or merged files.
        // New.xml had no old version, and Same.xml was unchanged.
        string backup = Directory.GetDirectories(Path.Combine(config, "DKPatches", "Backup")).Single();
        Assert.Equal(new[] { "Bad.xml", "Merge.xml", "Root.xml" }, Directory.GetFiles(backup).Select(Path.GetFileName).OrderBy(n => n));
        Assert.Equal("<Other/>", File.ReadAllText(Path.Combine(backup, "Root.xml")));
    }

    [Fact]
    public void NoPayloadUrlOrAFailedDownloadChangesNothing()
    {
        UseServer();
        ModHost.ServeZip(Payload, ("Mod_D.xml", "<D>server</D>"));
        // A blank URL counts as none configured.
        RemoteSyncMod.Settings.payloadZipUrl = " ";
        string config = ModHost.Menu(autoSync: true);
        File.WriteAllText(Path.Combine(config, "Mod_D.xml"), "<D>local</D>");
        Host.PlayUntilIdle();
        Assert.Contains("ERROR: No payload ZIP URL configured.", ModHost.DkLog());

        // A missing ZIP logs a download failure, leaves the local file untouched and opens no
        // dialog.
        RemoteSyncMod.Settings.payloadZipUrl = ModHost.Url("Launcher/Configs/Missing.zip");
        RemoteSyncRunner.QueueSync();
        Host.PlayUntilIdle();
        Assert.Contains("ERROR: Payload ZIP download failed", ModHost.DkLog());
        Assert.Equal("<D>local</D>", File.ReadAllText(Path.Combine(config, "Mod_D.xml")));
        Assert.Empty(Find.WindowStack.Windows);
    }

    [Fact]
    public void SyncRunsOncePerFlowAndOnlyAtTheMainMenu()
    {
        UseServer();
        ModHost.ServeZip(Payload);
        ModHost.Menu(autoSync: true);
        Host.Frame();
        // An empty payload changes nothing. A second call in the same flow then queues no sync.
        Assert.Contains("No config changes detected.", ModHost.DkLog());
        RemoteSyncRunner.TrySyncOncePerFlow();
        Assert.False(LongEventHandler.AnyEventNowOrWaiting);

        ModHost.Play();
        // Even after the flag is reset, a sync is refused during play.
        RemoteSyncRunner.ResetFlowFlag();
        RemoteSyncRunner.TrySyncOncePerFlow();
        Assert.True(ModHost.Logged("Sync blocked (TrySyncOncePerFlow). ProgramState=Playing"));
        Assert.False(LongEventHandler.AnyEventNowOrWaiting);
    }

    [Fact]
    public void TheLogRollsToBakAtOneMegabyte()
    {
        string logs = Directory.CreateDirectory(Path.Combine(ModHost.NewConfig(), "DKPatches", "Logs")).FullName;
        // The log is filled to 1,000,000 single-byte characters.
        File.WriteAllText(Path.Combine(logs, "ConfigSync.log"), new string('x', 1_000_000));
        RemoteSyncRunner.ResetFlowFlag();
        // The next write moves the full log to ConfigSync.log.bak and starts a new log holding
        // only the new line, under 100 bytes.
        Assert.Equal(1_000_000, new FileInfo(Path.Combine(logs, "ConfigSync.log.bak")).Length);
        Assert.EndsWith("Flow flag reset.\n", ModHost.DkLog());
        Assert.True(new FileInfo(Path.Combine(logs, "ConfigSync.log")).Length < 100);
    }
}
