/*
 * Stand-in for the web server behind the mod's URLs, on 127.0.0.1, printing one line per request.
 * GET of a file path serves that file from the data folder; the DkPatches endpoints keep what they
 * are sent in files of the data folder: display_names.txt, confirmations.txt, heartbeats.txt.
 * Pending gift events for a colony are read from events/<uid>.json and handed out once only.
 * Usage: GameServer <port> <data folder>
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace GameServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1]);
            Console.WriteLine($"GameServer listening on http://127.0.0.1:{args[0]}/ with data folder {args[1]}");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int port, string dataFolder)
        {
            string data = Path.GetFullPath(dataFolder);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch { return; }
                    try { Handle(ctx, data); }
                    catch (Exception e) { Console.WriteLine("  failed: " + e.Message); ctx.Response.Abort(); }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Handle(HttpListenerContext ctx, string data)
        {
            HttpListenerRequest req = ctx.Request;
            string body = new StreamReader(req.InputStream).ReadToEnd();
            Console.WriteLine($"{req.HttpMethod} {req.Url.PathAndQuery} {body}");
            int status = 200;
            string reply;
            switch (req.Url.AbsolutePath)
            {
                case "/DkPatches/set_display_name.php":
                    JsonNode json = null;
                    try { json = JsonNode.Parse(body); } catch { }
                    string colonyId = (string)json?["colonyId"], username = (string)json?["username"];
                    if (string.IsNullOrEmpty(colonyId) || string.IsNullOrEmpty(username))
                    {
                        reply = "{\"ok\":false,\"message\":\"colonyId and username are required.\"}";
                        break;
                    }
                    File.AppendAllText(Path.Combine(data, "display_names.txt"), colonyId + "=" + username + "\n");
                    reply = new JsonObject { ["ok"] = true, ["message"] = "Display name set to " + username + "." }.ToJsonString();
                    break;
                case "/DkPatches/fetch_events.php":
                    string events = Path.Combine(data, "events", Path.GetFileName(req.QueryString["uid"] ?? "") + ".json");
                    reply = File.Exists(events) ? File.ReadAllText(events) : "[]";
                    File.Delete(events);
                    break;
                case "/DkPatches/confirm_event.php":
                    File.AppendAllText(Path.Combine(data, "confirmations.txt"), body + "\n");
                    reply = "{\"ok\":true}";
                    break;
                case "/DkPatches/Presence/heartbeat.php":
                    File.AppendAllText(Path.Combine(data, "heartbeats.txt"), body + "\n");
                    reply = "{\"ok\":true}";
                    break;
                default:
                    string file = Path.GetFullPath(Path.Combine(data, req.Url.AbsolutePath.TrimStart('/')));
                    if (req.HttpMethod == "GET" && file.StartsWith(data + Path.DirectorySeparatorChar) && File.Exists(file))
                    {
                        Send(ctx, 200, File.ReadAllBytes(file));
                        return;
                    }
                    status = 404;
                    reply = "Not found";
                    break;
            }
            Send(ctx, status, Encoding.UTF8.GetBytes(reply));
        }

        private static void Send(HttpListenerContext ctx, int status, byte[] bytes)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}
