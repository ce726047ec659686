/*
 * Reports that a player is in a running colony by posting a small form to a fixed presence
 * endpoint about every 20 seconds. A GameComponent gives the static PlayerHeartbeat a per-frame
 * call on the main thread and resets its timer whenever a game is loaded or started. Each Tick
 * checks that play is underway, that DKSession reports a server connection and that a colony id
 * exists. It then waits out a startup delay with random jitter before sending. Sends don't block:
 * the request finishes later, and its callback counts consecutive failures for throttled warnings.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using UnityEngine;
using UnityEngine.Networking;
using Verse;   // required for IExposable, GameComponent, Scribe
using TCPNetwork;

using DK_Patches.Helpers;

namespace DK_Patches
{
    /// <summary>
    /// Simple per-game component. Calls PlayerHeartbeat.Tick() on every frame update (main thread).
    /// Because it is a GameComponent, RimWorld will route LoadedGame/StartedNewGame to it when
    /// world + map are set up (and it doesn't require [StaticConstructorOnStartup] or any preloader key management).
    /// </summary>
    public class PlayerHeartbeatComponent : GameComponent  // <-- IMPORTANT: inherit GameComponent
    {
        /// <summary>
        /// RimWorld creates game components through a constructor taking the Game, so this
        /// signature must stay.
        /// </summary>
        public PlayerHeartbeatComponent(Game game) { }

        public override void LoadedGame()
        {
            // Resetting on load and on new game gives each session a fresh warm-up delay and
            // failure count.
            PlayerHeartbeat.Reset();
        }

        public override void StartedNewGame()
        {
            PlayerHeartbeat.Reset();
        }

        // Call every frame update on main thread for this Game instance.
        public override void GameComponentUpdate()
        {
            PlayerHeartbeat.Tick();
        }
    }

    /// <summary>
    /// Static heartbeat with Verbose logging so we can prove the endpoint is called.
    /// </summary>
    public static class PlayerHeartbeat
    {
        const bool VERBOSE = true; // <- set false later if you want quieter logs

        /// <summary>
        /// Unix seconds of the next allowed send, where -1 means not yet scheduled.
        /// </summary>
        private static long _nextSendUtc = -1;
        /// <summary>
        /// Stays -1 until it is drawn, then keeps the same offset for the session.
        /// </summary>
        private static int _jitterSeconds = -1;
        /// <summary>
        /// Number of failed sends in a row. It is zeroed by a success or by Reset.
        /// </summary>
        private static int _failCount = 0;

        const string HeartbeatUrl = "https://sync.example/DkPatches/Presence/heartbeat.php";
        const int IntervalSeconds = 20;

        public static void Tick()
        {
            // Only send once the game is actually running a session.
            if (Current.ProgramState != ProgramState.Playing) return;
            if (Find.TickManager == null) return; // belt & suspenders
            // The connection state and colony id are refreshed from DKSession before their values
            // are read.
            DKSession.CheckServerConnection();
            if (!DKSession.IsConnectedToTrustedServer) return;
            DKSession.InitializeColonyId();
            if (string.IsNullOrEmpty(DKSession.ColonyId)) return;

            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            // jitter so many clients don't align
            if (_jitterSeconds < 0) _jitterSeconds = Rand.RangeInclusive(0, 5);
            // The first send is 5 to 10 seconds after the first Tick that gets this far. For
            // example, jitter 3 at now = 1000 schedules 1008.
            if (_nextSendUtc < 0) _nextSendUtc = now + 5 + _jitterSeconds; // startup warm-up

            if (now < _nextSendUtc) return;
            // The next send is rescheduled before this one goes out, so a failed or slow request
            // still waits the full 20 seconds. For example, sending at 1008 sets the next send to
            // 1028.
            _nextSendUtc = now + IntervalSeconds;

            // Build metadata
            var username = TryParseUsername(DKSession.ColonyId);
            var colonyName = Find.CurrentMap?.info?.parent?.LabelCap ?? "";
            var server = Network.Ip + ":" + Network.Port;

            // Verbose: tell us we are actually sending
            Log.Message($"[ALVITIA Heartbeat] ▶ Sending heartbeat ({username} | {colonyName} | {server})");

            SendHeartbeat(DKSession.ColonyId, username, colonyName, server);
        }

        public static void Reset()
        {
            _nextSendUtc = -1;
            _jitterSeconds = -1;
            _failCount = 0;
        }

        /// <summary>
        /// Takes the text before the first dash, so "abc-123" gives "abc". No dash, or a dash at
        /// index 0, gives an empty string. colonyId is never empty here because Tick returns
        /// earlier.
        /// </summary>
        private static string TryParseUsername(string colonyId)
        {
            int dash = colonyId.IndexOf('-');
            return dash > 0 ? colonyId.Substring(0, dash) : "";
        }

        private static void SendHeartbeat(string colonyId, string username, string colonyName, string server)
        {
            try
            {
                var form = new WWWForm();
                form.AddField("colonyId", colonyId);
                form.AddField("username", username ?? "");
                form.AddField("colonyName", colonyName ?? "");
                form.AddField("server", server ?? "");
                form.AddField("ts", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());

                var req = UnityWebRequest.Post(HeartbeatUrl, form);
                // The timeout is in seconds.
                req.timeout = 8;

                // The callback runs later, when the request finishes. The request is disposed
                // there because it must outlive this method.
                req.SendWebRequest().completed += _ =>
                {
                    try
                    {
                        bool ok = (req.result == UnityWebRequest.Result.Success);
                        if (!ok)
                        {
                            _failCount++;
                            // Warns on the first failure and then on every 20th in a row. With
                            // 20-second sends, a lasting outage logs about once every 400 seconds.
                            if (_failCount == 1 || _failCount % IntervalSeconds == 0)
                                Log.Warning($"[ALVITIA Heartbeat] Failed ({_failCount}): {req.responseCode} {req.error}");
                        }
                        else
                        {
                            _failCount = 0;
                        }
                    }
                    finally
                    {
                        req.Dispose();
                    }
                };
            }
            catch (Exception ex)
            {
                // Only errors thrown while building or starting the request land here. Network
                // failures are counted in the callback instead.
                _failCount++;
                Log.Warning("[ALVITIA Heartbeat] ✖ Exception: " + ex.Message);
            }
        }
    }
}
