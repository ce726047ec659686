/*
 * Builds every on-disk location under a DKPatches folder inside the game's config folder, covering
 * the download cache, backups and logs. Each path is computed on every read. Call Ensure before
 * writing; creating a folder that already exists does nothing.
 */
using System.IO;
using Verse;

namespace DK_Patches
{
    internal static class Paths
    {
        public static string Config => GenFilePaths.ConfigFolderPath;

        public static string Root => Path.Combine(Config, "DKPatches");
        public static string Cache => Path.Combine(Root, "Cache");
        public static string BackupRoot => Path.Combine(Root, "Backup");
        public static string Logs => Path.Combine(Root, "Logs");

        public static string PayloadZipCache => Path.Combine(Cache, "payload.zip");
        public static string WhitelistZipCache => Path.Combine(Cache, "whitelist.zip");

        public static string LogFile => Path.Combine(Logs, "ConfigSync.log");
        public static string LogFileBak => Path.Combine(Logs, "ConfigSync.log.bak");

        public static string LoginDataFile => Path.Combine(Root, "LoginData.json");

        public static void Ensure()
        {
            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(Cache);
            Directory.CreateDirectory(BackupRoot);
            Directory.CreateDirectory(Logs);
        }
    }
}
