/*
 * Appends UTC-stamped lines to a local sync log and rolls the file to a single .bak once it
 * reaches 1,000,000 bytes, so about 2 MB is kept at most. Any error is caught and dropped.
 */
using System;
using System.IO;

namespace DK_Patches
{
    internal static class DKLog
    {
        private const long MaxBytes = 1_000_000; // ~1 MB; rotate to .bak

        public static void Write(string msg)
        {
            try
            {
                Paths.Ensure();
                RotateIfNeeded();
                var line = $"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff}Z] {msg}\n";
                File.AppendAllText(Paths.LogFile, line);
            }
            catch { /* swallow – never break gameplay for logging */ }
        }

        private static void RotateIfNeeded()
        {
            try
            {
                if (!File.Exists(Paths.LogFile)) return;
                var fi = new FileInfo(Paths.LogFile);
                if (fi.Length < MaxBytes) return;

                // The old backup is deleted first because File.Move fails when the target file
                // exists.
                if (File.Exists(Paths.LogFileBak)) File.Delete(Paths.LogFileBak);
                File.Move(Paths.LogFile, Paths.LogFileBak);
            }
            catch { /* ignore */ }
        }
    }
}
