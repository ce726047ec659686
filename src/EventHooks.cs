/*
 * Polls an online service for gift events on each map and turns them into colony rewards. A map
 * component, throttled by game ticks, sends a GET keyed by the colony id and parses the JSON body
 * into a list of event records. For each record it first posts a letter and drops the items near
 * the map center, then posts a confirmation back with the same id, title and items. Both requests
 * wait on the game thread until they finish. GameEvent and EventItem are the shapes
 * Newtonsoft.Json fills by matching field names.
 */
using HarmonyLib;
using Newtonsoft.Json;
using RimWorld;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Verse;

namespace DK_Patches
{
    /// <summary>
    /// Filled by field name from each element of the fetched JSON array; items also travels back
    /// unchanged in the confirmation payload.
    /// </summary>
    public class GameEvent
    {
        public string uid;
        public string title;
        public string description;
        public List<EventItem> items;
        public bool handled;
    }

    public class EventItem
    {
        public string defName;
        public int count;
    }

  /// <summary>
  /// RimWorld creates one map component per map, so every map runs its own poll timer and fetch.
  /// </summary>
  public class EventHooks : MapComponent
{
    /// <summary>
    /// 18000 ticks between fetches; at 60000 ticks per day this is 0.3 of a game day.
    /// </summary>
    private const int CheckIntervalTicks = 18000;
    /// <summary>
    /// Not saved with the map, so it is 0 again after every load, and on a loaded game past tick
    /// 18000 the first tick already fetches.
    /// </summary>
    private int lastCheckTick = 0;

    public EventHooks(Verse.Map map) : base(map)
    {
        Helpers.DKSession.InitializeColonyId(); // MUST come before connection check!
        Helpers.DKSession.CheckServerConnection(); // Now ColonyId will be valid
    }

    public override void MapComponentTick()
    {
        base.MapComponentTick();

        // Example: last check at 36000 and current tick 53999 gives 17999, so it returns; at tick
        // 54000 the difference reaches 18000 and a fetch runs.
        if (Find.TickManager.TicksGame - lastCheckTick < CheckIntervalTicks)
            return;

        lastCheckTick = Find.TickManager.TicksGame;
        CheckForExternalEvents();
    }

    private void CheckForExternalEvents()
    {
        if (!Helpers.DKSession.IsConnectedToTrustedServer)
        {
            Log.Warning("[ALVITIA EventHooks] ❌ Skipping event fetch — not connected to a trusted server.");
            return;
        }
        if (string.IsNullOrEmpty(Helpers.DKSession.ColonyId))
        {
            Log.Warning("[ALVITIA EventHooks] ⛔ Skipping event fetch — Colony ID is null.");
            return;
        }

        string url = "https://zelora.example/DkPatches/fetch_events.php?uid=" + Helpers.DKSession.ColonyId;
        using UnityWebRequest req = UnityWebRequest.Get(url);
        req.downloadHandler = new DownloadHandlerBuffer();

        var op = req.SendWebRequest();
        while (!op.isDone) { }

        Log.Message($"[ALVITIA EventHooks] 🌐 Web request done. Response Code: {req.responseCode}");

        if (req.result != UnityWebRequest.Result.Success)
        {
            Log.Error("[ALVITIA EventHooks] ❌ Request failed: " + req.error);
            return;
        }

        try
        {
            string json = req.downloadHandler.text;
            Log.Message("[ALVITIA EventHooks] 📥 Received JSON: " + json);

            var events = JsonConvert.DeserializeObject<List<GameEvent>>(json);
            Log.Message($"[ALVITIA EventHooks] ✅ Parsed {events.Count} event(s)");

            foreach (var evt in events)
            {
                Log.Message("[ALVITIA EventHooks] ⚡ Triggering event: " + evt.title);
                TriggerEvent(evt);
                SendConfirmation(evt);
            }
        }
        catch (Exception ex)
        {
            Log.Error("[ALVITIA EventHooks] ❌ Could not handle events: " + ex.Message);
        }
    }

    private void TriggerEvent(GameEvent evt)
    {
        Find.LetterStack.ReceiveLetter(
            evt.title,
            evt.description,
            LetterDefOf.PositiveEvent,
            new TargetInfo(map.Center, map),
            null,
            null,
            null,
            null,
            0
        );

        // Each item gets its own DropThingsNear call; an entry with count 5 becomes one thing with
        // stackCount 5.
        foreach (var item in evt.items ?? new List<EventItem>())
        {
            ThingDef def = DefDatabase<ThingDef>.GetNamedSilentFail(item.defName);
            // Unknown defNames are skipped without a log entry, and the rest of the list still
            // spawns.
            if (def == null)
            {
                continue;
            }

            Thing thing = ThingMaker.MakeThing(def);
            thing.stackCount = item.count;

            DropPodUtility.DropThingsNear(
                map.Center, map,
                new List<Thing> { thing },
                110, false, false, true, true, true
            );
        }
    }

    private void SendConfirmation(GameEvent evt)
    {
        try
        {
            // The payload echoes the colony id, title and item list; the event's own uid field is
            // not part of it.
            var payload = new {
                uid = Helpers.DKSession.ColonyId,
                title = evt.title,
                items = evt.items
            };

            string json = JsonConvert.SerializeObject(payload);
            using var req = new UnityWebRequest("https://zelora.example/DkPatches/confirm_event.php", "POST");
            byte[] raw = Encoding.UTF8.GetBytes(json);
            req.uploadHandler = new UploadHandlerRaw(raw);
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");

            var op = req.SendWebRequest();
            while (!op.isDone) { }

            // HTTP or connection failures are only logged as warnings; the items are already in
            // the colony either way.
            if (req.result != UnityWebRequest.Result.Success)
            {
                Log.Warning("[ALVITIA EventHooks] ❌ Failed to confirm event '" + evt.title + "': " + req.error);
            }
            else
            {
                Log.Message("[ALVITIA EventHooks] ✅ Confirmed event '" + evt.title + "' sent to backend.");
            }
        }
        catch (Exception ex)
        {
            Log.Error("[ALVITIA EventHooks] Confirm POST failed: " + ex.Message);
        }
    }
}
}
