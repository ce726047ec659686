/*
 * Downloads a zip from the configured safe-list URL, keeps the file names of its .xml entries, and
 * shows them as a searchable, scrolling list. All state sits in static fields shared across calls.
 * ResetForNewMenu clears it. EnsureLoadedAsyncOnce queues at most one download per reset and
 * writes SafeXmlNames, LastLoadError and the flags. DrawPanelContents reads those fields every
 * frame to pick a status line and a body. Each row label comes from BuildDisplayEntries, which
 * pulls a workshop id out of a file name's digits and looks up that mod's name in the Steam
 * workshop folder of the library that holds the game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using UnityEngine;
using Verse;

namespace DK_Patches
{
    internal static class Patch_ModWhitelistPanel_UI
    {
        /// <summary>
        /// Search box text, kept between frames because the text field hands back the edited string
        /// on every draw.
        /// </summary>
        public static string Search = "";
        /// <summary>
        /// Scroll offset, passed by ref to BeginScrollView so the position survives from frame to
        /// frame.
        /// </summary>
        public static Vector2 Scroll = Vector2.zero;

        /// <summary>
        /// Set true only after a download and parse succeed, and reset to false on failure.
        /// </summary>
        public static bool LoadedThisMenu = false;
        /// <summary>
        /// True from the moment the load is queued until the long event's finally block runs.
        /// </summary>
        public static bool LoadingNow = false;

        /// <summary>
        /// Case-insensitive set of .xml file names. A successful load replaces the whole set, and a
        /// failure clears it.
        /// </summary>
        public static HashSet<string> SafeXmlNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds either a short message or full exception text. Any non-empty value makes the panel
        /// show the failure instead of rows.
        /// </summary>
        public static string LastLoadError = null;
        /// <summary>
        /// Latched by the first EnsureLoadedAsyncOnce call, so a failed load is not retried until
        /// ResetForNewMenu clears it.
        /// </summary>
        public static bool AttemptedThisMenu = false;

        /// <summary>
        /// These names are never listed. They are removed after the download and skipped again
        /// while display entries are built, with case ignored.
        /// </summary>
        private static readonly HashSet<string> HardExclusions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "ModsConfig.xml",
        "Prefs.xml",
        "RemoteSyncMod.xml"
    };

        /// <summary>
        /// Yields an empty string when the settings or the URL are null, so one emptiness check
        /// later covers both cases.
        /// </summary>
        private static string SafeListZipUrl => (RemoteSyncMod.Settings?.whitelistZipUrl ?? "").Trim();

        /// <summary>
        /// Each message goes both to DKLog and to the game log, with different prefixes.
        /// </summary>
        private static void UIlog(string msg)
        {
            DKLog.Write("[SafeList] " + msg);
            Verse.Log.Message("[ALVITIA Patches] [SafeList] " + msg);
        }

        /// <summary>
        /// Puts every field back to its starting value, so the next EnsureLoadedAsyncOnce call
        /// downloads again.
        /// </summary>
        public static void ResetForNewMenu()
        {
            Search = "";
            Scroll = Vector2.zero;

            LoadedThisMenu = false;
            LoadingNow = false;

            SafeXmlNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            LastLoadError = null;
            AttemptedThisMenu = false;
        }

        /// <summary>
        /// The work runs inside a long event with doAsynchronously false, and GetResult blocks on
        /// the HTTP call. The download therefore runs on the main thread behind the "Loading safe
        /// mods…" screen, not in the background.
        /// </summary>
        public static void EnsureLoadedAsyncOnce()
        {
            // Repeated calls, for example one per frame, return here after the first, whatever the
            // outcome of that first attempt.
            if (AttemptedThisMenu) return;
            AttemptedThisMenu = true;

            if (LoadedThisMenu) return;
            if (LoadingNow) return;

            // LoadingNow is set before queueing, so the panel shows the loading status right away.
            // LastLoadError is cleared so an old error is not shown meanwhile.
            LoadingNow = true;
            LastLoadError = null;

            // The URL is read once, now, and captured by the lambda.
            string url = SafeListZipUrl;
            UIlog("EnsureLoadedAsyncOnce called. url=" + (string.IsNullOrEmpty(url) ? "(empty)" : url));

            // Run download as a long event, then apply results.
            Verse.LongEventHandler.QueueLongEvent(() =>
            {
                try
                {
                    // With no URL, the load ends with an error message and LoadedThisMenu stays
                    // false. The finally block still clears LoadingNow.
                    if (string.IsNullOrEmpty(url))
                    {
                        SafeXmlNames.Clear();
                        LastLoadError = "No safe-list URL configured.";
                        UIlog("Abort: URL empty.");
                        return;
                    }

                    // Force TLS 1.2 (helps HttpClient in older Mono/.NET)
                    try
                    {
                        // This assignment has its own try, so a runtime that rejects one of the
                        // protocol flags does not stop the download.
                        ServicePointManager.SecurityProtocol =
                            SecurityProtocolType.Tls |
                            SecurityProtocolType.Tls11 |
                            SecurityProtocolType.Tls12;
                    }
                    catch { }

                    // Download ZIP bytes (max 20s)
                    byte[] zipBytes;
                    // With a 20-second timeout, a slow server, a timeout or a non-success status
                    // throws, and the outer catch records it as the load error.
                    using (var http = new HttpClient())
                    {
                        http.Timeout = TimeSpan.FromSeconds(20);
                        http.DefaultRequestHeaders.UserAgent.ParseAdd("DK_Patches/1.0");
                        zipBytes = http.GetByteArrayAsync(url).GetAwaiter().GetResult();
                    }

                    // The null-safe length only affects this log line.
                    UIlog("Downloaded bytes=" + (zipBytes?.Length ?? 0));

                    // Parse ZIP -> extract .xml names
                    var names = ParseZipToXmlNames(zipBytes);
                    // Entries that live in different folders but share a file name have already
                    // collapsed into one name here.
                    UIlog("Zip parsed xml count=" + names.Count);

                    // HardExclusions
                    names.RemoveWhere(n => HardExclusions.Contains(n));
                    // Exclusions are applied before publishing, so SafeXmlNames never holds those
                    // names after a successful load.
                    UIlog("After exclusions xml count=" + names.Count);

                    // Apply results
                    SafeXmlNames = names;
                    // The finished set is swapped in with one reference assignment before the
                    // flags change.
                    LoadedThisMenu = true;
                    LastLoadError = null;
                }
                catch (Exception ex)
                {
                    // On any failure the list empties and the full exception text becomes the
                    // error, which the panel prints in its body.
                    SafeXmlNames.Clear();
                    LoadedThisMenu = false;
                    LastLoadError = ex.ToString();
                    UIlog("FAILED: " + ex);
                }
                finally
                {
                    // Runs on every path, including the early return for an empty URL, so
                    // LoadingNow cannot stay stuck at true.
                    LoadingNow = false;
                    UIlog("Finished. LoadedThisMenu=" + LoadedThisMenu + " LoadingNow=" + LoadingNow);
                }
            }, "Loading safe mods…", doAsynchronously: false, null);
        }

        // -------------------------
        // Parse ZIP
        // -------------------------
        private static HashSet<string> ParseZipToXmlNames(byte[] zipBytes)
        {
            // Only each entry's bare file name is kept, and comparison ignores case. For example,
            // "a/Foo.xml" and "b/foo.XML" yield one name, and folder entries are skipped because
            // their Name is empty.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            using (var ms = new MemoryStream(zipBytes))
            using (var za = new ZipArchive(ms, ZipArchiveMode.Read))
            {
                // Optional: dump entries for debugging
                DKLog.Write($"[SafeList] ZIP entries total: {za.Entries.Count}");

                // Every entry is logged before filtering, whether or not it ends up in the set.
                foreach (var entry in za.Entries)
                {
                    DKLog.Write($"[SafeList] ZIP entry: FullName='{entry.FullName}' Name='{entry.Name}' Size={entry.Length}");

                    // Entry.Name is just the filename portion (no folders)
                    if (string.IsNullOrEmpty(entry.Name)) continue;

                    // Require .xml at the end
                    if (!entry.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Adding a name already present does nothing, so duplicates across folders are
                    // dropped silently.
                    set.Add(entry.Name);
                }
            }

            return set;
        }

        /// <summary>
        /// Only outer's size is used: inner is placed at (8,8) with an 8-pixel margin on every
        /// side. Elements are stacked by advancing y: header, description, status, search box, and
        /// a scroll area that takes the remaining height.
        /// </summary>
        public static void DrawPanelContents(Rect outer)
        {
            // Layout constants
            Rect inner = new Rect(8f, 8f, outer.width - 16f, outer.height - 16f);
            // y grows by each element's height plus a gap. For example, the 30-pixel header
            // advances it by 34.
            float y = inner.y;
            float w = inner.width;

            // Header
            Verse.Text.Font = GameFont.Medium;
            Verse.Text.Anchor = TextAnchor.UpperLeft;
            Verse.Text.WordWrap = true;

            Verse.Widgets.Label(new Rect(inner.x, y, w, 30f), "Safe Mods List");
            y += 34f;

            // Description
            Verse.Text.Font = GameFont.Small;
            Verse.Widgets.Label(new Rect(inner.x, y, w, 60f),
                "These mods are SAFE to change.\n" +
                "(They’re excluded from server enforcement —\nno restart needed ^-^)");
            y += 74f;

            // Status line (NO spinner)
            string status;
            // Loading takes priority over an error, and an error over the count. The count
            // therefore shows only when neither is set.
            if (LoadingNow)
                status = "Loading safe list…";
            else if (!string.IsNullOrEmpty(LastLoadError))
                status = "Safe list failed to load.";
            else
                status = $"Safe mods: {SafeXmlNames.Count}";

            // Teal only when loading has finished with no error. Otherwise amber, which includes
            // the "No safe-list URL configured." case.
            GUI.color = (!LoadingNow && string.IsNullOrEmpty(LastLoadError))
                ? new Color(0.60f, 1.00f, 0.85f)
                : new Color(1.00f, 0.85f, 0.40f);

            Verse.Widgets.Label(new Rect(inner.x, y, w, 22f), status);
            GUI.color = Color.white;
            y += 28f;

            // Search
            Verse.Widgets.Label(new Rect(inner.x, y, w, 22f), "Search:");
            y += 22f;

            // The ?? "" guards against a null Search, so the text field always gets a string.
            Search = Verse.Widgets.TextField(new Rect(inner.x, y, w, 28f), Search ?? "");
            y += 36f;

            // Scroll area
            Rect scrollView = new Rect(inner.x, y, w, inner.yMax - y);
            // The section fills from the current y to the bottom of inner, so all the spare height
            // goes to the list.
            Verse.Widgets.DrawMenuSection(scrollView);

            // Build display list (safe) hard-exclusions already removed in SafeXmlNames
            var entries = BuildDisplayEntries(SafeXmlNames, Search);

            // Content height is 26 per row plus 8 of padding, but never less than the visible
            // height minus 8. For example, 30 rows give 788, which scrolls in a 400-pixel area.
            float viewH = Mathf.Max(scrollView.height - 8f, entries.Count * 26f + 8f);
            // The view is 16 pixels narrower than the section to leave room for the vertical
            // scrollbar, which is always shown.
            Rect viewRect = new Rect(0f, 0f, scrollView.width - 16f, viewH);

            // The scroll view sits 6 pixels inside the drawn section border.
            Rect inside = scrollView.ContractedBy(6f);
            Verse.Widgets.BeginScrollView(inside, ref Scroll, viewRect, true);

            float rowY = 4f;

            // Row style
            var oldFont = Verse.Text.Font;
            var oldAnchor = Verse.Text.Anchor;
            var oldWrap = Verse.Text.WordWrap;

            Verse.Text.Font = GameFont.Small;
            Verse.Text.Anchor = TextAnchor.MiddleLeft;
            Verse.Text.WordWrap = false;

            // An error replaces the rows with a wrapped red label up to 200 pixels tall that holds
            // the whole error text.
            if (!string.IsNullOrEmpty(LastLoadError))
            {
                GUI.color = new Color(1.0f, 0.6f, 0.6f);
                Verse.Text.Anchor = TextAnchor.UpperLeft;
                Verse.Text.WordWrap = true;
                Widgets.Label(new Rect(6f, rowY, viewRect.width - 12f, 200f),
        "Could not load safe list.\n\n" + LastLoadError);
                Verse.Text.Anchor = TextAnchor.MiddleLeft;
                Verse.Text.WordWrap = false;
                GUI.color = Color.white;
            }
            else if (LoadingNow)
            {
                Verse.Widgets.Label(new Rect(6f, rowY, viewRect.width - 12f, 22f), "Loading…");
            }
            else if (entries.Count == 0)
            {
                Verse.Widgets.Label(new Rect(6f, rowY, viewRect.width - 12f, 22f), "No matches.");
            }
            else
            {
                for (int i = 0; i < entries.Count; i++)
                {
                    Rect rowRect = new Rect(6f, rowY, viewRect.width - 12f, 26f);

                    // Even-indexed rows get a faint white box, which gives alternating stripes.
                    if (i % 2 == 0)
                        Verse.Widgets.DrawBoxSolid(rowRect, new Color(1f, 1f, 1f, 0.03f));

                    // The group makes the label rectangle relative to the row, with 6 pixels of
                    // inner padding.
                    GUI.BeginGroup(rowRect);
                    Rect labelRect = new Rect(6f, 0f, rowRect.width - 12f, rowRect.height);

                    string txt = entries[i] ?? "";
                    // Truncation happens only when the measured width overflows, so short names
                    // are left exactly as they are.
                    if (Verse.Text.CalcSize(txt).x > labelRect.width)
                        txt = Verse.GenText.Truncate(txt, labelRect.width);

                    Verse.Widgets.Label(labelRect, txt);
                    GUI.EndGroup();

                    rowY += 26f;
                }
            }

            // Restore settings
            Verse.Text.Font = oldFont;
            Verse.Text.Anchor = oldAnchor;
            Verse.Text.WordWrap = oldWrap;

            GUI.color = Color.white;
            Verse.Widgets.EndScrollView();

            // Restore overall
            Verse.Text.Font = GameFont.Small;
            Verse.Text.Anchor = TextAnchor.UpperLeft;
            Verse.Text.WordWrap = true;
            GUI.color = Color.white;
        }

        private static List<string> BuildDisplayEntries(IEnumerable<string> xmlNames, string search)
        {
            // Each name is labelled in this order: the installed mod's name if one is found,
            // otherwise "Workshop <id>", otherwise the raw file name. With a search, a name is
            // kept when either its label or its file name contains the text, ignoring case. Labels
            // are then made unique and sorted, so two files that resolve to the same mod show
            // once.
            var entries = new List<string>();
            if (xmlNames == null) return entries;

            // Search text is trimmed, so a box holding only spaces applies no filter.
            string s = (search ?? "").Trim();
            bool hasSearch = !string.IsNullOrEmpty(s);

            foreach (var xml in xmlNames)
            {
                if (string.IsNullOrEmpty(xml)) continue;
                // This check repeats the exclusion for any set passed in, including one that never
                // went through the download path.
                if (HardExclusions.Contains(xml)) continue;

                // For example, "Mod_1234567890.xml" gives the id "1234567890", while
                // "Prefs_v2.xml" gives null and is labelled by its file name.
                string wid = TryExtractWorkshopId(xml);

                // 1) Try to resolve real mod name from local Steam workshop install (best data you have locally)
                string resolved = WorkshopResolver.TryResolveWorkshopName(wid);

                // 2) Display label:
                // - Workshop id -> installed name if found
                // - otherwise -> "Workshop " + id
                // - no workshop id -> show local xml file name
                string label = !string.IsNullOrEmpty(resolved)
                    ? resolved
                    : (wid != null ? ("Workshop " + wid) : xml);

                // --- SEARCH MATCHING ---
                if (hasSearch)
                {
                    // Match display label OR the xml name
                    bool match =
                        label.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        xml.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0;

                    if (!match) continue;
                }

                entries.Add(label);
            }

            // Dedupe + sort
            entries = entries.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The sort ignores case and uses ordinal order, so the list order is the same on every
            // machine.
            entries.Sort(StringComparer.OrdinalIgnoreCase);

            return entries;
        }

        // Extract the Workshop ID out of the XML filename
        private static string TryExtractWorkshopId(string xmlName)
        {
            // All digits anywhere in the name are joined, even when they are not next to each
            // other. For example, "12345_678.xml" gives "12345678", and fewer than 8 digits in
            // total gives null.
            if (string.IsNullOrEmpty(xmlName)) return null;

            // pull all digits out of the filename
            string digits = new string(xmlName.Where(char.IsDigit).ToArray());

            // require a decent length so we don't accidentally match random numbers
            if (digits.Length >= 8)
                return digits;

            return null;
        }

        // Try to figure out the actual mod from steam workshop locally installed files. Non-essential as it only gets mods installed locally.
        // BUT requires a mod to be subscribed via workshop to actually pull name. 
        private static string TryResolveWorkshopName(string workshopId)
        {
            if (string.IsNullOrEmpty(workshopId)) return null;

            try
            {
                // Typical Steam workshop folder (RimWorld app id = 294100)
                string[] candidates = new[]
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                        "Steam", "steamapps", "workshop", "content", "294100", workshopId),

                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        ".steam", "steam", "steamapps", "workshop", "content", "294100", workshopId),

                    // Flatpak / alt paths some Linux setups use
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        ".var", "app", "com.valvesoftware.Steam", ".local", "share", "Steam",
                        "steamapps", "workshop", "content", "294100", workshopId),
                };

                foreach (var folder in candidates)
                {
                    string aboutXml = Path.Combine(folder, "About", "About.xml");
                    if (!File.Exists(aboutXml))
                        continue;

                    var doc = new XmlDocument();
                    doc.Load(aboutXml);

                    // About.xml: <ModMetaData><name>...</name></ModMetaData>
                    var nameNode = doc.SelectSingleNode("//ModMetaData/name");
                    if (nameNode != null && !string.IsNullOrWhiteSpace(nameNode.InnerText))
                        return nameNode.InnerText.Trim();
                }
            }
            catch { /* ignore */ }

            return null;
        }
        /// <summary>
        /// Works from the game's own install path: it goes up to the nearest folder that holds
        /// "steamapps", then reads About.xml under steamapps/workshop/content/294100/&lt;id&gt;
        /// there. Each step returns null or false when its piece is missing, so the caller falls
        /// back to the generic label.
        /// </summary>
        internal static class WorkshopResolver
        {
            // --- RimWorld install root (works on Win + Linux) ---
            public static string GetRimWorldInstallRoot()
            {
                try
                {
                    // RimWorld\Data\
                    string dataPath = Application.dataPath;
                    // The parent of Application.dataPath is taken as the install root. For
                    // example, a data path of X/Game/Data gives X/Game.
                    if (string.IsNullOrEmpty(dataPath)) return null;

                    // Walk up 1 level -> RimWorld root
                    var parent = Directory.GetParent(dataPath);
                    return parent != null ? parent.FullName : null;
                }
                catch { return null; }
            }

            // --- Find Steam LIBRARY root by walking up from RimWorld root ---
            public static bool TryGetSteamLibraryRootFromRimWorldPath(string rimWorldRoot, out string libraryRoot)
            {
                libraryRoot = null;
                if (string.IsNullOrEmpty(rimWorldRoot)) return false;

                try
                {
                    // Checks the folder itself and then each parent in turn. For example, starting
                    // at .../Steam/steamapps/common/RimWorld, the first match is .../Steam,
                    // because .../Steam/steamapps exists. Any exception, such as denied access,
                    // ends with false.
                    var cur = new DirectoryInfo(rimWorldRoot);

                    // Walk up until we find a folder that contains "steamapps"
                    while (cur != null)
                    {
                        string candidate = Path.Combine(cur.FullName, "steamapps");
                        if (Directory.Exists(candidate))
                        {
                            libraryRoot = cur.FullName;
                            return true;
                        }
                        cur = cur.Parent;
                    }
                }
                catch { }

                return false;
            }

            public static string GetWorkshopContent294100FromLibraryRoot(string libraryRoot)
            {
                if (string.IsNullOrEmpty(libraryRoot)) return null;

                // Returns null when this library has no workshop content folder for the game.
                string p = Path.Combine(libraryRoot, "steamapps", "workshop", "content", "294100");
                return Directory.Exists(p) ? p : null;
            }

            // --- Path-based resolver (no HOME guessing needed) ---
            public static string TryResolveWorkshopName(string workshopId)
            {
                if (string.IsNullOrEmpty(workshopId)) return null;

                try
                {
                    string rwRoot = GetRimWorldInstallRoot();
                    if (string.IsNullOrEmpty(rwRoot)) return null;

                    if (!TryGetSteamLibraryRootFromRimWorldPath(rwRoot, out string libRoot) || string.IsNullOrEmpty(libRoot))
                        return null;

                    string wsContent = GetWorkshopContent294100FromLibraryRoot(libRoot);
                    if (string.IsNullOrEmpty(wsContent)) return null;

                    // Only the library that holds the game install is searched, so mods kept in
                    // another Steam library resolve to no name.
                    string aboutXml = Path.Combine(wsContent, workshopId, "About", "About.xml");
                    if (!File.Exists(aboutXml)) return null;

                    var doc = new XmlDocument();
                    doc.Load(aboutXml);

                    var nameNode = doc.SelectSingleNode("//ModMetaData/name");
                    // The name is trimmed, so a missing node or a name made only of whitespace
                    // returns null.
                    string name = nameNode != null ? nameNode.InnerText?.Trim() : null;

                    return string.IsNullOrEmpty(name) ? null : name;
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged, as a warning, and the caller falls
                    // back to the generic label.
                    Log.Warning("[ALVITIA Patches] WorkshopResolver failed: " + ex.Message);
                    return null;
                }
            }
        }
    }
}
