/*
 * Holds a case-insensitive set of XML file names read from a whitelist zip. ParseFromZipBytes
 * reads only the archive's entry list and returns a new set. Set or Clear then swaps that set in
 * whole, and Names exposes the current set read-only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using UnityEngine.Networking;

namespace DK_Patches
{
    internal static class RemoteWhitelist
    {
        private static HashSet<string> _names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static void Clear() => _names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static void Set(HashSet<string> names)
        {
            // Null is replaced with an empty set. A set that is passed in is kept as given,
            // including its comparer.
            _names = names ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        public static IReadOnlyCollection<string> Names => _names;

        /// <summary>
        /// Extract file names (basenames) from a whitelist zip into a HashSet.
        /// We only read headers -> names, no file content needed.
        /// </summary>
        public static HashSet<string> ParseFromZipBytes(byte[] zipBytes)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var ms = new MemoryStream(zipBytes))
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Read))
            {
                foreach (var entry in zip.Entries)
                {
                    // Only the base file name is kept, so "Defs/a.xml" and "Other/A.xml" count as
                    // one entry.
                    if (string.IsNullOrEmpty(entry.Name)) continue; // folder entries have empty name
                    if (!entry.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) continue;

                    // Keep exact basename only (what we want to enforce)
                    set.Add(entry.Name);
                }
            }
            return set;
        }

    }
}
