/*
 * Sends a colony's display name to the online service as a JSON POST and reports the outcome as a
 * bool plus an error text. The call waits on the calling thread until the request finishes, then
 * reads the body as a small JSON object whose ok flag decides success.
 */
using DK_Patches.Helpers;
using Newtonsoft.Json;
using System;
using UnityEngine;
using UnityEngine.Networking;
using Verse;

namespace DK_Patches
{
    public static class JellyDisplayNameSender
    {
        private const string Url = "https://zelora.example/DkPatches/set_display_name.php";

        public static bool PostDisplayName(string colonyId, string displayName, out string error)
        {
            error = null;
            try
            {
                var payload = new { colonyId = colonyId, username = displayName };
                string json = JsonConvert.SerializeObject(payload);

                using (var req = new UnityWebRequest(Url, "POST"))
                {
                    // Timeout in seconds; it also bounds how long the wait loop below can spin.
                    req.timeout = 10;
                    var raw = System.Text.Encoding.UTF8.GetBytes(json);
                    req.uploadHandler = new UploadHandlerRaw(raw);
                    req.downloadHandler = new DownloadHandlerBuffer();
                    req.SetRequestHeader("Content-Type", "application/json");

                    var op = req.SendWebRequest();
                    while (!op.isDone) { /* tiny wait */ }

                    if (req.result != UnityWebRequest.Result.Success)
                    {
                        // Transport or HTTP failures return here, before the body is read.
                        error = req.error ?? "HTTP error";
                        Log.Warning("[ALVITIA DisplayName Button]: ❌ POST failed: " + error);
                        return false;
                    }

                    string body = req.downloadHandler.text ?? "";
                    try
                    {
                        var resp = JsonConvert.DeserializeObject<ServerResp>(body);
                        if (resp != null && resp.ok)
                        {
                            Log.Message("[ALVITIA DisplayName Button]: ✅ Updated name to '" + displayName + "'. Server: " + resp.message);
                            return true;
                        }
                        else
                        {
                            // Example: a body that parses to ok false with no message yields the
                            // raw body text as the error.
                            error = resp?.message ?? ("Server rejected request: " + body);
                            Log.Warning("[ALVITIA DisplayName Button]: ❌ Server rejected: " + error);
                            return false;
                        }
                    }
                    catch
                    {
                        error = "Bad server response: " + body;
                        Log.Warning("[ALVITIA DisplayName Button]: ❌ " + error);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Log.Error($"[Zelora DisplayName] POST exception: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Receives the service's reply; fields are matched to JSON keys by name.
        /// </summary>
        private class ServerResp
        {
            public bool ok;
            public string message;
        }
    }
}
