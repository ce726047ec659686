/*
 * Adds a button to the play-settings row in map view. The button opens a "Saving to Server..."
 * popup and, a few frames later, calls a ForceSave method found by reflection on
 * GameClient.Managers.SaveManager. A postfix on Root.Update drives DK_SaveSync_Ticker every frame
 * while playing. The ticker waits for the popup to be in the window stack, calls TryForceSave
 * once, and closes the popup after a frame limit. A Harmony postfix added at startup on that
 * type's SendSaveToServer closes the popup earlier. SaveSyncUtility.InProgress and ActivePopup are
 * shared by all these paths, and InProgress blocks a second press until one of the close methods
 * clears it.
 */
using HarmonyLib;
using RimWorld;
using System;
using System.Reflection;
using UnityEngine;
using Verse;

using System.Collections.Generic;

namespace DK_Patches
{
    [HarmonyPatch(typeof(PlaySettings), nameof(PlaySettings.DoPlaySettingsGlobalControls))]
    public static class Patch_SaveButton
    {
        /// <summary>
        /// Loaded once when the class is first used. The true argument makes a missing texture get
        /// reported.
        /// </summary>
        private static readonly Texture2D SaveIcon = ContentFinder<Texture2D>.Get("SaveButtonIcon", true);

        public static void Postfix(WidgetRow row, bool worldView)
        {
            // No button is added in world view.
            if (worldView) return;

            if (row.ButtonIcon(SaveIcon, "Sync Save to Server"))
            {
                SaveSyncUtility.ForceSaveWithPopup();
            }

        }
    }

