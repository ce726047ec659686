/*
 * Stand-in for the game's Verse namespace: logging, defs, mods and their settings, long events,
 * windows and the immediate-mode widgets the mod calls. Widgets draw nothing; each text draw goes
 * into the host's screen record, and buttons, checkboxes and text fields take the input a run
 * queued through Host.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Xml;
using UnityEngine;

namespace Verse
{
    public enum ProgramState { Entry, MapInitializing, Playing }
    public enum GameFont { Tiny, Small, Medium }
    public enum WindowLayer { GameUI, Dialog, Super }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute { }

    public static class Log
    {
        public static readonly List<string> Entries = new List<string>();
        public static void Message(string text) => Host.Print(Entries, "Message: " + text);
        public static void Warning(string text) => Host.Print(Entries, "Warning: " + text);
        public static void Error(string text) => Host.Print(Entries, "Error: " + text);
    }

    public class Def
    {
        public string defName;
        public string label;
        public string LabelCap => string.IsNullOrEmpty(label) ? defName : char.ToUpper(label[0]) + label.Substring(1);
    }

    public class OptionCategoryDef : Def { }
    public class ThingDef : Def { }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();
        public static List<T> AllDefsListForReading => defs;
        public static void Add(T def) => defs.Add(def);
        public static T GetNamedSilentFail(string defName) => defs.FirstOrDefault(d => d.defName == defName);

        public static T GetNamed(string defName)
        {
            T def = GetNamedSilentFail(defName);
            if (def == null) Log.Error($"Failed to find {typeof(T).Name} named {defName}.");
            return def;
        }
    }

    public static class GenFilePaths
    {
        /// <summary>
        /// Points into the system temp folder, whereas the game keeps its config folder under the
        /// user's save data folder.
        /// </summary>
        public static string ConfigFolderPath = Path.Combine(Path.GetTempPath(), "RimWorldHost", "Config");
    }

    public static class Prefs
    {
        public static float AutosaveIntervalDays = 1f;
    }

    public static class UI
    {
        /// <summary>
        /// A fixed size here, unlike the game, where these follow the window size and UI scale.
        /// </summary>
        public static int screenWidth = 1920;
        public static int screenHeight = 1080;
    }

    public static class Rand
    {
        /// <summary>
        /// Uses the shared unseeded generator, so results ignore any Rand seed state the game would
        /// apply; with max below min, Next throws here, while the game's version returns min.
        /// </summary>
        public static int RangeInclusive(int min, int max) => Random.Shared.Next(min, max + 1);
    }

    public static class Current
    {
        public static ProgramState ProgramState { get; internal set; }
        public static Game Game { get; internal set; }
        public static Root Root { get; internal set; }
    }

    public static class ModsConfig
    {
        /// <summary>
        /// Only logs a message, whereas the game restarts itself here.
        /// </summary>
        public static void RestartFromChangedMods() => Log.Message("ModsConfig.RestartFromChangedMods called.");
    }

    public class ModContentPack
    {
        public readonly string RootDir;
        public readonly string Name;

        public ModContentPack(string rootDir)
        {
            RootDir = Path.GetFullPath(rootDir);
            var about = new XmlDocument();
            about.Load(Path.Combine(RootDir, "About", "About.xml"));
            Name = about.SelectSingleNode("/ModMetaData/name")?.InnerText ?? Path.GetFileName(RootDir);
        }
    }

    public abstract class ModSettings
    {
        internal string fileName;
        public abstract void ExposeData();

        public void Write()
        {
            var doc = new XmlDocument();
            Scribe.Begin(LoadSaveMode.Saving, doc.AppendChild(doc.CreateElement("SettingsBlock")));
            try { ExposeData(); } finally { Scribe.End(); }
            Directory.CreateDirectory(GenFilePaths.ConfigFolderPath);
            doc.Save(Path.Combine(GenFilePaths.ConfigFolderPath, fileName));
        }
    }

    public abstract class Mod
    {
        private ModSettings modSettings;
        public ModContentPack Content { get; }

        public Mod(ModContentPack content) { Content = content; }

        /// <summary>Loads T from <ConfigFolderPath>/<mod class name>.xml; a missing file keeps T's own defaults.</summary>
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings != null) return (T)modSettings;
            // Named after the mod class alone, while the game names the file Mod_, the mod
            // identifier, an underscore and the class name, so a settings file written by the game
            // is not found here.
            var settings = new T { fileName = GetType().Name + ".xml" };
            string file = Path.Combine(GenFilePaths.ConfigFolderPath, settings.fileName);
            if (File.Exists(file))
            {
                var doc = new XmlDocument();
                doc.Load(file);
                Scribe.Begin(LoadSaveMode.LoadingVars, doc.DocumentElement);
                try { settings.ExposeData(); } finally { Scribe.End(); }
            }
            modSettings = settings;
            return settings;
        }

        public void WriteSettings() => modSettings?.Write();
        public virtual string SettingsCategory() => "";
        public virtual void DoSettingsWindowContents(Rect inRect) { }
    }

    public enum LoadSaveMode { Inactive, LoadingVars, Saving }

    public static class Scribe
    {
        public static LoadSaveMode mode;
        internal static XmlNode node;
        internal static void Begin(LoadSaveMode m, XmlNode n) { mode = m; node = n; }
        internal static void End() { mode = LoadSaveMode.Inactive; node = null; }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            // Writes every value, even one equal to defaultValue, whereas the game leaves such
            // values out of the file unless forced; loading still falls back to defaultValue for a
            // missing element.
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                XmlElement el = Scribe.node.OwnerDocument.CreateElement(label);
                el.InnerText = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                Scribe.node.AppendChild(el);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement el = Scribe.node[label];
                value = el == null ? defaultValue : (T)Convert.ChangeType(el.InnerText, typeof(T), CultureInfo.InvariantCulture);
            }
        }
    }

    public static class LongEventHandler
    {
        private static readonly Queue<(Action action, string text, bool async, Action<Exception> onError)> queue
            = new Queue<(Action, string, bool, Action<Exception>)>();
        private static readonly List<Action> whenFinished = new List<Action>();
        private static volatile bool running;
        /// <summary>True on the worker thread while an asynchronous long event runs on it.</summary>
        [ThreadStatic] internal static bool OnWorkerThread;

        public static bool AnyEventNowOrWaiting { get { lock (queue) return running || queue.Count > 0; } }

        /// <summary>
        /// showExtraUIInfo is ignored here, whereas the game uses it for its loading screen.
        /// </summary>
        public static void QueueLongEvent(Action action, string textKey, bool doAsynchronously, Action<Exception> exceptionHandler, bool showExtraUIInfo = true)
        {
            lock (queue) queue.Enqueue((action, textKey, doAsynchronously, exceptionHandler));
        }

        /// <summary>Runs at once when no long event is running, else after it.</summary>
        public static void ExecuteWhenFinished(Action action)
        {
            lock (queue)
            {
                if (running) { whenFinished.Add(action); return; }
            }
            action();
        }

        /// <summary>Runs every queued event (asynchronous ones on a worker thread, waited for),
        /// each followed by the actions it left for when it finished.</summary>
        internal static void RunQueued()
        {
            while (true)
            {
                (Action action, string text, bool async, Action<Exception> onError) ev;
                lock (queue)
                {
                    if (queue.Count == 0) return;
                    ev = queue.Dequeue();
                    running = true;
                }
                Host.Record("LongEvent", ev.text);
                try
                {
                    if (ev.async) Task.Run(() => { OnWorkerThread = true; try { ev.action(); } finally { OnWorkerThread = false; } }).GetAwaiter().GetResult();
                    else ev.action();
                }
                catch (Exception e)
                {
                    if (ev.onError != null) ev.onError(e);
                    else Log.Error("Exception in long event: " + e);
                }
                List<Action> after;
                lock (queue)
                {
                    running = false;
                    after = whenFinished.ToList();
                    whenFinished.Clear();
                }
                foreach (Action a in after) a();
            }
        }
    }

    public abstract class Window
    {
        public const float Margin = 18f;
        public Rect windowRect;
        public WindowLayer layer = WindowLayer.Dialog;
        public bool doCloseX, closeOnClickedOutside, absorbInputAroundWindow, forcePause, draggable, onlyOneOfTypeAllowed;
        public bool closeOnCancel = true, closeOnAccept = true, preventCameraMotion = true, drawShadow = true, doWindowBackground = true;

        protected Window() { }
        protected Window(WindowLayer? layer) { if (layer.HasValue) this.layer = layer.Value; }

        public virtual Vector2 InitialSize => new Vector2(500f, 500f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void PreOpen() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void PostOpen() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void PostClose() { }

        protected virtual void SetInitialSizeAndPosition()
        {
            Vector2 size = InitialSize;
            windowRect = new Rect((UI.screenWidth - size.x) / 2f, (UI.screenHeight - size.y) / 2f, size.x, size.y);
        }

        internal void InitSizeAndPosition() => SetInitialSizeAndPosition();

        public virtual void WindowUpdate() { }
        public abstract void DoWindowContents(Rect inRect);
        public void Close() => Find.WindowStack?.TryRemove(this);
    }

    public class WindowStack
    {
        private readonly List<Window> windows = new List<Window>();
        private readonly List<(int id, Action draw)> immediate = new List<(int, Action)>();

        /// <summary>Open windows, lowest layer first; a window opened later lies above others of its layer.</summary>
        public IList<Window> Windows => windows.AsReadOnly();

        public void Add(Window window)
        {
            if (window.onlyOneOfTypeAllowed)
                foreach (Window old in windows.Where(w => w.GetType() == window.GetType()).ToList())
                    TryRemove(old);
            window.PreOpen();
            window.InitSizeAndPosition();
            int at = windows.FindLastIndex(w => w.layer <= window.layer) + 1;
            windows.Insert(at, window);
            window.PostOpen();
        }

        public bool TryRemove(Window window)
        {
            if (!windows.Remove(window)) return false;
            window.PostClose();
            return true;
        }

        /// <summary>Draws doWindowFunc this frame, after the stacked windows, under the window name ID.</summary>
        public void ImmediateWindow(int ID, Rect rect, WindowLayer layer, Action doWindowFunc, bool doBackground = true,
            bool absorbInputAroundWindow = false, float shadowAlpha = 1f, Action doClickOutsideFunc = null, bool doClipping = true)
        {
            // Keeps only the ID and draw action: rect, layer, background, shadow, clipping and the
            // click-outside callback are ignored, whereas the game uses them to place, clip and
            // draw the window.
            immediate.Add((ID, doWindowFunc));
        }

        /// <summary>One frame of the stack: WindowUpdate for each window, then its contents (with the
        /// close button of a doCloseX window), then the immediate windows drawn meanwhile.</summary>
        internal void DoFrame()
        {
            immediate.Clear();
            foreach (Window w in windows.ToList()) w.WindowUpdate();
            foreach (Window w in windows.ToList())
            {
                if (!windows.Contains(w)) continue;
                Host.DrawingWindow = w.GetType().Name;
                Rect r = w.windowRect;
                w.DoWindowContents(new Rect(0f, 0f, r.width - 2 * Window.Margin, r.height - 2 * Window.Margin));
                if (w.doCloseX && Widgets.ButtonText(new Rect(r.width - 30f, 0f, 30f, 30f), "Close")) w.Close();
            }
            for (int i = 0; i < immediate.Count; i++)
            {
                Host.DrawingWindow = immediate[i].id.ToString();
                immediate[i].draw();
            }
            Host.DrawingWindow = "Root";
        }
    }

    public static class Find
    {
        public static WindowStack WindowStack => Current.Root?.windows;
        public static TickManager TickManager => Current.Game?.tickManager;
        public static List<Map> Maps => Current.Game?.Maps;
        public static Map CurrentMap => Current.Game?.CurrentMap;
        public static LetterStack LetterStack => Current.Game?.letterStack;
        public static GameInitData GameInitData => Current.Game?.InitData;
    }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
        public static TextAnchor Anchor = TextAnchor.UpperLeft;
        public static bool WordWrap = true;

        /// <summary>Fixed-width measure: one character is 6, 7 or 10 wide, one line 16, 22 or 30 high.</summary>
        public static Vector2 CalcSize(string text)
        {
            int f = (int)Font;
            return new Vector2((text ?? "").Length * new[] { 6f, 7f, 10f }[f], new[] { 16f, 22f, 30f }[f]);
        }
    }

    public static class GenText
    {
        public static string Truncate(string str, float width)
        {
            if (Text.CalcSize(str).x <= width) return str;
            string s = str;
            while (s.Length > 0 && Text.CalcSize(s + "...").x > width) s = s.Substring(0, s.Length - 1);
            return s + "...";
        }
    }

    public static class GenUI
    {
        public static Rect ContractedBy(this Rect rect, float margin) =>
            new Rect(rect.x + margin, rect.y + margin, rect.width - 2f * margin, rect.height - 2f * margin);
    }

    public static class Widgets
    {
        public static void Label(Rect rect, string label) => Host.Record("Label", label);

        /// <summary>Takes a click queued for this label, unless GUI.enabled is false.</summary>
        public static bool ButtonText(Rect rect, string label)
        {
            Host.Record(GUI.enabled ? "Button" : "Button (disabled)", label);
            return GUI.enabled && Host.TakeInput("Click", label);
        }

        public static string TextField(Rect rect, string text) => Host.TextField(text);

        public static void DrawBoxSolid(Rect rect, Color color) { }
        public static void DrawMenuSection(Rect rect) { }

        /// <summary>Keeps the scroll position within the part of the view that lies outside the visible rect.</summary>
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect, bool showScrollbars = true)
        {
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - outRect.height));
        }

        public static void EndScrollView() { }
    }

    /// <summary>Draws one control after another; nothing is laid out, since nothing is rendered.</summary>
    public class Listing_Standard
    {
        public void Begin(Rect rect) { }
        public void End() { }
        public void Gap(float gapHeight = 12f) { }
        public void Label(string label) => Widgets.Label(default, label);

        public void CheckboxLabeled(string label, ref bool checkOn)
        {
            Host.Record("Checkbox", label + (checkOn ? " [x]" : " [ ]"));
            if (Host.TakeInput("Toggle", label)) checkOn = !checkOn;
        }

        public string TextEntry(string text) => Widgets.TextField(default, text);
        public bool ButtonText(string label) => Widgets.ButtonText(default, label);
    }

    public class WidgetRow
    {
        public bool ButtonIcon(Texture2D tex, string tooltip = null)
        {
            Host.Record("Icon", tooltip);
            return GUI.enabled && Host.TakeInput("Click", tooltip);
        }
    }

    public static class ContentFinder<T> where T : class
    {
        /// <summary>Loads Textures/<itemPath>.png from the loaded mod folders.</summary>
        public static T Get(string itemPath, bool reportFailure = true)
        {
            foreach (ModContentPack mod in LoadedModManager.RunningMods)
            {
                string file = Path.Combine(mod.RootDir, "Textures", itemPath + ".png");
                if (File.Exists(file)) return new Texture2D { name = itemPath } as T;
            }
            if (reportFailure) Log.Error($"Could not load {typeof(T).Name} at '{itemPath}' in any active mod.");
            return null;
        }
    }

    public static class BaseContent
    {
        public static readonly Texture2D WhiteTex = new Texture2D { name = "WhiteTex" };
    }

    public static class Messages
    {
        public static readonly List<string> Shown = new List<string>();
        public static void Message(string text, RimWorld.MessageTypeDef def, bool historical = true)
            => Host.Print(Shown, $"Message [{def?.defName}]: {text}");
    }

    public static class LoadedModManager
    {
        public static readonly List<ModContentPack> RunningMods = new List<ModContentPack>();
        public static readonly List<Mod> ModHandles = new List<Mod>();
    }

    public abstract class Root
    {
        public readonly WindowStack windows = new WindowStack();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Start() { }

        /// <summary>One frame; see Host.Frame.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Update() => Host.DoFrame(this);
    }

    public class Root_Entry : Root
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Start() => base.Start();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Update() => base.Update();
    }

    public class Root_Play : Root { }
}
