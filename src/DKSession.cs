/*
 * Holds who the player is and where the client is connected. ColonyId comes from the launcher's
 * login file (LoginData.json in the DKPatches folder) and is kept once known.
 * IsConnectedToTrustedServer is refreshed by CheckServerConnection: true only with a colony id
 * while the multiplayer client is connected to the trusted game server.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using TCPNetwork;

namespace DK_Patches.Helpers
{
    public static class DKSession
    {
        private const string TrustedServerHost = "zelora.example";

        public static string ColonyId { get; private set; } = "";
        public static bool IsConnectedToTrustedServer { get; private set; }

        public static void InitializeColonyId()
        {
            if (!string.IsNullOrEmpty(ColonyId)) return;
            try
            {
                var login = JsonConvert.DeserializeObject<LoginData>(File.ReadAllText(Paths.LoginDataFile));
                ColonyId = login?.UID?.Trim() ?? "";
            }
            catch (Exception ex)
            {
                ColonyId = "";
                DKLog.Write("No colony id: cannot read " + Paths.LoginDataFile + ": " + ex.Message);
            }
        }

        public static void CheckServerConnection()
        {
            IsConnectedToTrustedServer = !string.IsNullOrEmpty(ColonyId) && Network.Ip == TrustedServerHost;
        }
    }
}