    [HarmonyPatch(typeof(Verse.Root), nameof(Verse.Root.Update))]
    public static class DK_SaveSync_RootUpdatePatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            // The ticker runs only in the Playing state, and it disarms itself if the game or the
            // window stack is gone.
            if (Current.ProgramState != ProgramState.Playing) return;
            DK_SaveSync_Ticker.Tick();   // ticker checks WindowStack & popup state
        }
    }

    public static class DK_SaveSync_Ticker
    {
        /// <summary>
        /// True from ArmAndStart until the timeout or a missing game disarms it.
        /// </summary>
        private static bool _armed;
        private static int _framesDelay;   // wait N frames after window open
        private static int _maxFrames;     // safety limit
        /// <summary>
        /// Makes sure TryForceSave runs only once per arming.
        /// </summary>
        private static bool _invokedForceSave;

        public static void ArmAndStart()
        {
            _armed = true;
            _invokedForceSave = false;
            _framesDelay = 10;   // wait ~10 frames for window to paint/settle
            _maxFrames = 1200;   // ~40s @30fps / ~20s @60fps
        }

        public static void Tick()
        {
            if (!_armed) return;

            if (Current.Game == null || Find.WindowStack == null)
            {
                Disarm();
                return;
            }

            // Popup must still exist and be in the stack
            var popup = SaveSyncUtility.ActivePopup;
            // Once a close method has nulled ActivePopup, every later Tick returns here. The next
            // ArmAndStart resets all the counters.
            if (popup == null || !Find.WindowStack.Windows.Contains(popup))
            {
                // A popup that left the stack another way (a load or a quit to menu) frees the button.
                if (popup != null) SaveSyncUtility.ClosePopupTimeout();
                return;
            }

            // Wait a few frames so popup actually opens
            if (_framesDelay-- > 0)
                return;

            // The frame delay uses post-decrement, so with 10 the method returns on 10 frames that
            // find the popup, and ForceSave is called on the 11th.
            if (!_invokedForceSave)
            {
                _invokedForceSave = true;
                SaveSyncUtility.TryForceSave();
            }

            // safety timeout
            if (_maxFrames-- <= 0)
            {
                // _maxFrames is counted only after the delay ends. Starting from 1200 with
                // post-decrement, the timeout fires on the 1201st such frame.
                Log.Warning("[ALVITIA SaveSync] Watcher timeout; closing popup anyway.");
                SaveSyncUtility.ClosePopupTimeout();
                Disarm();
            }
        }


        private static void Disarm()
        {
            _armed = false;
        }
    }

    public static class SaveSyncUtility
    {
        /// <summary>
        /// Set by ForceSaveWithPopup and cleared only by ClosePopupUploadStarted or
        /// ClosePopupTimeout.
        /// </summary>
        internal static bool InProgress;
        /// <summary>
        /// The ticker checks that this window is still in the stack before it acts.
        /// </summary>
        internal static SaveVideoWindow ActivePopup;

        // Start: open popup + invoke RWT ForceSave on main thread ASAP
        public static void ForceSaveWithPopup()
        {
            // A second press while a save is running is ignored.
            if (InProgress) return;
            InProgress = true;

            ActivePopup = new SaveVideoWindow();
            Find.WindowStack.Add(ActivePopup);

            // ForceSave is not called here but by the ticker, so the popup can be drawn first.
            DK_SaveSync_Ticker.ArmAndStart();
        }

        public static void TryForceSave()
        {
            Log.Message("[ALVITIA SaveSync] ForceSave started.");
            try
            {
                // The assembly-qualified name means the type is found only in an assembly named
                // GameClient. A null result closes the popup straight away.
                var t = Type.GetType("GameClient.Managers.SaveManager, GameClient");
                if (t == null)
                {
                    Messages.Message("RWT SaveManager not found.", MessageTypeDefOf.RejectInput, true);
                    ClosePopupTimeout();
                    return;
                }

                // The method must be public and static. It is invoked with no arguments, and
                // anything it throws arrives wrapped in a TargetInvocationException that the catch
                // below handles.
                var m = t.GetMethod("ForceSave", BindingFlags.Public | BindingFlags.Static);
                if (m == null)
                {
                    Messages.Message("RWT ForceSave() not found.", MessageTypeDefOf.RejectInput, true);
                    ClosePopupTimeout();
                    return;
                }

                // DO NOT touch Filename first. DO NOT delay. Just invoke.
                m.Invoke(null, null);
            }
            catch (Exception ex)
            {
                Log.Error("[ALVITIA SaveSync] Button invoke exception: " + ex);
                Messages.Message("Could not save. Please report to a Jelly Admin.", MessageTypeDefOf.RejectInput, true);
                ClosePopupTimeout();
            }
        }

        /// <summary>
        /// Runs when the SendSaveToServer postfix fires. Unlike the timeout path, it also shows a
        /// message to the player.
        /// </summary>
        internal static void ClosePopupUploadStarted()
        {
            try { ActivePopup?.Close(); } catch { }
            ActivePopup = null;
            InProgress = false;

            Messages.Message("Save upload started.", MessageTypeDefOf.TaskCompletion, true);
            Log.Message("[ALVITIA SaveSync] Popup closed ~ SendSaveToServer called");
        }

        /// <summary>
        /// Shared by the ticker timeout and by every TryForceSave failure path. It only closes the
        /// popup and resets state.
        /// </summary>
        internal static void ClosePopupTimeout()
        {
            try { ActivePopup?.Close(); } catch { }
            ActivePopup = null;
            InProgress = false;

            Log.Message("[ALVITIA SaveSync] Popup closed ~ Safety Timeout (failed to detect send start)");
        }
    }

    [StaticConstructorOnStartup]
    public static class DK_SaveSync_RwtHooks
    {
        private const string HarmonyId = "DKPatches.SaveSync.RwtHooks";
        /// <summary>
        /// A separate Harmony instance, used only for the patch that is added at runtime.
        /// </summary>
        private static readonly Harmony _harmony = new Harmony(HarmonyId);

        /// <summary>
        /// The StaticConstructorOnStartup attribute runs this at startup. Any error is logged, not
        /// thrown, so the rest of the mod still loads.
        /// </summary>
        static DK_SaveSync_RwtHooks()
        {
            try
            {
                ApplyPatches();
                Log.Message("[ALVITIA SaveSync] RWT hooks init OK.");
            }
            catch (Exception ex)
            {
                Log.Error("[ALVITIA SaveSync] RWT hooks init FAILED: " + ex);
            }
        }

        private static void ApplyPatches()
        {
            // If the type is not loaded, no patch is added, and the popup then closes only through
            // the timeout or a TryForceSave failure.
            Type saveManagerType = AccessTools.TypeByName("GameClient.Managers.SaveManager");
            if (saveManagerType == null)
            {
                Log.Warning("[ALVITIA SaveSync] Could not find GameClient.Managers.SaveManager (RWT client not loaded?)");
                return;
            }

            MethodInfo send = AccessTools.Method(saveManagerType, "SendSaveToServer");
            if (send == null)
            {
                Log.Warning("[ALVITIA SaveSync] Could not find SaveManager.SendSaveToServer to patch.");
            }
            else
            {
                // Harmony runs the postfix after each SendSaveToServer call returns normally.
                _harmony.Patch(send, postfix: new HarmonyMethod(typeof(DK_SaveSync_RwtHooks), nameof(Postfix_SendSaveToServer)));
            }
        }


        // Called when RWT begins sending save to server. We use this to close the video early.
        private static void Postfix_SendSaveToServer()
        {
            try
            {
                // Calls to SendSaveToServer not started by this button find InProgress false and
                // leave everything alone.
                if (!SaveSyncUtility.InProgress) return;
                SaveSyncUtility.ClosePopupUploadStarted();
            }
            catch (Exception ex)
            {
                Log.Error("[ALVITIA SaveSync] Postfix_SendSaveToServer exception: " + ex);
            }
        }
    }

    public class SaveVideoWindow : Window
    {
        private static readonly Texture2D IconLeft = ContentFinder<Texture2D>.Get("SaveIconLeft", true);
        private static readonly Texture2D IconRight = ContentFinder<Texture2D>.Get("SaveIconRight", true);
        private static readonly Texture2D BackgroundTex = ContentFinder<Texture2D>.Get("SavePopupBackground", true);

        public override Vector2 InitialSize => new Vector2(380f, 90f);

        public SaveVideoWindow() : base(null)
        {
            // Escape does not close the popup, and only one popup of this type can be open at a
            // time.
            closeOnCancel = false;
            onlyOneOfTypeAllowed = true;
            preventCameraMotion = true;
            layer = WindowLayer.GameUI; // WindowLayer.GameUI  w controls: WindowLayer.Dialog;

            windowRect = new Rect(0f, 0f, 400f, 100f);
            // The window rectangle is set to 400×100 and centred on the UI screen size.
            windowRect.center = new Vector2(UI.screenWidth / 2f, UI.screenHeight / 2f);

            drawShadow = false;
            doWindowBackground = false;
        }

        public override void DoWindowContents(Rect inRect)
        {
            // --- BACKGROUND ---
            if (BackgroundTex != null)
                GUI.DrawTexture(inRect, BackgroundTex, ScaleMode.StretchToFill);
            else
                Widgets.DrawBoxSolid(inRect, new Color(0.05f, 0.10f, 0.12f, 0.95f));

            // --- ICON LAYOUT CONSTANTS ---
            float iconSize = 42f;     // icon width/height
            float groupGap = 6f;      // gap between left icon & text block
            float sideMargin = 10f;   // margin from window edge to left icon

            // Centres the icons vertically. For example, an inRect height of 60 gives 30 − 21 = 9.
            float iconY = inRect.height / 2 - iconSize / 2; // vertical alignment

            // --- ICON RECTS ---
            Rect leftIconRect = new Rect(
                inRect.x + sideMargin,
                iconY,
                iconSize, iconSize
            );

            Rect rightIconRect = new Rect(
                inRect.xMax - iconSize - sideMargin,
                iconY,
                iconSize, iconSize
            );

            // --- TEXT RECTS ---
            // Immediately to the right of leftIcon
            float textX = leftIconRect.xMax + groupGap;

            // The text fills the space between the two icons. For example, with a width of 360,
            // textWidth is 360 − (84 + 12 + 20) = 244, starting 58 pixels in when inRect.x is 0.
            float textWidth = inRect.width - (iconSize * 2 + groupGap * 2 + sideMargin * 2);

            Rect textRect = new Rect(
                textX,
                iconY,
                textWidth,
                iconSize
            );

            // --- ICONS ---
            if (IconLeft != null)
                GUI.DrawTexture(leftIconRect, IconLeft, ScaleMode.ScaleToFit);

            if (IconRight != null)
                GUI.DrawTexture(rightIconRect, IconRight, ScaleMode.ScaleToFit);

            // --- TEXT ---
            Text.Font = GameFont.Medium;
            Text.Anchor = TextAnchor.MiddleCenter;

            // Colors
            var oldColor = GUI.color;

            // Drop shadow
            GUI.color = new Color(0f, 0f, 0f, 0.35f);
            // Two dark copies offset by 1 and 2 pixels sit under the main text as a shadow.
            Widgets.Label(new Rect(textRect.x + 1, textRect.y + 1, textRect.width, textRect.height),
                          "Saving to Server...");
            Widgets.Label(new Rect(textRect.x + 2, textRect.y + 2, textRect.width, textRect.height),
                          "Saving to Server...");

            // Main text (bright blue)
            GUI.color = new Color32(42, 178, 255, 255);
            Widgets.Label(textRect, "Saving to Server...");

            // Restores the colour saved earlier and sets the anchor back to UpperLeft.
            GUI.color = oldColor;
            Text.Anchor = TextAnchor.UpperLeft;
        }
    }
    /// <summary>
    /// During FinalizeInit the component removes itself from the game's component list, and any
    /// error from that removal is swallowed. Both constructors exist so the game can create it
    /// either way.
    /// </summary>
    public class SaveWriteWatcherComponent : GameComponent
    {
        // REQUIRED
        public SaveWriteWatcherComponent() { }

        // REQUIRED (Game, or Map implicitly)
        public SaveWriteWatcherComponent(Game game) { }

        public override void FinalizeInit()
        {
            // Reduce clutter. This is a UO janitor patch.
            try { Current.Game?.components?.Remove(this); }
            catch { }
        }
    }
    /// <summary>
    /// Removes itself from the game's components at FinalizeInit, in the same way as
    /// SaveWriteWatcherComponent.
    /// </summary>
    public class UIPostRenderCallbackComponent : GameComponent
    {
        // REQUIRED
        public UIPostRenderCallbackComponent() { }

        public UIPostRenderCallbackComponent(Game game) { }

        public override void FinalizeInit()
        {
            // Reduce clutter. This is a UO janitor patch.
            try { Current.Game?.components?.Remove(this); }
            catch { }
        }
    }
}
