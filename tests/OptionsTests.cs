/*
 * Checks the mod's changes to the game's options dialog. OpenModOptions adds Dialog_Options and
 * clicks its "Mod options" tab. During play the tab is refused with one message per opening. At
 * the main menu, the safe-mods panel loads the whitelist ZIP named by whitelistZipUrl, served
 * through ModHost.ServeZip. Panel rows are read from the labels in Host.Screen. The autosave tests
 * change Prefs.AutosaveIntervalDays and set it back to 1 at the end.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using DK_Patches;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

public class OptionsTests : ModTest
{
    /// <summary>
    /// Window name that OnScreen and Host.Type use to address the safe-mods panel.
    /// </summary>
    const string Panel = "61940217";

    static void OpenModOptions()
    {
        Find.WindowStack.Add(new Dialog_Options());
        Host.Click("Mod options");
        Host.Frame();
    }

    /// <summary>
    /// Messages accumulate across tests, so callers compare against a count taken first.
    /// </summary>
    static int BlockedMessages() => Messages.Shown.Count(m => m.Contains("Mod options are disabled while in-game"));

    [Fact]
    public void ModOptionsAreSentBackToGeneralInPlayWithOneMessagePerOpening()
    {
        ModHost.Play();
        int before = BlockedMessages();
        OpenModOptions();
        Host.Frame();
        Assert.False(ModHost.OnScreen("Dialog_Options", "Mod Config Sync (Remote)"));
        // A second click within the same opening adds no message. The count rises again only after
        // the dialog is closed and reopened below.
        Host.Click("Mod options");
        Host.Frame();
        Host.Frame();
        Assert.Equal(before + 1, BlockedMessages());
        Assert.False(ModHost.OnScreen(Panel, "Safe Mods List"));

        ModHost.CloseAll();
        OpenModOptions();
        Host.Frame();
        Assert.Equal(before + 2, BlockedMessages());
    }

    [Fact]
    public void SafeModsPanelListsTheWhitelistByWorkshopNameWithSearch()
    {
        string library = ModHost.NewFolder();
        // dataPath is placed under steamapps/common so the mod can find the workshop folder beside
        // it, under steamapps/workshop.
        Application.dataPath = Directory.CreateDirectory(Path.Combine(library, "steamapps", "common", "RimWorld", "RimWorldLinux_Data")).FullName;
        string about = Directory.CreateDirectory(Path.Combine(library, "steamapps", "workshop", "content", "294100", "1234567890", "About")).FullName;
        // The padded workshop name is expected back trimmed as "Cool Mod".
        File.WriteAllText(Path.Combine(about, "About.xml"), "<ModMetaData><name> Cool Mod </name></ModMetaData>");
        // Mod_1234567890.xml is shown by its workshop name, and Defs/Mod_2222222222.xml, which has
        // no About.xml, as "Workshop 2222222222". Plain.xml is shown by file name. Prefs.xml and
        // readme.txt are left out, which gives "Safe mods: 3".
        ModHost.ServeZip("Launcher/Configs/Whitelist.zip", ("Mod_1234567890.xml", ""), ("Defs/Mod_2222222222.xml", ""),
            ("Plain.xml", ""), ("Prefs.xml", ""), ("readme.txt", ""));
        RemoteSyncMod.Settings.whitelistZipUrl = ModHost.Url("Launcher/Configs/Whitelist.zip");
        ModHost.Menu();
        OpenModOptions();
        // The load finishes a frame later, so the first draw shows the loading text.
        Assert.True(ModHost.OnScreen(Panel, "Loading safe list…"));
        Host.Frame();

        Assert.True(ModHost.OnScreen(Panel, "Safe mods: 3"));
        // Skips the panel's first four labels so only the list rows remain.
        string[] Rows() => Host.Screen.Where(d => d.Window == Panel && d.Kind == "Label").Skip(4).Select(d => d.Text).ToArray();
        Assert.Equal(new[] { "Cool Mod", "Plain.xml", "Workshop 2222222222" }, Rows());
        Host.Type(0, "cool", Panel);
        Host.Frame();
        Assert.Equal(new[] { "Cool Mod" }, Rows());
        // The search also matches the underlying file name, ignoring case.
        Host.Type(0, "mod_1234", Panel);
        Host.Frame();
        Assert.Equal(new[] { "Cool Mod" }, Rows());
        Host.Type(0, "nothing", Panel);
        Host.Frame();
        Assert.Equal(new[] { "No matches." }, Rows());
        Application.dataPath = "";
    }

    [Fact]
    public void SafeModsPanelShowsItsFailuresAndLoadsAgainForANewMenu()
    {
        // Absent.zip is not served yet, so the download fails and both failure texts appear. No
        // long event is left queued afterwards.
        RemoteSyncMod.Settings.whitelistZipUrl = ModHost.Url("Launcher/Configs/Absent.zip");
        ModHost.Menu();
        OpenModOptions();
        Host.Frame();
        Assert.True(ModHost.OnScreen(Panel, "Safe list failed to load."));
        Assert.True(ModHost.OnScreen(Panel, "Could not load safe list."));
        Host.Frame();
        Assert.False(LongEventHandler.AnyEventNowOrWaiting);

        // Once the file exists, a fresh menu loads the list again, so an earlier failure does not
        // stick.
        ModHost.ServeZip("Launcher/Configs/Absent.zip", ("A.xml", ""));
        ModHost.Menu();
        OpenModOptions();
        Host.Frame();
        Assert.True(ModHost.OnScreen(Panel, "Safe mods: 1"));

        RemoteSyncMod.Settings.whitelistZipUrl = "";
        ModHost.Menu();
        OpenModOptions();
        Host.Frame();
        Assert.True(ModHost.OnScreen(Panel, "No safe-list URL configured."));
    }

    [Fact]
    public void GeneralOptionsShowTheAutosaveInterval()
    {
        Prefs.AutosaveIntervalDays = 1.5f;
        ModHost.Menu();
        Find.WindowStack.Add(new Dialog_Options());
        Host.Frame();
        // The general tab shows the interval. After switching to the mod tab, the line is no
        // longer drawn.
        Assert.True(ModHost.OnScreen("52349871", "Active autosave interval: 1.5 day(s)"));
        Host.Click("Mod options");
        Host.Frame();
        Assert.False(ModHost.OnScreen("52349871", "Active autosave interval"));
        Prefs.AutosaveIntervalDays = 1f;
    }

    [Fact]
    public void PermadeathAutosaveFollowsThePreferenceInterval()
    {
        Prefs.AutosaveIntervalDays = 0.25f;
        Game game = ModHost.Play(permadeath: true);
        object Get(string property) => typeof(Autosaver).GetProperty(property, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(game.autosaver);
        Assert.Equal(0.25f, Get("AutosaveIntervalDays"));
        // 0.25 days gives 15000 ticks, since 0.25 × 60000 = 15000, and a permadeath game autosaves
        // at exactly that tick.
        Assert.Equal(15000, Get("AutosaveIntervalTicks"));
        for (int i = 0; i < 15000; i++) Find.TickManager.DoSingleTick();
        Assert.True(ModHost.Logged("Autosaving at tick 15000."));
        Prefs.AutosaveIntervalDays = 1f;
    }
}
