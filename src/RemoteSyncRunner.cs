/*
 * Pulls a settings payload ZIP, and optionally a whitelist ZIP, from URLs in
 * RemoteSyncMod.Settings and merges each payload XML into the local config folder, but only while
 * the game is at the main menu (ProgramState.Entry). TrySyncOncePerFlow or QueueSync schedules a
 * background long event, and DoSyncBlocking then waits on DoSyncAsync for the downloads.
 * DoSyncAsync hands the payload bytes to ApplyZipKeyMerge. Each payload file that is on neither
 * the whitelist nor the hard exclusion list is created, left alone, key-merged with server values
 * winning, or overwritten, and the old local copy is saved to a timestamped backup folder before
 * any change. The static syncedThisFlow flag, shared with ResetFlowFlag, limits syncing to once
 * per flow, and each run's outcome travels back in a SyncResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace DK_Patches
{
    public static class RemoteSyncRunner
    {
        /// <summary>
        /// Carries one run's outcome from DoSyncAsync and ApplyZipKeyMerge back to DoSyncBlocking.
        /// A non-empty Error is only ever set before the merge starts, so it means no local file
        /// was touched.
        /// </summary>
        private class SyncResult
        {
            public string Error;
            /// <summary>
            /// Number of names in the downloaded whitelist. It is zero when no whitelist URL is set
            /// or when the download or parse failed.
            /// </summary>
            public int WhitelistCount;
            /// <summary>
            /// Distinct payload XML names that passed every filter in ApplyZipKeyMerge, whether or
            /// not their local files end up changed.
            /// </summary>
            public int ConsideredCount;
            /// <summary>
            /// Names of the local files written in this run, in processing order. An empty list
            /// means no on-screen message is shown.
            /// </summary>
            public List<string> ChangedFiles = new List<string>();
        }

        /// <summary>
        /// Clears the once-per-flow guard so the next TrySyncOncePerFlow call can queue again. The
        /// menu and Options patches call it when the menu is created and when Options opens or
        /// closes.
        /// </summary>
        public static void ResetFlowFlag()
        {
            syncedThisFlow = false;
            DKLog.Write("Flow flag reset.");
        }

        /// <summary>
        /// Gate used at every entry point: it returns true only at ProgramState.Entry and logs the
        /// caller's reason otherwise. It is checked again inside the queued long event because the
        /// state can change between queueing and running.
        /// </summary>
        private static bool AllowSyncRightNow(string reason)
        {
            ProgramState ps = Current.ProgramState;
            if (ps != ProgramState.Entry)
            {
                DKLog.Write($"SYNC BLOCKED ({reason}) - ProgramState={ps}");
                Log.Message($"[ALVITIA Patches] ConfigSyncRemote - Sync blocked ({reason}). ProgramState={ps}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The flag is set only after the state check passes, so a call blocked outside the main
        /// menu still leaves room for a later call from the menu. Setting it before queueing means
        /// repeated calls in one flow queue a single long event.
        /// </summary>
        public static void TrySyncOncePerFlow()
        {
            if (!AllowSyncRightNow("TrySyncOncePerFlow")) return;
            if (syncedThisFlow) return;

            syncedThisFlow = true;
            DKLog.Write("Queueing sync (once per flow).");
            QueueSync();
        }

        /// <summary>
        /// Runs DoSyncBlocking as an asynchronous long event with the loading text shown. Unlike
        /// TrySyncOncePerFlow it neither reads nor sets the flow flag, so every call queues another
        /// run.
        /// </summary>
        public static void QueueSync()
        {
            if (!AllowSyncRightNow("QueueSync")) return;

            LongEventHandler.QueueLongEvent(() =>
            {
                DoSyncBlocking();
            }, "Applying server config…", doAsynchronously: true, null, showExtraUIInfo: true);
        }

        /// <summary>
        /// Body of the long event: it blocks on DoSyncAsync, then logs or reports the outcome. Any
        /// exception is logged here instead of escaping the long event.
        /// </summary>
        private static void DoSyncBlocking()
        {
            if (!AllowSyncRightNow("DoSyncBlocking")) return;

            try
            {
                Paths.Ensure();

                // GetAwaiter().GetResult() waits synchronously and rethrows the original exception
                // rather than an AggregateException, so the catch below logs the real error.
                SyncResult result = DoSyncAsync().GetAwaiter().GetResult();

                if (!string.IsNullOrEmpty(result.Error))
                {
                    Log.Warning($"[ALVITIA Patches] ConfigSyncRemote - {result.Error}");
                    DKLog.Write("ERROR: " + result.Error);
                    return;
                }

                DKLog.Write($"WhitelistCount={result.WhitelistCount} Considered={result.ConsideredCount} Changed={result.ChangedFiles.Count}");

                if (result.ChangedFiles.Count == 0)
                {
                    DKLog.Write("No config changes detected.");
                    return;
                }

                // The on-screen message is queued to run once the long event has finished instead
                // of being raised from the worker. The closure captures result.
                LongEventHandler.ExecuteWhenFinished(() =>
                {
                    Messages.Message(
                        $"Synced {result.ChangedFiles.Count} configs (of {result.ConsideredCount})",
                        MessageTypeDefOf.PositiveEvent,
                        historical: false
                    );
                });
                PromptRestartChoice();

                DKLog.Write("Changed XMLs: " + string.Join(", ", result.ChangedFiles));
            }
            catch (Exception e)
            {
                Log.Error("[ALVITIA Patches] ConfigSyncRemote - Sync failed: " + e);
                DKLog.Write("EXCEPTION: " + e);
            }
        }

        /// <summary>
        /// Downloads the whitelist first and then the payload, each with its own 15-second
        /// HttpClient. A whitelist failure is tolerated and becomes an empty whitelist, which means
        /// every eligible payload file is enforced. Only a missing payload URL or a failed payload
        /// download sets Error, and both stop before any config file is touched.
        /// ConfigureAwait(false) lets continuations run without returning to a captured context,
        /// which matters because DoSyncBlocking blocks on this task.
        /// </summary>
        private static async Task<SyncResult> DoSyncAsync()
        {
            SyncResult res = new SyncResult();

            // A null setting becomes empty and surrounding spaces are trimmed, so a blank URL is
            // treated as not configured.
            string payloadUrl = (RemoteSyncMod.Settings.payloadZipUrl ?? "").Trim();
            if (string.IsNullOrEmpty(payloadUrl))
            {
                res.Error = "No payload ZIP URL configured.";
                return res;
            }

            // Whitelist
            HashSet<string> whitelist;
            try
            {
                string wlUrl = (RemoteSyncMod.Settings.whitelistZipUrl ?? "").Trim();
                if (!string.IsNullOrEmpty(wlUrl))
                {
                    using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                    {
                        byte[] wlZip = await http.GetByteArrayAsync(wlUrl).ConfigureAwait(false);
                        // The raw ZIP is cached to disk before parsing, so the cache holds the
                        // bytes even if parsing then throws.
                        File.WriteAllBytes(Paths.WhitelistZipCache, wlZip);

                        whitelist = RemoteWhitelist.ParseFromZipBytes(wlZip);
                        // Publishes the parsed set via RemoteWhitelist.Set. Every path where the
                        // whitelist is not loaded calls RemoteWhitelist.Clear instead.
                        RemoteWhitelist.Set(whitelist);

                        res.WhitelistCount = whitelist.Count;
                        DKLog.Write($"Loaded whitelist: {whitelist.Count} XML names.");
                    }
                }
                else
                {
                    RemoteWhitelist.Clear();
                    // Case-insensitive, matching the comparer ApplyZipKeyMerge uses for file
                    // names.
                    whitelist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    res.WhitelistCount = 0;
                    DKLog.Write("No whitelistZipUrl configured; whitelist empty.");
                }
            }
            catch (Exception ex)
            {
                RemoteWhitelist.Clear();
                whitelist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                res.WhitelistCount = 0;
                DKLog.Write("Whitelist download/parse failed; continuing with EMPTY whitelist. " + ex.Message);
            }

            // Payload
            byte[] payloadZipBytes;
            try
            {
                using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                {
                    payloadZipBytes = await http.GetByteArrayAsync(payloadUrl).ConfigureAwait(false);
                }
                // The payload is cached only after a complete download. A failure while writing
                // the cache is caught below and reported as a download failure.
                File.WriteAllBytes(Paths.PayloadZipCache, payloadZipBytes);
            }
            catch (Exception ex)
            {
                res.Error = "Payload ZIP download failed: " + ex.Message;
                return res;
            }

            // ApplyZipKeyMerge fills ConsideredCount and ChangedFiles on the same result object.
            // An exception from it, such as unreadable ZIP bytes, propagates to the catch in
            // DoSyncBlocking.
            ApplyZipKeyMerge(payloadZipBytes, whitelist, res);
            return res;
        }

        /// <summary>
        /// Filters the payload entries into serverSet, then handles each one against the local file
        /// of the same name in Paths.Config. A missing local file is created from the server bytes,
        /// and identical bytes are left as they are. A failed merge or an exception overwrites the
        /// file with the server bytes after a backup. An unchanged merge result is left alone, and
        /// a changed one is backed up and written. Every written file ends with Normal attributes,
        /// and at most one backup folder is created per run.
        /// </summary>
        private static void ApplyZipKeyMerge(byte[] zipBytes, HashSet<string> whitelist, SyncResult res)
        {
            string localDir = Paths.Config;
            // A null whitelist means no file is exempted.
            whitelist = whitelist ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Keyed by file name without the ZIP folder path, case-insensitively. Two entries with
            // the same name in different folders therefore collapse into one, and the later entry
            // wins.
            Dictionary<string, byte[]> serverSet = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> considered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            using (MemoryStream ms = new MemoryStream(zipBytes))
            using (ZipArchive archive = new ZipArchive(ms, ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    if (string.IsNullOrEmpty(entry.Name))
                        continue; // skips folders

                    if (!entry.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Never touch game-owned/local prefs
                    if (HardExclusions.Contains(entry.Name))
                        continue;

                    // Whitelisted names are the exempt set: they are skipped and never merged, so
                    // the player's local copy stays as it is.
                    if (whitelist.Contains(entry.Name))
                        continue;

                    using (Stream s = entry.Open())
                    using (MemoryStream buf = new MemoryStream())
                    {
                        // Contents are buffered into memory here because the archive and its
                        // streams are disposed once this loop ends.
                        s.CopyTo(buf);
                        serverSet[entry.Name] = buf.ToArray();
                    }

                    // Added after the bytes are buffered. The set counts each duplicate name once.
                    considered.Add(entry.Name);
                }
            }

            res.ConsideredCount = considered.Count;
            DKLog.Write("Payload XML KEY-MERGE enforced (excluding safe list): " +
                        (considered.Count == 0 ? "(none)" : string.Join(", ", considered)));

            string backupDir = null;
            // Lazily creates one folder named with the UTC time to the second (yyyyMMdd_HHmmss).
            // The null check keeps every backup from this run in the same folder, and no folder is
            // created on the paths that leave a file alone.
            Action EnsureBackupFolder = () =>
            {
                if (backupDir != null) return;
                backupDir = Path.Combine(Paths.BackupRoot, DateTime.UtcNow.ToString("yyyyMMdd_HHmmss"));
                Directory.CreateDirectory(backupDir);
            };

            foreach (var kv in serverSet)
            {
                string relName = kv.Key;
                byte[] serverBytes = kv.Value;

                // relName has no directory part, so every payload file lands directly in the
                // config folder.
                string localPath = Path.Combine(localDir, relName);

                // Missing local: create it from server
                if (!File.Exists(localPath))
                {
                    EnsureBackupFolder();
                    File.WriteAllBytes(localPath, serverBytes);
                    File.SetAttributes(localPath, FileAttributes.Normal);

                    res.ChangedFiles.Add(relName);
                    DKLog.Write("Created (missing local): " + relName);
                    continue;
                }

                bool wasChanged = false;
                string mergeError = null;

                try
                {
                    byte[] localBytes = File.ReadAllBytes(localPath);

                    // If identical, ensure writable and move on
                    if (BytesEqualSha(localBytes, serverBytes))
                    {
                        // Identical files are only made writable and are not counted as changed.
                        EnsureWritable(localPath);
                        continue;
                    }

                    // wasChanged and mergeError are out-parameters. On an error the returned bytes
                    // are the server bytes, which is why the error branch writes serverBytes
                    // directly.
                    byte[] merged = MergeXml_ServerWins(serverBytes, localBytes, out wasChanged, out mergeError);

                    if (!string.IsNullOrEmpty(mergeError))
                    {
                        EnsureBackupFolder();
                        // The local copy is backed up under the same name before it is replaced.
                        // overwrite: true lets it replace a file of that name already in the
                        // folder.
                        File.Copy(localPath, Path.Combine(backupDir, relName), overwrite: true);

                        // ReadOnly is cleared first because WriteAllBytes cannot open a read-only
                        // file. Setting Normal afterwards also drops any other attributes.
                        EnsureWritable(localPath);
                        File.WriteAllBytes(localPath, serverBytes);
                        File.SetAttributes(localPath, FileAttributes.Normal);

                        res.ChangedFiles.Add(relName);
                        DKLog.Write("Merge FAILED for " + relName + " -> overwrote. Error: " + mergeError);
                        continue;
                    }

                    // A merge can produce the same bytes as the local file, in which case nothing
                    // is written or backed up.
                    if (!wasChanged)
                    {
                        EnsureWritable(localPath);
                        continue;
                    }

                    // Apply merged result
                    EnsureBackupFolder();
                    // The backup is taken only once a real change is about to be written.
                    File.Copy(localPath, Path.Combine(backupDir, relName), overwrite: true);

                    EnsureWritable(localPath);
                    File.WriteAllBytes(localPath, merged);
                    File.SetAttributes(localPath, FileAttributes.Normal);

                    res.ChangedFiles.Add(relName);
                    DKLog.Write("Merged (server keys enforced): " + relName);
                }
                catch (Exception ex)
                {
                    EnsureBackupFolder();
                    // The backup is best effort here. Even if the copy throws, the local file is
                    // still replaced with the server bytes.
                    try { File.Copy(localPath, Path.Combine(backupDir, relName), overwrite: true); } catch { }

                    EnsureWritable(localPath);
                    File.WriteAllBytes(localPath, serverBytes);
                    File.SetAttributes(localPath, FileAttributes.Normal);

                    res.ChangedFiles.Add(relName);
                    DKLog.Write("Merge EXCEPTION for " + relName + " -> overwrote. Ex: " + ex.Message);
                }
            }

            // Ensure all considered XMLs are writable
            foreach (string extra in considered)
                EnsureWritable(Path.Combine(localDir, extra));
        }

        /// <summary>
        /// Returns false on null or on differing lengths before any hashing. Equal-length inputs
        /// are compared by their SHA-256 hex strings, so the result means byte equality barring a
        /// hash collision.
        /// </summary>
        private static bool BytesEqualSha(byte[] a, byte[] b)
        {
            if (a == null || b == null) return false;
            if (a.Length != b.Length) return false;
            string ha = Sha256(a);
            string hb = Sha256(b);
            return ha == hb;
        }

        /// <summary>
        /// Parses both files, requires the same root element name, merges server values into the
        /// local document and returns the re-serialized local document. Any parse failure, missing
        /// root or root mismatch returns the server bytes with error set and changed false. LoadXml
        /// drops comments and whitespace and SaveXml re-indents, so the output can differ from the
        /// local bytes even when no value changed, and then changed is true.
        /// </summary>
        private static byte[] MergeXml_ServerWins(byte[] serverBytes, byte[] localBytes, out bool changed, out string error)
        {
            changed = false;
            error = null;

            try
            {
                XmlDocument serverDoc = LoadXml(serverBytes);
                XmlDocument localDoc = LoadXml(localBytes);

                XmlElement serverRoot = serverDoc.DocumentElement;
                XmlElement localRoot = localDoc.DocumentElement;

                if (serverRoot == null || localRoot == null)
                {
                    error = "XML missing DocumentElement.";
                    return serverBytes;
                }

                // Root names are compared case-sensitively, so 'Settings' and 'settings' count as
                // a mismatch.
                if (!string.Equals(serverRoot.Name, localRoot.Name, StringComparison.Ordinal))
                {
                    error = "Root mismatch. server='" + serverRoot.Name + "' local='" + localRoot.Name + "'";
                    return serverBytes;
                }

                // Mutates localDoc in place; serverDoc is only read.
                SyncMergeElement(serverDoc, serverRoot, localDoc, localRoot);

                byte[] finalBytes = SaveXml(localDoc);
                changed = !BytesEqualSha(finalBytes, localBytes);
                return finalBytes;
            }
            catch (Exception ex)
            {
                error = ex.GetType().Name + ": " + ex.Message;
                return serverBytes;
            }
        }

        /// <summary>
        /// Enforce SERVER semantics on matching keys, but never deletes extra local keys (existing local wins when server doesn't define it).
        /// </summary>
        private static void SyncMergeElement(XmlDocument serverDoc, XmlElement serverEl, XmlDocument localDoc, XmlElement localEl)
        {
            // Attributes: server wins (update or add); we do not remove attributes that local has but server lacks
            if (serverEl.HasAttributes)
            {
                // Attributes are looked up on the local element by name. A match takes the server
                // value, and a missing attribute is created through localDoc so that it belongs to
                // the local document.
                foreach (XmlAttribute sa in serverEl.Attributes)
                {
                    XmlAttribute la = localEl.Attributes[sa.Name];
                    if (la == null)
                    {
                        XmlAttribute newAtt = localDoc.CreateAttribute(sa.Name);
                        newAtt.Value = sa.Value;
                        localEl.Attributes.Append(newAtt);
                    }
                    else
                    {
                        la.Value = sa.Value;
                    }
                }
            }

            // Leaf element?
            if (!HasElementChildren(serverEl))
            {
                // Leaf: replace text (null => empty)
                localEl.InnerText = (serverEl.InnerText ?? "").Trim();
                // Assigning InnerText above also removes any element children the local copy had,
                // so a server leaf replaces a local subtree. For example, server <speed> 3
                // </speed> over local <speed>2</speed> leaves <speed>3</speed>.
                return;
            }

            List<XmlElement> serverElementChildren = serverEl.ChildNodes
                .OfType<XmlNode>()
                .Where(n => n.NodeType == XmlNodeType.Element)
                .Cast<XmlElement>()
                .ToList();

            // Snapshot taken before any appends, so children imported in the loop below are never
            // matched by later server siblings.
            List<XmlElement> localElementChildren = localEl.ChildNodes
                .OfType<XmlNode>()
                .Where(n => n.NodeType == XmlNodeType.Element)
                .Cast<XmlElement>()
                .ToList();

            // For each server child: update matching local child, else append it to local
            for (int i = 0; i < serverElementChildren.Count; i++)
            {
                XmlElement sc = serverElementChildren[i];
                // Each server child is paired independently, so the same local child can be picked
                // by several server children.
                XmlElement lc = FindMatchingChild(localEl, sc, localElementChildren);

                if (lc == null)
                {
                    // ImportNode with deep set to true copies the whole server subtree into
                    // localDoc, and the copy is appended after the existing local children.
                    XmlElement imported = (XmlElement)localDoc.ImportNode(sc, true);
                    localEl.AppendChild(imported);
                    continue;
                }

                // Matched children go through the same attribute, leaf and child rules
                // recursively.
                SyncMergeElement(serverDoc, sc, localDoc, lc);
            }
        }

        /// <summary>
        /// Returns true as soon as any direct child is an element. Text and other node types are
        /// ignored, so an element holding only text counts as a leaf.
        /// </summary>
        private static bool HasElementChildren(XmlElement el)
        {
            foreach (XmlNode c in el.ChildNodes)
                if (c.NodeType == XmlNodeType.Element)
                    return true;
            return false;
        }

        /// <summary>
        /// Uses two tiers, and the first hit wins. First is a key attribute whose value on the
        /// server child equals its value on a local child with the same element name, using ordinal
        /// and case-sensitive comparison. Second is the position among same-named siblings. The
        /// method returns null when the local side has no child at that position, so the server
        /// child is appended.
        /// </summary>
        private static XmlElement FindMatchingChild(XmlElement localParent, XmlElement serverChild, List<XmlElement> localKidsSnapshot)
        {
            // Both letter cases are listed because GetAttribute is case-sensitive. The keys are
            // tried in this order, and a key that is missing on the server child returns empty and
            // is skipped.
            string[] keyAttrs = { "Name", "name", "Id", "id", "DefName", "defName" };

            // 1) match by attribute
            foreach (string attr in keyAttrs)
            {
                string serverVal = serverChild.GetAttribute(attr);
                if (string.IsNullOrEmpty(serverVal)) continue;

                for (int i = 0; i < localKidsSnapshot.Count; i++)
                {
                    XmlElement lc = localKidsSnapshot[i];
                    if (!string.Equals(lc.Name, serverChild.Name, StringComparison.Ordinal)) continue;

                    string localVal = lc.GetAttribute(attr);
                    if (string.Equals(localVal, serverVal, StringComparison.Ordinal))
                        return lc;
                }
            }

            // 2) match by occurrence index
            int idx = 0;
            // Counts the same-named element siblings before serverChild in its server parent. For
            // example, with server <li/><li/><li/> the third li gets idx 2.
            if (serverChild.ParentNode != null)
            {
                foreach (XmlNode sn in serverChild.ParentNode.ChildNodes)
                {
                    if (sn.NodeType != XmlNodeType.Element) continue;
                    XmlElement se = (XmlElement)sn;
                    if (!string.Equals(se.Name, serverChild.Name, StringComparison.Ordinal)) continue;
                    if (ReferenceEquals(se, serverChild)) break;
                    idx++;
                }
            }

            // Picks the local child with the same zero-based occurrence. With two local li
            // elements and idx 2, no index matches and null is returned.
            int occ = 0;
            for (int i = 0; i < localKidsSnapshot.Count; i++)
            {
                XmlElement lc = localKidsSnapshot[i];
                if (!string.Equals(lc.Name, serverChild.Name, StringComparison.Ordinal)) continue;

                if (occ == idx) return lc;
                occ++;
            }

            return null;
        }

        /// <summary>
        /// Parses with comments and insignificant whitespace dropped and with DTDs ignored rather
        /// than processed. A malformed file throws, and MergeXml_ServerWins turns that exception
        /// into an error.
        /// </summary>
        private static XmlDocument LoadXml(byte[] bytes)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = false;

            using (MemoryStream ms = new MemoryStream(bytes))
            using (XmlReader r = XmlReader.Create(ms, new XmlReaderSettings
            {
                IgnoreComments = true,
                IgnoreWhitespace = true,
                DtdProcessing = DtdProcessing.Ignore
            }))
            {
                doc.Load(r);
            }

            return doc;
        }

        /// <summary>
        /// Serializes as UTF-8 without a byte order mark, indented, with \n line breaks and an XML
        /// declaration. Flush pushes buffered output into the stream before ToArray reads it.
        /// </summary>
        private static byte[] SaveXml(XmlDocument doc)
        {
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                Indent = true,
                NewLineHandling = NewLineHandling.Replace,
                NewLineChars = "\n",
                OmitXmlDeclaration = false
            };

            using (MemoryStream ms = new MemoryStream())
            using (XmlWriter w = XmlWriter.Create(ms, settings))
            {
                doc.Save(w);
                w.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Shows a two-button dialog after the current long event finishes. One button tries an
        /// in-game content restart through TryForceContentRestart and falls back to
        /// PromptManualRestart, and the other quits the application.
        /// </summary>
        private static void PromptRestartChoice()
        {
            LongEventHandler.ExecuteWhenFinished(() =>
            {
                string msg =
                    "We’re sorry — we found a config desync and need to enforce mod options for this server.\n\n" +
                    "A restart needs to happen.\n\n" +
                    "We recommend exiting and launching through the Jelly Launcher so this doesn’t happen in the future.\n" +
                    "(Touch mod options at your own risk - Only use stated mods in the Whitelist)\n\n" +
                    ".If you think this shouldn't have happened, please tell a member of staff in the Discord...";

                Dialog_MessageBox dlg = new Dialog_MessageBox(
                    msg,
                    buttonAText: "In-Game Restart",
                    buttonAAction: () =>
                    {
                        DKLog.Write("User chose In-Game Restart after config desync.");
                        if (TryForceContentRestart())
                            return;

                        DKLog.Write("TryForceContentRestart() not available — falling back to manual restart prompt.");
                        PromptManualRestart();
                    },
                    buttonBText: "Exit, Use Launcher",
                    buttonBAction: () =>
                    {
                        DKLog.Write("User chose Exit, Use Launcher after config desync. Quitting RimWorld.");
                        Application.Quit();
                    },
                    title: null,
                    buttonADestructive: false
                );

                // The dialog does not pause the game but absorbs clicks around itself, and the
                // accept and cancel keys close it.
                dlg.forcePause = false;
                dlg.absorbInputAroundWindow = true;
                dlg.closeOnAccept = true;
                dlg.closeOnCancel = true;

                Find.WindowStack.Add(dlg);
            });
        }

        /// <summary>
        /// Looks up each candidate name on ModsConfig in order and invokes the first method found
        /// as a static call with no arguments. It returns false when no candidate exists or when
        /// the call throws, which includes a method that expects parameters.
        /// </summary>
        private static bool TryForceContentRestart()
        {
            try
            {
                Type t = typeof(ModsConfig);

                string[] candidates =
                {
                    "RestartFromChangedMods",
                    "RestartFromChangedModsAndContent",
                    "RestartFromChanged"
                };

                foreach (string name in candidates)
                {
                    MethodInfo m = AccessTools.Method(t, name, null, null);
                    if (m != null)
                    {
                        DKLog.Write("Forcing content restart via ModsConfig." + name + "()");
                        m.Invoke(null, null);
                        return true;
                    }
                }

                DKLog.Write("No ModsConfig restart method found (API mismatch).");
                return false;
            }
            catch (Exception e)
            {
                DKLog.Write("Restart attempt failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// 'Restart Now' only quits through Application.Quit, so relaunching is left to the player.
        /// 'Later' just logs and closes the dialog.
        /// </summary>
        private static void PromptManualRestart()
        {
            LongEventHandler.ExecuteWhenFinished(() =>
            {
                Dialog_MessageBox dlg = new Dialog_MessageBox(
                    "Server-enforced configs were updated.\n\nA restart is required to apply these changes.\n\nRestart now?",
                    buttonAText: "Restart Now",
                    buttonAAction: () =>
                    {
                        DKLog.Write("User accepted restart prompt. Quitting RimWorld.");
                        Application.Quit();
                    },
                    buttonBText: "Later",
                    buttonBAction: () =>
                    {
                        DKLog.Write("User dismissed restart prompt.");
                    },
                    title: null,
                    buttonADestructive: false
                );

                dlg.forcePause = false;
                dlg.absorbInputAroundWindow = true;
                dlg.closeOnAccept = true;
                dlg.closeOnCancel = true;

                Find.WindowStack.Add(dlg);
            });
        }

        /// <summary>
        /// Clears only the ReadOnly bit and keeps the other attributes. Missing files and attribute
        /// errors are ignored, so callers can pass any path.
        /// </summary>
        private static void EnsureWritable(string path)
        {
            if (!File.Exists(path)) return;
            try
            {
                FileAttributes a = File.GetAttributes(path);
                if ((a & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(path, a & ~FileAttributes.ReadOnly);
            }
            catch { }
        }

        /// <summary>
        /// Returns lowercase hex, two characters per byte, which gives 64 characters for a SHA-256
        /// hash.
        /// </summary>
        private static string Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(data);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// These names are never merged, whatever the payload or whitelist holds. The lookup is
        /// case-insensitive, so 'prefs.xml' is excluded too.
        /// </summary>
        private static readonly HashSet<string> HardExclusions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ModsConfig.xml",
            "Prefs.xml",
            "RemoteSyncMod.xml",
            "backup_ModsConfig.xml"
        };

        /// <summary>
        /// Shared by TrySyncOncePerFlow and ResetFlowFlag. Because it is static, it holds for the
        /// whole session until it is reset.
        /// </summary>
        private static bool syncedThisFlow = false;
    }
}
