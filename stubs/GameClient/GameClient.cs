/*
 * Stand-in for the multiplayer client mod that the mod reflects on: SaveManager writes the current
 * game to a save file and sends it (here: logs that it went to the server); Network holds the
 * address of the server the client is connected to, empty until a run connects it.
 */
using System.IO;
using Verse;

namespace GameClient.Managers
{
    public static class SaveManager
    {
        public static void ForceSave()
        {
            Game game = Current.Game;
            string saves = Path.Combine(Path.GetDirectoryName(GenFilePaths.ConfigFolderPath.TrimEnd('/', '\\')), "Saves");
            Directory.CreateDirectory(saves);
            string file = Path.Combine(saves, "ServerSave.rws");
            File.WriteAllText(file, $"<savegame><ticksGame>{game.tickManager.TicksGame}</ticksGame>" +
                                    $"<colony>{game.CurrentMap?.info.parent?.LabelCap}</colony></savegame>");
            Log.Message("[GameClient] Saved game to " + file);
            SendSaveToServer();
        }

        public static void SendSaveToServer() => Log.Message($"[GameClient] Save sent to server {TCPNetwork.Network.Ip}:{TCPNetwork.Network.Port}.");
    }
}

namespace TCPNetwork
{
    public static class Network
    {
        public static string Ip = "";
        public static string Port = "";
    }
}
