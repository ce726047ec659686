/*
 * Stand-in for the running game (Verse) and the RimWorld namespace: games with their components,
 * maps with things and map components, ticks and the autosaver, letters, pawns, trade, ideology
 * and the game's own windows (Options, mod settings, message box, starting pawns page, trade).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse;

namespace Verse
{
    public enum DestroyMode { Vanish }

    public struct IntVec3
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct TargetInfo
    {
        public IntVec3 Cell;
        public Map Map;
        public TargetInfo(IntVec3 cell, Map map) { Cell = cell; Map = map; }
    }

    public class Thing
    {
        public ThingDef def;
        public int stackCount = 1;
        public IntVec3 Position;
        public Map Map;
        public Faction Faction;

        public void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            // Only takes the thing off the map's list. The game also despawns it and runs its
            // destroy notifications.
            Map?.listerThings.AllThings.Remove(this);
            Map = null;
        }
    }

    public class Name
    {
        public string ToStringShort { get; }
        public Name(string shortName) { ToStringShort = shortName; }
    }

    public class Pawn : Thing
    {
        public Name Name;
        public Pawn_GeneTracker genes;
    }

    public static class ThingMaker
    {
        /// <summary>
        /// Always makes a plain Thing with no stuff and no setup. The game creates an instance of
        /// the def's thing class and runs its post-make steps.
        /// </summary>
        public static Thing MakeThing(ThingDef def) => new Thing { def = def };
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing thing, IntVec3 cell, Map map)
        {
            thing.Position = cell;
            thing.Map = map;
            map.listerThings.AllThings.Add(thing);
            return thing;
        }
    }

    public class ListerThings
    {
        public readonly List<Thing> AllThings = new List<Thing>();
    }

    public class MapParent
    {
        public string LabelCap;
    }

    public class MapInfo
    {
        public MapParent parent;
    }

    public class Map
    {
        public IntVec3 Size;
        public readonly ListerThings listerThings = new ListerThings();
        public readonly MapInfo info = new MapInfo();
        public readonly List<MapComponent> components = new List<MapComponent>();
        public IntVec3 Center => new IntVec3(Size.x / 2, 0, Size.z / 2);

        /// <summary>Makes a map of the current game with every MapComponent subclass of the loaded
        /// assemblies, created through its (Map) constructor, and the things spawned on it.</summary>
        internal static Map Create(IntVec3 size, MapParent parent, IEnumerable<Thing> things)
        {
            var map = new Map { Size = size };
            map.info.parent = parent;
            Current.Game.Maps.Add(map);
            foreach (Type t in Host.Subclasses(typeof(MapComponent)))
                map.components.Add((MapComponent)Activator.CreateInstance(t, map));
            foreach (Thing thing in things ?? Enumerable.Empty<Thing>())
                GenSpawn.Spawn(thing, thing.Position, map);
            return map;
        }
    }

    public abstract class MapComponent
    {
        public Map map;
        public MapComponent(Map map) { this.map = map; }
        public virtual void MapComponentTick() { }
    }

    public abstract class GameComponent
    {
        public virtual void FinalizeInit() { }
        public virtual void LoadedGame() { }
        public virtual void StartedNewGame() { }
        public virtual void GameComponentUpdate() { }
    }

    public class GameInfo
    {
        public bool permadeathMode;
    }

    public class GameInitData
    {
        public List<Pawn> startingAndOptionalPawns = new List<Pawn>();
    }

    public class TickManager
    {
        public int TicksGame { get; private set; }

        /// <summary>
        /// Only the map components and the autosaver tick here. The game's own tick also advances
        /// the world, things, game components and much more.
        /// </summary>
        public void DoSingleTick()
        {
            TicksGame++;
            foreach (Map map in Find.Maps.ToList())
                foreach (MapComponent c in map.components.ToList())
                    c.MapComponentTick();
            Current.Game.autosaver.AutosaverTick();
        }
    }

    public class LetterDef : Def { }

    public class LetterStack
    {
        public readonly List<string> Received = new List<string>();

        /// <summary>
        /// The letter is only printed and kept as text, and delayTicks is ignored. The game shows
        /// it in the letter stack and can delay it.
        /// </summary>
        public void ReceiveLetter(string label, string text, LetterDef textLetterDef, TargetInfo lookTargets, Faction relatedFaction = null,
            object quest = null, List<ThingDef> hyperlinkThingDefs = null, string debugInfo = null, int delayTicks = 0)
            => Host.Print(Received, $"Letter [{textLetterDef?.defName}] {label}: {text}");
    }

    public class Game
    {
        public readonly GameInfo Info = new GameInfo();
        public readonly List<GameComponent> components = new List<GameComponent>();
        public readonly Autosaver autosaver = new Autosaver();
        public readonly TickManager tickManager = new TickManager();
        public readonly PlaySettings playSettings = new PlaySettings();
        public readonly LetterStack letterStack = new LetterStack();
        public readonly List<Map> Maps = new List<Map>();
        public GameInitData InitData = new GameInitData();
        /// <summary>
        /// Here this is the first map. In the game it is the map currently being viewed.
        /// </summary>
        public Map CurrentMap => Maps.FirstOrDefault();
    }
}

namespace RimWorld
{
    public class MessageTypeDef : Def { }
    public class ResearchProjectDef : Def { }
    public class XenotypeDef : Def { }
    public class IssueDef : Def { }

    public class PreceptDef : Def
    {
        public IssueDef issue;
    }

    public class Ideo { }
    public enum IdeoEditMode { None, GameStart, Dev }

    public static class MessageTypeDefOf
    {
        public static MessageTypeDef RejectInput, PositiveEvent, TaskCompletion;
    }

    public static class LetterDefOf
    {
        public static LetterDef PositiveEvent;
    }

    public class Faction
    {
        public bool IsPlayer;
    }

    public class Pawn_GeneTracker
    {
        public XenotypeDef Xenotype;
    }

    public struct AcceptanceReport
    {
        public bool Accepted { get; }
        public string Reason { get; }
        public AcceptanceReport(string reason) { Accepted = false; Reason = reason; }
        private AcceptanceReport(bool accepted) { Accepted = accepted; Reason = null; }
        public static implicit operator AcceptanceReport(bool accepted) => new AcceptanceReport(accepted);
    }

    public static class IdeoUIUtility
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AcceptanceReport CanListPrecept(PreceptDef precept, Ideo ideo, IdeoEditMode editMode) => true;
    }

    public static class MapGenerator
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Map GenerateMap(IntVec3 mapSize, MapParent parent, IEnumerable<Thing> things) => Map.Create(mapSize, parent, things);
    }

    public static class DropPodUtility
    {
        public static void DropThingsNear(IntVec3 dropCenter, Map map, IEnumerable<Thing> things, int openDelay = 110, bool canInstaSpawn = false,
            bool leaveSlag = false, bool canRoofPunch = true, bool forbid = true, bool allowFogged = true)
        {
            // Things appear at once on the center cell itself, and the other arguments are
            // ignored. The game puts them in drop pods around that cell, which open after
            // openDelay ticks.
            foreach (Thing t in things) GenSpawn.Spawn(t, dropCenter, map);
        }
    }

    public static class GenDate
    {
        public const int TicksPerDay = 60000;
    }

    /// <summary>Autosaves every AutosaveIntervalTicks; a permadeath game keeps its own fixed interval.</summary>
    public class Autosaver
    {
        public const float PermadeathIntervalDays = 0.5f;
        private int ticksSinceSave;

        private float AutosaveIntervalDays
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => Current.Game?.Info.permadeathMode == true ? PermadeathIntervalDays : Prefs.AutosaveIntervalDays;
        }

        private int AutosaveIntervalTicks
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => Mathf.RoundToInt(AutosaveIntervalDays * GenDate.TicksPerDay);
        }

        public void AutosaverTick()
        {
            if (++ticksSinceSave < AutosaveIntervalTicks) return;
            ticksSinceSave = 0;
            // Only logs. The game's autosaver writes a save file at this point.
            Log.Message($"Autosaving at tick {Find.TickManager.TicksGame}.");
        }
    }

    public class PlaySettings
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoPlaySettingsGlobalControls(WidgetRow row, bool worldView) { }
    }

    public static class TradeSession
    {
        public static Pawn trader;
    }

    public class Dialog_Options : Window
    {
        private OptionCategoryDef selectedCategory = DefDatabase<OptionCategoryDef>.GetNamed("General");
        private Mod selectedMod;

        public Dialog_Options() { doCloseX = true; }

        /// <summary>A button per category selects it; the mods category lists a button per mod
        /// with settings, which opens its settings window.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoWindowContents(Rect inRect)
        {
            foreach (OptionCategoryDef cat in DefDatabase<OptionCategoryDef>.AllDefsListForReading)
                if (Widgets.ButtonText(new Rect(0f, 0f, 160f, 30f), cat.LabelCap))
                {
                    selectedCategory = cat;
                    selectedMod = null;
                }
            if (selectedCategory?.defName != "Mods") return;
            foreach (Mod mod in LoadedModManager.ModHandles)
            {
                string category = mod.SettingsCategory();
                if (string.IsNullOrEmpty(category) || !Widgets.ButtonText(new Rect(170f, 0f, 300f, 30f), category)) continue;
                selectedMod = mod;
                Find.WindowStack.Add(new Dialog_ModSettings(mod));
            }
        }
    }

    public class Dialog_ModSettings : Window
    {
        private readonly Mod mod;

        public Dialog_ModSettings(Mod mod)
        {
            this.mod = mod;
            doCloseX = true;
            forcePause = true;
        }

        public override Vector2 InitialSize => new Vector2(900f, 700f);
        public override void DoWindowContents(Rect inRect) => mod.DoSettingsWindowContents(inRect);

        public override void PostClose()
        {
            base.PostClose();
            mod.WriteSettings();
        }
    }

    public class Dialog_MessageBox : Window
    {
        private readonly string text, buttonAText, buttonBText, title;
        private readonly Action buttonAAction, buttonBAction;

        public Dialog_MessageBox(string text, string buttonAText = null, Action buttonAAction = null, string buttonBText = null,
            Action buttonBAction = null, string title = null, bool buttonADestructive = false)
        {
            this.text = text;
            this.buttonAText = buttonAText ?? "OK";
            this.buttonAAction = buttonAAction;
            this.buttonBText = buttonBText;
            this.buttonBAction = buttonBAction;
            this.title = title;
        }

        public override void DoWindowContents(Rect inRect)
        {
            if (title != null) Widgets.Label(new Rect(0f, 0f, inRect.width, 40f), title);
            Widgets.Label(new Rect(0f, 40f, inRect.width, inRect.height - 80f), text);
            if (Widgets.ButtonText(new Rect(0f, inRect.height - 35f, 200f, 35f), buttonAText))
            {
                Close();
                buttonAAction?.Invoke();
            }
            else if (buttonBText != null && Widgets.ButtonText(new Rect(inRect.width - 200f, inRect.height - 35f, 200f, 35f), buttonBText))
            {
                Close();
                buttonBAction?.Invoke();
            }
        }
    }

    public class Page_ConfigureStartingPawns : Window
    {
        public override Vector2 InitialSize => new Vector2(1020f, 764f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void PreOpen() => base.PreOpen();

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual bool CanDoNext() => Find.GameInitData?.startingAndOptionalPawns.Count > 0;

        /// <summary>Lists the starting pawns; Next starts the game only when CanDoNext allows it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoWindowContents(Rect rect)
        {
            foreach (Pawn p in Find.GameInitData.startingAndOptionalPawns)
                Widgets.Label(new Rect(0f, 0f, 300f, 30f), $"{p.Name?.ToStringShort} ({p.genes?.Xenotype?.label ?? "no xenotype"})");
            if (Widgets.ButtonText(new Rect(rect.width - 150f, rect.height - 38f, 150f, 38f), "Next") && CanDoNext())
            {
                Close();
                Host.StartNewGame(Current.Game);
            }
        }
    }

    public class Dialog_Trade : Window
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void PostOpen() => base.PostOpen();

        public override void DoWindowContents(Rect inRect) =>
            Widgets.Label(new Rect(0f, 0f, inRect.width, 30f), "Trade with " + (TradeSession.trader?.Name?.ToStringShort ?? "trader"));
    }
}
