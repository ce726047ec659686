/*
 * Checks the server rules the mod enforces in the game. Ideology precepts may be refused. Research
 * projects are removed from the def database at load. Banned wrecks are removed from new, loaded
 * and generated maps. The starting-pawns page limits xenotypes and shows its prompt and reminder
 * windows. The helpers build bare PreceptDef, Thing and Pawn objects carrying only the defName,
 * issue, position or xenotype each rule reads.
 */
using System.Collections.Generic;
using System.Linq;
using DK_Patches;
using RimWorld;
using Verse;
using Xunit;

public class RulesTests : ModTest
{
    /// <summary>
    /// A null issue gives a precept with no issue at all.
    /// </summary>
    static PreceptDef Precept(string issue, string name) => new PreceptDef { defName = name, issue = issue == null ? null : new IssueDef { defName = issue } };

    [Fact]
    public void BlockedPreceptsAreRefusedWithTheirReasonAndOthersGoOnToTheGamesRule()
    {
        AcceptanceReport research = IdeoUIUtility.CanListPrecept(Precept("Research", "Research_VeryFast"), null, IdeoEditMode.GameStart);
        Assert.False(research.Accepted);
        // The block depends on the issue and defName together. A refused precept's reason is
        // checked word for word.
        Assert.Equal("This research speed is not permitted on this server. Nice try bucko! ^-^", research.Reason);
        // Dev edit mode is blocked as well as GameStart.
        AcceptanceReport labor = IdeoUIUtility.CanListPrecept(Precept("VME_DumbLabor", "VME_DumbLabor_Exalted"), null, IdeoEditMode.Dev);
        Assert.Equal("Disabled on this server, unbalanced ^-^", labor.Reason);

        // Slower settings under the same issues pass. Research_Fast with no issue also passes, so
        // the block needs the issue.
        Assert.True(IdeoUIUtility.CanListPrecept(Precept("Research", "Research_Slow"), null, IdeoEditMode.GameStart).Accepted);
        Assert.True(IdeoUIUtility.CanListPrecept(Precept("VME_DumbLabor", "VME_DumbLabor_Disliked"), null, IdeoEditMode.GameStart).Accepted);
        Assert.True(IdeoUIUtility.CanListPrecept(Precept(null, "Research_Fast"), null, IdeoEditMode.GameStart).Accepted);
    }

    [Fact]
    public void Tier3ResearchLeavesTheDatabaseAtStartup()
    {
        // ModHost added three research defs before loading. Only the two named ones are removed,
        // and Electricity stays.
        List<string> names = DefDatabase<ResearchProjectDef>.AllDefsListForReading.Select(d => d.defName).ToList();
        Assert.DoesNotContain("VVE_BattleTanks", names);
        Assert.DoesNotContain("VVE_SiegePods", names);
        Assert.Contains("Electricity", names);
    }

    /// <summary>
    /// The fixed position (5, 0, 7) appears in the removal log line.
    /// </summary>
    static Thing Thing(string defName) => new Thing { def = new ThingDef { defName = defName }, Position = new IntVec3(5, 0, 7) };
    static string[] OnMap(Map map) => map.listerThings.AllThings.Select(t => t.def.defName).ToArray();

    [Fact]
    public void BannedWrecksAreDestroyedInNewLoadedAndGeneratedMaps()
    {
        Game game = ModHost.Play(false, Thing("VVE_BattleTankWreck"), Thing("Steel"));
        Assert.Equal(new[] { "Steel" }, OnMap(game.CurrentMap));
        Assert.True(ModHost.Logged("Removing banned wreck: VVE_BattleTankWreck at (5, 0, 7)"));

        Host.LoadGame(game = new Game(), things: new[] { Thing("VVE_SiegePodWreck"), Thing("Steel") });
        Host.Frame();
        Assert.Equal(new[] { "Steel" }, OnMap(game.CurrentMap));

        Map generated = null;
        // Inside the long event both things still exist right after GenerateMap. The wreck is gone
        // only after the next frame.
        LongEventHandler.QueueLongEvent(() =>
        {
            generated = MapGenerator.GenerateMap(new IntVec3(100, 1, 100), new MapParent(), new[] { Thing("VVE_ArtilleryWreck"), Thing("Wood") });
            Assert.Equal(2, generated.listerThings.AllThings.Count);
        }, "GeneratingMap", false, null);
        Host.Frame();
        Assert.Equal(new[] { "Wood" }, OnMap(generated));
    }

