/*
 * Stand-in for the Unity engine (UnityEngine, UnityEngine.Networking): only the members the mod
 * calls, with plain bodies. Nothing is rendered; the host records text draws instead (see Host).
 * UnityWebRequest sends real HTTP through HttpClient; UNITY_HOST_MAP ("host=ip:port,...") sends a
 * named host to plain http on this machine.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Rect : IEquatable<Rect>
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center
        {
            get => new Vector2(x + width / 2f, y + height / 2f);
            set { x = value.x - width / 2f; y = value.y - height / 2f; }
        }
        public bool Equals(Rect o) => x == o.x && y == o.y && width == o.width && height == o.height;
        public override bool Equals(object o) => o is Rect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
        public static bool operator ==(Rect a, Rect b) => a.Equals(b);
        public static bool operator !=(Rect a, Rect b) => !a.Equals(b);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : (v > max ? max : v);
        /// <summary>
        /// For values near zero this stub counts any difference under 1e-6 as equal, while Unity's
        /// tolerance there shrinks to about eight times float.Epsilon, so tiny distinct values can
        /// compare equal here but not in Unity.
        /// </summary>
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < 1e-6f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
    }

    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft, MiddleCenter }
    public enum ScaleMode { StretchToFill, ScaleToFit }

    public class Texture
    {
        public string name;
    }

    public class Texture2D : Texture { }

    public static class GUI
    {
        public static Color color = Color.white;
        public static bool enabled = true;

        // Nothing is rendered, so groups and textures leave no trace in the screen record.
        public static void BeginGroup(Rect position) { }
        public static void EndGroup() { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode = ScaleMode.StretchToFill) { }
    }

    public static class Application
    {
        /// <summary>
        /// Empty here, whereas Unity gives the path of the game's data folder.
        /// </summary>
        public static string dataPath = "";
        /// <summary>
        /// Only logs a message and keeps running, whereas Unity's Quit ends the application in a
        /// built player.
        /// </summary>
        public static void Quit() => Verse.Log.Message("Application.Quit called.");
    }

    public class AsyncOperation
    {
        private volatile bool done;
        public bool isDone { get => done; internal set => done = value; }
        public event Action<AsyncOperation> completed;
        internal void FireCompleted() => completed?.Invoke(this);
    }

    public class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        public void AddField(string fieldName, string value) => fields.Add(new KeyValuePair<string, string>(fieldName, value));
    }
}

namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        internal byte[] data;
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler
    {
        public string text { get; internal set; }
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly string url, method;
        public int timeout;
        public UploadHandler uploadHandler;
        public DownloadHandler downloadHandler;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>();

        /// <summary>As in the engine, a request can only be created on the main thread.</summary>
        public UnityWebRequest(string url, string method)
        {
            if (Verse.LongEventHandler.OnWorkerThread) throw new InvalidOperationException("UnityWebRequest can only be created on the main thread.");
            this.url = url; this.method = method;
        }

        public static UnityWebRequest Get(string uri) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public static UnityWebRequest Post(string uri, WWWForm form)
        {
            var req = new UnityWebRequest(uri, "POST") { downloadHandler = new DownloadHandlerBuffer() };
            req.uploadHandler = new UploadHandlerRaw(new FormUrlEncodedContent(form.fields).ReadAsByteArrayAsync().Result);
            req.headers["Content-Type"] = "application/x-www-form-urlencoded";
            return req;
        }

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        /// <summary>Sends on a worker thread; isDone turns true when the response is in, and the
        /// host fires completed on the next frame after that.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            Verse.Host.TrackRequest(op);
            Task.Run(async () =>
            {
                try
                {
                    using (var http = new HttpClient())
                    {
                        if (timeout > 0) http.Timeout = TimeSpan.FromSeconds(timeout);
                        var msg = new HttpRequestMessage(new HttpMethod(method), MapHost(url));
                        if (uploadHandler?.data != null)
                        {
                            msg.Content = new ByteArrayContent(uploadHandler.data);
                            if (headers.TryGetValue("Content-Type", out var ct))
                                msg.Content.Headers.TryAddWithoutValidation("Content-Type", ct);
                        }
                        using (var resp = await http.SendAsync(msg))
                        {
                            responseCode = (long)resp.StatusCode;
                            string body = await resp.Content.ReadAsStringAsync();
                            if (downloadHandler != null) downloadHandler.text = body;
                            if (resp.IsSuccessStatusCode) result = Result.Success;
                            else { result = Result.ProtocolError; error = "HTTP/1.1 " + responseCode + " " + resp.ReasonPhrase; }
                        }
                    }
                }
                catch (Exception e)
                {
                    result = Result.ConnectionError;
                    error = e.Message;
                }
                op.isDone = true;
            });
            return op;
        }

        /// <summary>Applies the UNITY_HOST_MAP setting: a mapped host goes to plain http on the
        /// address and port it names.</summary>
        internal static string MapHost(string url)
        {
            var uri = new Uri(url);
            foreach (string pair in (Environment.GetEnvironmentVariable("UNITY_HOST_MAP") ?? "").Split(','))
            {
                string[] kv = pair.Split('=');
                if (kv.Length == 2 && string.Equals(kv[0].Trim(), uri.Host, StringComparison.OrdinalIgnoreCase))
                    return "http://" + kv[1].Trim() + uri.PathAndQuery;
            }
            return url;
        }

        /// <summary>
        /// Frees nothing here, whereas in Unity Dispose releases the request's native resources.
        /// </summary>
        public void Dispose() { }
    }
}
