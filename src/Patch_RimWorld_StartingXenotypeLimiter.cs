// Patch: Limit the choice of xenotypes for starting pawns in the starting screen.

using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace DK_Patches
{
  // List Allowed Xenotypes Here
  [StaticConstructorOnStartup]
  public static class XenotypeRestrictions
  {
    /// <summary>
    /// Exact xenotype defNames accepted at game start. The set uses default, case-sensitive
    /// comparison, so entries must match the defName's spelling and case. An entry whose xenotype
    /// isn't loaded simply never matches. The names shown in Window_XenotypeReminder are a separate
    /// hand-written list and must be kept in step with this set.
    /// </summary>
    public static readonly HashSet<string> AllowedXenotypeNames = new HashSet<string>
    {
      // // Vanilla
      "Baseliner"
      , "Dirtmole"
      , "Genie"
      , "Neanderthal"
      , "Pigskin"
      , "Impid"
      , "Waster"
      , "Yttakin"

      // // Archite
      , "Highmate"
      , "Starjack"

      // Modded
      , "BS_TVAndroid" // Ad-bot
      , "VRE_Gauranlenkin"
      , "VRE_Animakin"
      , "RE_Elve"
      , "Gnoblin"
      , "Shek"
      , "DV_Bogleg"
      , "DV_Brawnum"
      , "DV_Buzzer"
      , "DV_Halffoot"
      , "Stoneborn"
      , "VRE_Boarskin"
      , "VRESaurids_Saurid"
    };
  }

  // Harmony patch that validates starting pawns' xenotypes on the page that configures starting pawns.
  [HarmonyPatch(typeof(Page_ConfigureStartingPawns), "CanDoNext")]
  public static class Patch_XenotypeValidation
  {
    /// <summary>
    /// Runs after the page's own check. A true __result means that check passed, and setting it to
    /// false keeps the player from moving on.
    /// </summary>
    static void Postfix(ref bool __result)
    {
      // A false result is left as it is, so this patch can only refuse a start, never allow one.
      if (!__result)
        return; // already false (required)

      // Checks every pawn in the starting and optional list, not only the selected ones, so a
      // disallowed pawn anywhere in the list blocks the start.
      foreach (var pawn in Find.GameInitData.startingAndOptionalPawns)
      {
        // Any null link gives null. A pawn without genes or a xenotype therefore yields an empty
        // value and is let through by the next check.
        string xenotypeDefName = pawn?.genes?.Xenotype?.defName;
        // Example: a pawn whose xenotype defName is Pigskin passes, while one whose defName is not
        // in the set fails.
        if (!string.IsNullOrEmpty(xenotypeDefName) && !XenotypeRestrictions.AllowedXenotypeNames.Contains(xenotypeDefName))
        {
          // Only the first offending pawn is reported. The message shows the xenotype's label
          // rather than its defName.
          Messages.Message(
              "❌ " + (pawn.Name?.ToStringShort ?? "Unnamed") + " has a disallowed xenotype: " + pawn.genes?.Xenotype?.label,
              MessageTypeDefOf.RejectInput,
              false
          );

          __result = false;
          // Stops at the first failure, so fixing one pawn can reveal the next one on the
          // following attempt.
          break;
        }
      }
    }
  }

  // Harmony patch that adds a Window reminder
  [HarmonyPatch(typeof(Page_ConfigureStartingPawns), "PreOpen")]
  public static class Patch_AddXenotypeReminderWindow
  {
    /// <summary>
    /// Adds both windows when the page opens. The Any checks keep a second copy from being added if
    /// PreOpen runs again while one is still on the stack.
    /// </summary>
    static void Postfix()
    {
      if (!Find.WindowStack.Windows.Any(w => w is Window_XenotypeReminder))
      {
        Find.WindowStack.Add(new Window_XenotypeReminder());
      }
      if (!Find.WindowStack.Windows.Any(w => w is Window_XenotypePrompt))
      {
        Find.WindowStack.Add(new Window_XenotypePrompt());
      }

    }
  }

  /// <summary>
  /// Full-screen modal notice shown when the page opens. It covers the screen, absorbs input around
  /// itself and pauses the game until OK is pressed.
  /// </summary>
  public class Window_XenotypePrompt : Window
  {
    public override Vector2 InitialSize => new Vector2(UI.screenWidth, UI.screenHeight);

    public Window_XenotypePrompt()
    {

      // With no close X and no closing on an outside click, the OK button is the only way out of
      // this window.
      absorbInputAroundWindow = true;
      closeOnClickedOutside = false;
      doWindowBackground = false;
      doCloseX = false;
      draggable = false;
      onlyOneOfTypeAllowed = true;
      // The Super layer draws it above normal-layer windows such as the configure page.
      layer = WindowLayer.Super;
      preventCameraMotion = true;
      forcePause = true;
    }

    public override void DoWindowContents(Rect inRect)
    {

      // Because doWindowBackground is off, this draws a 60% black wash over the whole window.
      // GUI.color is reset afterwards so later widgets aren't tinted.
      GUI.color = new Color(0f, 0f, 0f, 0.6f); // Dim background
      GUI.DrawTexture(inRect, BaseContent.WhiteTex);
      GUI.color = Color.white;


      float contentWidth = 500f;
      float contentHeight = 300f;

      // Centres a 500 by 300 panel. For example, on a 1920 by 1080 screen its top-left corner
      // lands at (710, 390).
      Rect contentRect = new Rect(
          (UI.screenWidth - contentWidth) / 2f,
          (UI.screenHeight - contentHeight) / 2f,
          contentWidth,
          contentHeight
      );


      // Drawn first and 2 units larger on every side, so a 2-unit dark frame shows around the
      // panel.
      Rect outerBorder = new Rect(
          contentRect.x - 2f,
          contentRect.y - 2f,
          contentRect.width + 4f,
          contentRect.height + 4f
      );

      Widgets.DrawBoxSolid(outerBorder, new Color(0f, 0f, 0f, 0.95f));
      Widgets.DrawBoxSolid(contentRect, new Color(0.15f, 0.15f, 0.15f, 0.95f));

      Text.Anchor = TextAnchor.UpperCenter;
      Text.Font = GameFont.Medium;
      Widgets.Label(new Rect(contentRect.x, contentRect.y + 20, contentRect.width, 40), "⚠ Limited Xenotypes");

      Text.Font = GameFont.Small;
      Text.Anchor = TextAnchor.UpperLeft;

      string message =
          "You can only start with the xenotypes listed to the right...\n\n" +
          "Custom xenotypes are disallowed. Gene splice your way to your perfect xenotype during your playthrough!";
      Widgets.Label(new Rect(contentRect.x + 20, contentRect.y + 60, contentRect.width - 40, 150), message);

      Text.Font = GameFont.Tiny;
      Text.Anchor = TextAnchor.MiddleCenter;
      string inheritanceMessage =
                "+ There is a 96% chance that childeren inherit genes\n" +
          "+ Archite genes are inherited 100% of the time.     ";
      Widgets.Label(new Rect(contentRect.x + 20, contentRect.y + 170, contentRect.width - 40, 30), inheritanceMessage);

      Text.Font = GameFont.Medium;
      // A 120 by 40 button, centred horizontally, with its top 55 units above the panel's bottom
      // edge.
      Rect buttonRect = new Rect(contentRect.x + (contentRect.width / 2) - 60, contentRect.yMax - 55, 120, 40);
      if (Widgets.ButtonText(buttonRect, "OK"))
      {
        this.Close();
      }

      // Text.Anchor is global GUI state, so it is put back to UpperLeft before other windows draw.
      Text.Anchor = TextAnchor.UpperLeft;
    }


  }


  // Harmony patch that caches the page's rect so the reminder window can be placed beside it.
  [HarmonyPatch(typeof(Page_ConfigureStartingPawns), "DoWindowContents")]
  public static class Patch_CacheConfigureStartingPawnsRect
  {
    /// <summary>
    /// Written on each draw of the page and read when the reminder positions itself. A default
    /// value means no rect has been cached.
    /// </summary>
    public static Rect LatestRect;

    public static void Prefix(Rect rect)
    {
      LatestRect = rect;
    }
  }

  // Window reminding the players of the restrictions...
  public class Window_XenotypeReminder : Window
  {
    public override Vector2 InitialSize => new Vector2(360f, 500f);

    /// <summary>
    /// Non-modal side panel. It takes no input around itself, offers no close control and stays
    /// open until the configure page leaves the window stack.
    /// </summary>
    public Window_XenotypeReminder()
    {
      draggable = false;
      preventCameraMotion = false;
      closeOnClickedOutside = false;
      closeOnAccept = false;
      onlyOneOfTypeAllowed = true;
      absorbInputAroundWindow = false;
      doCloseX = false;
      doWindowBackground = false;
      layer = WindowLayer.Super;
    }

    public override void DoWindowContents(Rect inRect)
    {
      // The background is drawn by hand because doWindowBackground is off.
      Widgets.DrawBoxSolid(inRect, new Color(0.15f, 0.15f, 0.15f, 0.9f));


      Text.Font = GameFont.Medium;
      Text.Anchor = TextAnchor.UpperLeft;
      Widgets.Label(new Rect(inRect.x + 10, inRect.y + 10, inRect.width - 20, 32), "Starting Xenotypes Limited!");

      // Set up text style
      Text.Font = GameFont.Small;
      Widgets.Label(new Rect(inRect.x + 60, inRect.y + 38, inRect.width - 20, inRect.height + 130),
        "Only the following xenotypes will allow a Start:\n\n" +
        "• Baseliner\n" +
        "• Dirtmole\n" +
        "• Genie\n" +
        "• Neanderthal\n" +
        "• Pigskin\n" +
        "• Impid\n" +
        "• Waster\n" +
        "• Yttakin\n" +
        "• Highmate\n" +
        "• Starjack\n" +
        "• Ad-bot\n" +
        "• Gauranlenkin\n" +
        "• Animakin\n" +
        "• Elve\n" +
        "• Gnoblin\n" +
        "• Shek\n" +
        "• Bogleg\n" +
        "• Brawnum\n" +
        "• Buzzer\n" +
        "• Half-foot\n" +
        "• Stoneborn\n" +
        "• Boarskin\n" +
        "• Saurid");
      Text.Anchor = TextAnchor.UpperLeft;
    }

    /// <summary>
    /// If a page rect is cached, the panel sits 10 units to the right of it, top-aligned with it.
    /// Otherwise it sits at the top right of the screen with a 10-unit margin; for example, on a
    /// 1920-wide screen x = 1920 − 360 − 10 = 1550 and y = 10.
    /// </summary>
    protected override void SetInitialSizeAndPosition()
    {
      float w = InitialSize.x;
      float h = InitialSize.y;

      float x = UI.screenWidth - w - 10f;
      float y = 10f;

      if (Patch_CacheConfigureStartingPawnsRect.LatestRect != default)
      {
        Rect lastRect = Patch_CacheConfigureStartingPawnsRect.LatestRect;
        x = lastRect.xMax + 10f;
        y = lastRect.yMin;
      }

      windowRect = new Rect(x, y, w, h);
    }

    public override void WindowUpdate()
    {
      base.WindowUpdate();

      // Checked every frame. Once no Page_ConfigureStartingPawns is on the stack, the cached rect
      // is cleared so a later opening can't use a stale position, and the panel closes itself.
      bool configPageStillOpen = false;
      foreach (var win in Find.WindowStack.Windows)
      {
        if (win is Page_ConfigureStartingPawns)
        {
          configPageStillOpen = true;
          break;
        }
      }

      if (!configPageStillOpen)
      {
        Patch_CacheConfigureStartingPawnsRect.LatestRect = default;
        Close();
      }
    }
  }
}