    /// <summary>
    /// The xenotype label is the lowercased defName, which is the form the refusal message uses.
    /// </summary>
    static Pawn Pawn(string name, string xenotype) => new Pawn
    {
        def = new ThingDef { defName = "Human" },
        Name = new Name(name),
        genes = new Pawn_GeneTracker { Xenotype = xenotype == null ? null : new XenotypeDef { defName = xenotype, label = xenotype.ToLower() } }
    };

    [Fact]
    public void StartingPawnsPageAllowsOnlyTheListedXenotypes()
    {
        ModHost.Menu();
        var game = new Game();
        // Dee has no xenotype and passes. Baseliner passes. Only Bob's Hussar blocks the page.
        game.InitData.startingAndOptionalPawns.AddRange(new[] { Pawn("Ann", "Baseliner"), Pawn("Bob", "Hussar"), Pawn("Dee", null) });
        Host.ConfigureNewGame(game);
        Host.Frame();
        Assert.True(ModHost.OnScreen("Window_XenotypePrompt", "Limited Xenotypes"));
        Assert.True(ModHost.OnScreen("Window_XenotypeReminder", "• Buzzer"));

        Host.Click("Next");
        Host.Frame();
        Assert.True(ModHost.Shown("❌ Bob has a disallowed xenotype: hussar"));
        Assert.Contains(Find.WindowStack.Windows, w => w is Page_ConfigureStartingPawns);

        // Swapping Bob to DV_Buzzer, which the reminder lists as Buzzer, lets Next start the game
        // with all three pawns.
        game.InitData.startingAndOptionalPawns[1] = Pawn("Bob", "DV_Buzzer");
        Host.Click("Next");
        Host.Frame();
        Host.Frame();
        Assert.Equal(ProgramState.Playing, Current.ProgramState);
        Assert.Equal(3, game.CurrentMap.listerThings.AllThings.OfType<Pawn>().Count());
    }

    [Fact]
    public void XenotypeNoticeAndReminderFollowThePage()
    {
        ModHost.Menu();
        var game = new Game();
        game.InitData.startingAndOptionalPawns.AddRange(new[] { Pawn("Eve", "Sanguophage"), Pawn("Fay", "Hussar") });
        Host.ConfigureNewGame(game);
        Host.Frame();
        // Closing the page also closes the reminder and resets the cached page rect to its
        // default.
        Find.WindowStack.Windows.OfType<Page_ConfigureStartingPawns>().Single().Close();
        Host.Frame();
        Assert.DoesNotContain(Find.WindowStack.Windows, w => w is Window_XenotypeReminder);
        Assert.Equal(default, Patch_CacheConfigureStartingPawnsRect.LatestRect);

        ModHost.CloseAll();
        Host.ConfigureNewGame(game);
        Window_XenotypeReminder Reminder() => Find.WindowStack.Windows.OfType<Window_XenotypeReminder>().Single();
        // Before any frame has drawn the page, the reminder opens at the fixed rect 1550, 10,
        // sized 360 by 500.
        Assert.Equal(new UnityEngine.Rect(1550f, 10f, 360f, 500f), Reminder().windowRect);
        // OK closes the prompt. Next then refuses Eve, whose xenotype label appears lowercased.
        Host.Click("OK", "Window_XenotypePrompt");
        Host.Click("Next");
        Host.Frame();
        Assert.DoesNotContain(Find.WindowStack.Windows, w => w is Window_XenotypePrompt);
        Assert.EndsWith("Eve has a disallowed xenotype: sanguophage", Messages.Shown.Last());

        Find.WindowStack.Add(new Window_XenotypeReminder());
        UnityEngine.Rect page = Patch_CacheConfigureStartingPawnsRect.LatestRect;
        // Once the page has been drawn, a new reminder sits 10 pixels right of the page and
        // aligned with its top.
        Assert.Equal(new UnityEngine.Rect(page.xMax + 10f, page.yMin, 360f, 500f), Reminder().windowRect);
    }
}
