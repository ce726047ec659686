/*
 * Exercises the heartbeat and gift-event paths against the shared server, reading and writing its
 * files in ModHost.Data to drive and check the mod. Heartbeats run on wall-clock time, so tests
 * play real frames with PlayFor. Reflection sets PlayerHeartbeat's private static _nextSendUtc,
 * which forces a send that is due at once, and _failCount. Event fetches run on game ticks, so
 * PlayTicks advances the game one tick at a time. Tests that need a failing host repoint
 * UNITY_HOST_MAP at an unused port and restore it in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DK_Patches;
using Verse;
using Xunit;

public class OnlineTests : ModTest
{
    /// <summary>
    /// Returns an empty string until the first heartbeat arrives, so callers can call Contains
    /// safely.
    /// </summary>
    static string Heartbeats() => File.Exists(Path.Combine(ModHost.Data, "heartbeats.txt")) ? File.ReadAllText(Path.Combine(ModHost.Data, "heartbeats.txt")) : "";

    /// <summary>
    /// A misspelled field name makes GetField return null, and SetValue then throws.
    /// </summary>
    static void Set(string field, object value) => typeof(PlayerHeartbeat).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);

    static void PlayFor(int milliseconds)
    {
        // Plays a frame about every 20 ms until the time is up, letting the UtcNow-based heartbeat
        // timer come due.
        for (var end = DateTime.UtcNow.AddMilliseconds(milliseconds); DateTime.UtcNow < end; Thread.Sleep(20)) Host.Frame();
    }

    [Fact]
    public void HeartbeatReachesTheServerWithTheColonysFields()
    {
        ModHost.NewConfig();
        // A connected session sets the server to zelora.example on port 7777, which the heartbeat
        // sends as zelora.example%3A7777.
        ModHost.Session("beat-1", connected: true);
        ModHost.Play();
        var start = DateTime.UtcNow;
        while (!Heartbeats().Contains("colonyId=beat-1") && DateTime.UtcNow < start.AddSeconds(15)) PlayFor(100);
        // The 15-second loop bound only stops waiting. The first heartbeat must arrive 4 to 12
        // seconds after play starts.
        Assert.InRange((DateTime.UtcNow - start).TotalSeconds, 4, 12);
        string line = Heartbeats().Split('\n').First(l => l.Contains("colonyId=beat-1"));
        // The space in the colony name "Zelora Colony" from ModHost.Play is form-encoded as a plus
        // sign.
        Assert.StartsWith("colonyId=beat-1&username=beat&colonyName=Zelora+Colony&server=zelora.example%3A7777&ts=", line);
    }

    [Fact]
    public void HeartbeatNeedsATrustedConnectionAndAColonyId()
    {
        // Two cases: a UID without a connection, and a connection without a UID. Zeroing
        // _nextSendUtc makes a send due at once, so a missing heartbeat shows the guard and not
        // the timer.
        foreach (var (uid, connected) in new[] { ("beat-2", false), (null, true) })
        {
            ModHost.NewConfig();
            ModHost.Session(uid, connected);
            ModHost.Play();
            Set("_nextSendUtc", 0L);
            PlayFor(300);
        }
        Assert.DoesNotContain("beat-2", Heartbeats());
        Assert.DoesNotContain("colonyId=&", Heartbeats());
    }

    [Fact]
    public void HeartbeatFailuresAreCountedAndWarnedOnTheFirstAndEveryTwentieth()
    {
        string map = Environment.GetEnvironmentVariable("UNITY_HOST_MAP");
        // Only sync.example is mapped, and to a port nothing listens on, so every heartbeat fails.
        Environment.SetEnvironmentVariable("UNITY_HOST_MAP", $"sync.example=127.0.0.1:{ModHost.FreePort()}");
        try
        {
            ModHost.Session("beat-3", connected: true);
            ModHost.Play();
            int Warnings() => Log.Entries.Count(l => l.Contains("[ALVITIA Heartbeat] Failed ("));
            int before = Warnings();
            // Each forced send fails and raises the count: 0 becomes 1 (warned), 18 becomes 19
            // (silent), 19 becomes 20 (warned). That gives exactly two new warnings.
            foreach (int failCount in new[] { 0, 18, 19 })
            {
                Set("_failCount", failCount);
                Set("_nextSendUtc", 0L);
                PlayFor(300);
            }
            Assert.Equal(before + 2, Warnings());
            Assert.Contains(Log.Entries, l => l.Contains("[ALVITIA Heartbeat] Failed (20)"));
        }
        finally { Environment.SetEnvironmentVariable("UNITY_HOST_MAP", map); }
    }

    /// <summary>
    /// The default event carries two items. "Nothing" has no def in the database.
    /// </summary>
    static void Events(string uid, string json = "[{\"uid\":\"e1\",\"title\":\"A gift\",\"description\":\"From the server\",\"items\":[{\"defName\":\"Gold\",\"count\":5},{\"defName\":\"Nothing\",\"count\":1}]}]") =>
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(ModHost.Data, "events")).FullName, uid + ".json"), json);

    static Game PlayTicks(int ticks)
    {
        Game game = ModHost.Play();
        for (int i = 0; i < ticks; i++) Find.TickManager.DoSingleTick();
        return game;
    }

    [Fact]
    public void GiftEventsBecomeALetterAndItemsAndAreConfirmed()
    {
        // Adds a Gold def if it is missing, so the event's first item can be spawned.
        if (DefDatabase<ThingDef>.GetNamedSilentFail("Gold") == null) DefDatabase<ThingDef>.Add(new ThingDef { defName = "Gold" });
        Events("gift-1");
        ModHost.Session("gift-1", connected: true);
        // After 17999 ticks the event file is still on the server. The single tick after it, tick
        // 18000, fetches it.
        Game game = PlayTicks(17999);
        Assert.True(File.Exists(Path.Combine(ModHost.Data, "events", "gift-1.json")));
        Find.TickManager.DoSingleTick();

        Assert.Contains("Letter [PositiveEvent] A gift: From the server", game.letterStack.Received);
        Thing gold = game.CurrentMap.listerThings.AllThings.Single(t => t.def.defName == "Gold");
        Assert.Equal(5, gold.stackCount);
        // Five Gold spawn as one stack at (125, 0, 125). The unknown item spawns nothing.
        Assert.Equal("(125, 0, 125)", gold.Position.ToString());
        // The confirmation carries the colony id instead of the event's own uid, drops the
        // description, and still lists both items.
        Assert.Contains("{\"uid\":\"gift-1\",\"title\":\"A gift\",\"items\":[{\"defName\":\"Gold\",\"count\":5},{\"defName\":\"Nothing\",\"count\":1}]}",
            File.ReadAllText(Path.Combine(ModHost.Data, "confirmations.txt")));

        // One event has no items and is confirmed with items null. The other has an empty item
        // list and gets a letter with an empty description.
        Events("gift-1", "[{\"title\":\"No items\"},{\"title\":\"Second\",\"items\":[]}]");
        for (int i = 0; i < 18000; i++) Find.TickManager.DoSingleTick();
        Assert.Contains("Letter [PositiveEvent] Second: ", game.letterStack.Received);
        Assert.Contains("{\"uid\":\"gift-1\",\"title\":\"No items\",\"items\":null}", File.ReadAllText(Path.Combine(ModHost.Data, "confirmations.txt")));
        // A body that is not JSON is logged as an error on the next 18000-tick fetch.
        Events("gift-1", "not json");
        for (int i = 0; i < 18000; i++) Find.TickManager.DoSingleTick();
        Assert.Contains(Log.Entries, l => l.StartsWith("Error: [ALVITIA EventHooks]"));
    }

    [Fact]
    public void GiftEventsNeedATrustedConnectionAColonyIdAndAnAnswer()
    {
        Events("gift-2");
        foreach (var (uid, connected) in new[] { ("gift-2", false), (null, true) })
        {
            ModHost.NewConfig();
            ModHost.Session(uid, connected);
            // Each guard case logs exactly one skip line over 18000 ticks and delivers no letter.
            int skipped = Log.Entries.Count(l => l.Contains("Skipping event fetch — not connected to a trusted server."));
            Assert.Empty(PlayTicks(18000).letterStack.Received);
            Assert.Equal(skipped + 1, Log.Entries.Count(l => l.Contains("Skipping event fetch — not connected to a trusted server.")));
        }

        string map = Environment.GetEnvironmentVariable("UNITY_HOST_MAP");
        // zelora.example points at an unused port, so the fetch fails with a refused connection.
        Environment.SetEnvironmentVariable("UNITY_HOST_MAP", $"zelora.example=127.0.0.1:{ModHost.FreePort()}");
        try
        {
            ModHost.Session("gift-2", connected: true);
            Assert.Empty(PlayTicks(18000).letterStack.Received);
            Assert.True(ModHost.Logged("[ALVITIA EventHooks] ❌ Request failed: Connection refused"));
        }
        finally { Environment.SetEnvironmentVariable("UNITY_HOST_MAP", map); }
        // Events that failed or were skipped stay on the server.
        Assert.True(File.Exists(Path.Combine(ModHost.Data, "events", "gift-2.json")));
    }
}
