/*
 * The stand-in host: does the game's part around a mod. It loads mod folders, plays frames, starts
 * and loads games, records what each frame draws (the screen record a run reads instead of pixels)
 * and hands the input a run queued (clicks, checkbox toggles, typed text) to the next matching draw
 * of that frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public static class Host
    {
        public class Draw
        {
            public string Window, Kind, Text;
            public override string ToString() => $"{Window} | {Kind} | {Text}";
        }

        /// <summary>What the last frame drew.</summary>
        public static List<Draw> Screen { get; private set; } = new List<Draw>();
        internal static string DrawingWindow = "Root";
        private static List<Draw> drawing = new List<Draw>();
        private static readonly List<(string kind, string label, string window)> inputs = new List<(string, string, string)>();
        private static readonly List<(int order, string text, string window)> typed = new List<(int, string, string)>();
        private static readonly Dictionary<string, int> fieldOrder = new Dictionary<string, int>();
        private static readonly List<AsyncOperation> requests = new List<AsyncOperation>();
        private static readonly List<Assembly> modAssemblies = new List<Assembly>();

        /// <summary>Queues a click on the button with this label, or the icon with this tooltip, in any window or the named one.</summary>
        public static void Click(string label, string window = null) => inputs.Add(("Click", label, window));
        public static void Toggle(string checkboxLabel) => inputs.Add(("Toggle", checkboxLabel, null));

        /// <summary>Queues text for the text field drawn order-th (from 0) in its window, or in the named window.</summary>
        public static void Type(int order, string text, string window = null) => typed.Add((order, text, window));

        public static string ScreenText() => string.Join("\n", Screen);

        internal static void Record(string kind, string text) => drawing.Add(new Draw { Window = DrawingWindow, Kind = kind, Text = text });

        internal static bool TakeInput(string kind, string label)
        {
            int i = inputs.FindIndex(x => x.kind == kind && x.label == label && (x.window == null || x.window == DrawingWindow));
            if (i < 0) return false;
            inputs.RemoveAt(i);
            return true;
        }

        internal static string TextField(string text)
        {
            fieldOrder.TryGetValue(DrawingWindow, out int order);
            fieldOrder[DrawingWindow] = order + 1;
            int i = typed.FindIndex(t => t.order == order && (t.window == null || t.window == DrawingWindow));
            if (i >= 0)
            {
                text = typed[i].text;
                typed.RemoveAt(i);
            }
            Record("TextField", text);
            return text;
        }

        internal static void Print(List<string> list, string line)
        {
            lock (list) list.Add(line);
            Console.WriteLine(line);
        }

        internal static void TrackRequest(AsyncOperation op)
        {
            lock (requests) requests.Add(op);
        }

        /// <summary>Plays one frame: Root.Update of the current root.</summary>
        public static void Frame() => Current.Root.Update();

        /// <summary>Plays frames until no long event is left, at most maxFrames; returns how many.</summary>
        public static int PlayUntilIdle(int maxFrames = 100)
        {
            int n = 0;
            do { Frame(); n++; } while (LongEventHandler.AnyEventNowOrWaiting && n < maxFrames);
            return n;
        }

        /// <summary>The frame: queued long events and what they left for after, then the windows,
        /// then in play the play-settings row and every game component's update, then the
        /// completed callbacks of finished web requests. Input not taken this frame is dropped.</summary>
        internal static void DoFrame(Root root)
        {
            drawing = new List<Draw>();
            fieldOrder.Clear();
            DrawingWindow = "Root";
            LongEventHandler.RunQueued();
            root.windows.DoFrame();
            Game game = Current.Game;
            if (Current.ProgramState == ProgramState.Playing && game != null)
            {
                DrawingWindow = "PlaySettings";
                game.playSettings.DoPlaySettingsGlobalControls(new WidgetRow(), false);
                DrawingWindow = "Root";
                foreach (GameComponent c in game.components.ToList()) c.GameComponentUpdate();
            }
            List<AsyncOperation> done;
            lock (requests)
            {
                done = requests.Where(r => r.isDone).ToList();
                requests.RemoveAll(done.Contains);
            }
            foreach (AsyncOperation op in done) op.FireCompleted();
            Screen = drawing;
            inputs.Clear();
            typed.Clear();
        }

        /// <summary>Loads mod folders as the game does: Core's defs, then each folder's
        /// Assemblies/*.dll (reusing an assembly already loaded under the same name), a Mod
        /// instance per Mod subclass, and last the static constructor of every
        /// [StaticConstructorOnStartup] type.</summary>
        public static void LoadMods(params string[] folders)
        {
            AddCoreDefs();
            LoadedModManager.RunningMods.Clear();
            LoadedModManager.ModHandles.Clear();
            var loaded = new List<(ModContentPack pack, List<Assembly> assemblies)>();
            foreach (string folder in folders)
            {
                var pack = new ModContentPack(folder);
                LoadedModManager.RunningMods.Add(pack);
                string dir = Path.Combine(pack.RootDir, "Assemblies");
                var assemblies = new List<Assembly>();
                foreach (string dll in Directory.Exists(dir) ? Directory.GetFiles(dir, "*.dll") : new string[0])
                {
                    string name = AssemblyName.GetAssemblyName(dll).Name;
                    Assembly asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(dll);
                    assemblies.Add(asm);
                    if (!modAssemblies.Contains(asm)) modAssemblies.Add(asm);
                }
                loaded.Add((pack, assemblies));
            }
            foreach (var (pack, assemblies) in loaded)
                foreach (Type t in assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract))
                    LoadedModManager.ModHandles.Add((Mod)Activator.CreateInstance(t, pack));
            foreach (Type t in loaded.SelectMany(l => l.assemblies).Distinct().SelectMany(a => a.GetTypes())
                         .Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute), false)))
            {
                try { RuntimeHelpers.RunClassConstructor(t.TypeHandle); }
                catch (Exception e) { Log.Error($"Static constructor of {t} failed: {e.InnerException ?? e}"); }
            }
        }

        private static void AddCoreDefs()
        {
            if (coreLoaded) return;
            coreLoaded = true;
            // Mod assemblies are found by name, as the game's own loader lets them be.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
                modAssemblies.FirstOrDefault(a => a.GetName().Name == new AssemblyName(e.Name).Name);
            CoreDef<OptionCategoryDef>("General", "General");
            CoreDef<OptionCategoryDef>("Mods", "Mod options");
            MessageTypeDefOf.RejectInput = CoreDef<MessageTypeDef>("RejectInput");
            MessageTypeDefOf.PositiveEvent = CoreDef<MessageTypeDef>("PositiveEvent");
            MessageTypeDefOf.TaskCompletion = CoreDef<MessageTypeDef>("TaskCompletion");
            LetterDefOf.PositiveEvent = CoreDef<LetterDef>("PositiveEvent");
        }

        private static bool coreLoaded;

        private static T CoreDef<T>(string defName, string label = null) where T : Def, new()
        {
            var def = new T { defName = defName, label = label ?? defName };
            DefDatabase<T>.Add(def);
            return def;
        }

        internal static IEnumerable<Type> Subclasses(Type baseType) =>
            modAssemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(baseType) && !t.IsAbstract);

        /// <summary>Opens the main menu: a new Root_Entry, started.</summary>
        public static void ToMainMenu()
        {
            Current.Game = null;
            Current.ProgramState = ProgramState.Entry;
            Current.Root = new Root_Entry();
            Current.Root.Start();
        }

        /// <summary>Sets up game from the main menu and opens its starting pawns page.</summary>
        public static void ConfigureNewGame(Game game)
        {
            Current.Game = game;
            Find.WindowStack.Add(new Page_ConfigureStartingPawns());
        }

        /// <summary>Starts game in play: every GameComponent subclass is made through its (Game)
        /// constructor, then a long event generates the map (with the starting pawns and the
        /// things given) and calls FinalizeInit and StartedNewGame.</summary>
        public static void StartNewGame(Game game, string colonyName = "New Arrivals", IEnumerable<Thing> things = null) =>
            InitGame(game, () => MapGenerator.GenerateMap(new IntVec3(250, 1, 250), new MapParent { LabelCap = colonyName },
                game.InitData.startingAndOptionalPawns.Cast<Thing>().Concat(things ?? Enumerable.Empty<Thing>())), c => c.StartedNewGame());

        /// <summary>Loads game as from a save holding one map with these things: FinalizeInit, then LoadedGame.</summary>
        public static void LoadGame(Game game, string colonyName = "Loaded Colony", IEnumerable<Thing> things = null) =>
            InitGame(game, () => Map.Create(new IntVec3(250, 1, 250), new MapParent { LabelCap = colonyName }, things), c => c.LoadedGame());

        private static void InitGame(Game game, Action makeMap, Action<GameComponent> started)
        {
            Current.Game = game;
            Current.ProgramState = ProgramState.MapInitializing;
            Current.Root = new Root_Play();
            foreach (Type t in Subclasses(typeof(GameComponent)))
                game.components.Add((GameComponent)Activator.CreateInstance(t, game));
            LongEventHandler.QueueLongEvent(() =>
            {
                makeMap();
                foreach (GameComponent c in game.components.ToList()) c.FinalizeInit();
                foreach (GameComponent c in game.components.ToList()) started(c);
                Current.ProgramState = ProgramState.Playing;
            }, "GeneratingMap", false, null);
        }
    }
}
