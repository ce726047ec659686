/*
 * Drives the mod inside a running game through the Host and ModHost helpers, by clicking buttons,
 * typing into dialogs and advancing frames, then checks screen text, shown messages, log entries
 * and the files the server writes into ModHost.Data. The display-name tests call OpenNameDialog
 * before SubmitName, because typing targets the dialog that the click opened. The save tests count
 * frames until the popup leaves the window stack. One of them uses a Harmony prefix to stop
 * SaveManager.ForceSave, so no upload ever starts. The last tests check which components a new
 * game keeps, and when opening a trade dialog logs the save notice.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using DK_Patches;
using HarmonyLib;
using RimWorld;
using Verse;
using Xunit;

public class InGameTests : ModTest
{
    /// <summary>
    /// Window name that OnScreen and Host.Type use to address the display-name dialog.
    /// </summary>
    const string NameDialog = "Dialog_SetJellyDisplayName";

    /// <summary>
    /// Plays two frames after the click before callers read the dialog's screen text.
    /// </summary>
    static void OpenNameDialog()
    {
        Host.Click("Set Zelora Display Name");
        Host.Frame();
        Host.Frame();
    }

    /// <summary>
    /// Types into text field 0 of the name dialog and clicks OK. PlayUntilIdle then lets the server
    /// request and its resulting message finish before the caller asserts.
    /// </summary>
    static void SubmitName(string name)
    {
        Host.Type(0, name, NameDialog);
        Host.Frame();
        Host.Click("OK");
        Host.Frame();
        Host.PlayUntilIdle();
    }

    [Fact]
    public void DisplayNameButtonSendsTheNameToTheServer()
    {
        ModHost.Play();
        // The session has a UID in the login file but no connection, which is enough for the name
        // dialog to work here.
        ModHost.Session("abc-123", connected: false);
        OpenNameDialog();
        Assert.True(ModHost.OnScreen(NameDialog, "Set your Zelora Display Name!"));
        // The name is submitted with padding on both sides. The message and the server's uid=name
        // record in display_names.txt both expect it trimmed.
        SubmitName(" Jelly Fan_1 ");
        Assert.True(ModHost.Shown("Zelora display name updated: Jelly Fan_1"));
        Assert.Contains("abc-123=Jelly Fan_1", File.ReadAllText(Path.Combine(ModHost.Data, "display_names.txt")));
        // An empty stack shows that the dialog closes after a successful update.
        Assert.Empty(Find.WindowStack.Windows);
    }

    [Fact]
    public void DisplayNameRulesKeepOkDisabled()
    {
        ModHost.Play();
        ModHost.Session("abc-123", connected: false);
        OpenNameDialog();
        // Three cases: a blank name counts as empty, 21 characters goes one over the 20 limit, and
        // the dot is outside the allowed set.
        foreach (var (name, error) in new[] { ("  ", "Display name cannot be empty."), (new string('a', 21), "Display name is too long (21/20)."),
                                              ("a.b", "Only letters, numbers, spaces, _ and - are allowed.") })
        {
            SubmitName(name);
            Assert.True(ModHost.OnScreen(NameDialog, error));
            // OK is drawn disabled, so the click in SubmitName does nothing and the single dialog
            // stays open for the next case.
            Assert.Contains(Host.Screen, d => d.Kind == "Button (disabled)" && d.Text == "OK");
            Assert.Single(Find.WindowStack.Windows);
        }
    }

    [Fact]
    public void DisplayNameFailuresAreShown()
    {
        ModHost.Play();
        ModHost.Session("abc-123", connected: false);
        // Saved so the finally block can restore the map ModHost set for the shared server,
        // because each case below repoints zelora.example at its own listener.
        string map = Environment.GetEnvironmentVariable("UNITY_HOST_MAP");
        try
        {
            // Four replies are tried. A JSON rejection with a message shows that message. A
            // rejection without one shows the raw body. Non-JSON shows "Bad server response". A
            // null reply starts no listener, so the connection is refused.
            foreach (var (reply, shown) in new[] { ("{\"ok\":false,\"message\":\"Name taken\"}", "Name taken"),
                                                   ("{\"ok\":false}", "Server rejected request: {\"ok\":false}"),
                                                   ("<html>", "Bad server response: <html>"), (null, "Connection refused") })
            {
                // FreePort releases the port before returning, so HttpListener can bind it. When
                // reply is null, nothing listens on it.
                int port = ModHost.FreePort();
                var server = new HttpListener();
                server.Prefixes.Add($"http://127.0.0.1:{port}/");
                if (reply != null)
                {
                    server.Start();
                    // BeginGetContext is called once, so the listener answers exactly one request
                    // with the fixed body.
                    server.BeginGetContext(r =>
                    {
                        var ctx = server.EndGetContext(r);
                        ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(reply));
                        ctx.Response.Close();
                    }, null);
                }
                // Only zelora.example is mapped, so the name request reaches this case's listener.
                Environment.SetEnvironmentVariable("UNITY_HOST_MAP", $"zelora.example=127.0.0.1:{port}");
                OpenNameDialog();
                SubmitName("Name");
                Assert.True(ModHost.Shown("Failed to update Zelora name: " + shown));
                server.Close();
            }
        }
        finally { Environment.SetEnvironmentVariable("UNITY_HOST_MAP", map); }

        // A null uid deletes the login file. The button then shows "Unable to find UID." and opens
        // no dialog.
        ModHost.Session(null, connected: false);
        OpenNameDialog();
        Assert.True(ModHost.Shown("Unable to find UID."));
        Assert.Empty(Find.WindowStack.Windows);
    }

    [Fact]
    public void SaveButtonSavesThroughTheClientAndClosesThePopupWhenTheUploadStarts()
    {
        ModHost.Play();
        Host.Click("Sync Save to Server");
        Host.Frame();
        Host.Frame();
        Assert.True(ModHost.OnScreen("SaveVideoWindow", "Saving to Server..."));
        // Counting starts at 1 and stops at 20, so a popup that never closes ends the loop and
        // fails the range check instead of hanging. The popup is expected to close after 10 to 12
        // counted frames.
        int frames = 1;
        while (Find.WindowStack.Windows.Any() && frames < 20) { Host.Frame(); frames++; }
        Assert.InRange(frames, 10, 12);
        Assert.True(ModHost.Shown("Save upload started."));
        Assert.True(ModHost.Logged("[GameClient] Save sent to server"));
        // The save file is written to a Saves folder beside the config folder.
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(GenFilePaths.ConfigFolderPath), "Saves", "ServerSave.rws")));
    }

    /// <summary>
    /// Returning false from a Harmony prefix skips the original ForceSave, so no upload ever
    /// starts.
    /// </summary>
    static bool SkipOriginal() => false;

    [Fact]
    public void SavePopupClosesAtItsFrameLimitWhenNoUploadStarts()
    {
        // A unique Harmony id lets the finally block remove only this test's patch.
        var harmony = new Harmony("tests.client-never-sends");
        harmony.Patch(AccessTools.Method("GameClient.Managers.SaveManager:ForceSave"), prefix: new HarmonyMethod(typeof(InGameTests), nameof(SkipOriginal)));
        try
        {
            ModHost.Play();
            Host.Click("Sync Save to Server");
            // Still open after 1205 frames and gone within 10 more, so the popup's frame limit
            // falls between 1206 and 1215 frames.
            for (int i = 0; i < 1205; i++) Host.Frame();
            Assert.Single(Find.WindowStack.Windows);
            for (int i = 0; i < 10; i++) Host.Frame();
            Assert.Empty(Find.WindowStack.Windows);
            Assert.True(ModHost.Logged("Watcher timeout; closing popup anyway."));
        }
        finally { harmony.UnpatchAll("tests.client-never-sends"); }
    }

    [Fact]
    public void JanitorComponentsLeaveANewGame()
    {
        Game game = ModHost.Play();
        Assert.DoesNotContain(game.components, c => c is SaveWriteWatcherComponent || c is UIPostRenderCallbackComponent);
        Assert.Contains(game.components, c => c is PlayerHeartbeatComponent);
    }

    [Fact]
    public void OpeningTradeWithAnotherFactionLogsThatTheSaveIsDisabled()
    {
        ModHost.Play();
        // The log keeps entries from earlier tests, so counts are compared against the value taken
        // before.
        int Logged() => Log.Entries.Count(l => l.Contains("[DK_Trade_Save] Did not save"));
        int before = Logged();
        // A trader from the player's faction logs nothing. A trader from another faction logs
        // exactly one line.
        TradeSession.trader = new Pawn { Faction = new Faction { IsPlayer = true } };
        Find.WindowStack.Add(new Dialog_Trade());
        Assert.Equal(before, Logged());
        TradeSession.trader = new Pawn { Faction = new Faction { IsPlayer = false } };
        Find.WindowStack.Add(new Dialog_Trade());
        Assert.Equal(before + 1, Logged());
    }
}
