// One test for each job that shared/DESIGN.md lists, through the plug-in as the host joins it.
using System.Text.RegularExpressions;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using RoguelikeMode.Roguelike;
using RoguelikeMode.Roguelike.UI;
using UnityEngine;
using Xunit;

namespace CustomContentRoguelike.Tests;

/// <summary>
/// Runs one test per plug-in job against the stub engine: each test builds a fresh content database
/// through Content, starts the plug-in with Host.Start (optionally writing a filter file or config
/// first), then calls the plug-in's static lookups directly or drives the filter window frame by
/// frame. Filter rows written with Host.F disable a faction, and rows written with Host.C disable a
/// campaign, so many expectations are the unfiltered result minus those IDs. Because Host.Start
/// stops the previous plug-in and undoes its patches, the tests don't depend on one another's
/// order.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Passes a new, empty seen set on each call, so the result never depends on units that an
    /// earlier call already gave out.
    /// </summary>
    private static List<UnitBlueprint> Eligible(Faction faction) => CardPools.EligibleUnits(faction, new HashSet<DatabaseID>()).ToList();

    /// <summary>
    /// Hands the loader a callback that records each sprite's name in the order it is delivered. A
    /// loader that gives a placeholder and then the real icon therefore yields two names.
    /// </summary>
    private static List<string> Sprites(Action<Action<Sprite>> loader)
    {
        var sprites = new List<string>();
        loader(sprite => sprites.Add(sprite.name));
        return sprites;
    }

    [Fact]
    public void Start_LoadsFiltersBindsMenuKeyAndAppliesEachPatch()
    {
        var content = new Content();
        Faction pirates = content.Faction(5, 1, "Pirates", 20, ContentOrigin.Mod);
        Faction knights = content.Faction(7, 1, "Knights", 30, ContentOrigin.User);
        content.Unit(7, 101, 500, knights);

        string log = Host.Start(filters: Host.Filters(Host.F("7:1")));

        // Nine is the number of "Compatibility patch applied" lines the start must log. Adding or
        // removing a patch changes this count.
        Assert.Equal(9, Regex.Matches(log, @"Compatibility patch applied: \w+\.").Count);
        Assert.Contains("RoguelikeMode Custom Content Compatibility 0.4.0 loaded.", log);
        Assert.Contains("Content filter menu key: F8.", log);
        // No config file existed before this start, so this checks that the default key was
        // written back to the file.
        Assert.Contains("Menu Key = F8", File.ReadAllLines(Host.ConfigFile));
        Assert.Contains(pirates, FactionLookup.PlayableFactions());
        // Knights has a 500-cost unit, but "7:1" in the filter file disables the faction, so it
        // yields nothing.
        Assert.Empty(Eligible(knights));
    }

    [Fact]
    public void PlayableFactions_ListsDisplayedFactionsOfTheWholeDatabase()
    {
        var content = new Content();
        Faction tribal = content.Faction(0, 1, "FACTION_TRIBAL", 1);
        content.Faction(0, 2, "FACTION_SECRET", 2, display: false);
        content.Faction(0, 3, "Legacy", 3);
        content.Faction(-1, 4, "Relic", 4);
        Faction pirates = content.Faction(5, 1, "Pirates", 20, ContentOrigin.Mod);
        Faction knights = content.Faction(7, 1, "Knights", 30, ContentOrigin.User);
        Host.Start();

        // The test expects to leave out the undisplayed FACTION_SECRET, Legacy and Relic (mod ID
        // -1). The rest keep their index order: 1, 20, 30.
        Assert.Equal(new[] { tribal, pirates, knights }, FactionLookup.PlayableFactions());
    }

    [Fact]
    public void GetUnitFromRosters_FindsUnitsOfModAndUserFactions()
    {
        var content = new Content();
        UnitBlueprint clubber = content.Unit(0, 101, 70, content.Faction(0, 1, "FACTION_TRIBAL", 1));
        UnitBlueprint cannoneer = content.Unit(5, 101, 400, content.Faction(5, 1, "Pirates", 20, ContentOrigin.Mod));
        UnitBlueprint knight = content.Unit(7, 101, 500, content.Faction(7, 1, "Knights", 30, ContentOrigin.User));
        Host.Start();

        Assert.Same(clubber, CardPools.GetUnitFromRosters(new DatabaseID(0, 101)));
        Assert.Same(cannoneer, CardPools.GetUnitFromRosters(new DatabaseID(5, 101)));
        Assert.Same(knight, CardPools.GetUnitFromRosters(new DatabaseID(7, 101)));
        // An ID that no roster holds gives null rather than throwing.
        Assert.Null(CardPools.GetUnitFromRosters(new DatabaseID(9, 9)));
    }

    [Fact]
    public void GetLevel_FindsVanillaThenUserLevels()
    {
        var content = new Content();
        UnitBlueprint unit = content.Unit(0, 101, 70);
        TABSCampaignLevelAsset vanilla = content.Level(0, 5, 100, new[] { unit });
        TABSCampaignLevelAsset mine = content.Level(7, 1, 100, new[] { unit }, origin: ContentOrigin.User);
        // This is a user level with the same ID 0:5 as the vanilla one. GetLevel("0:5") must still
        // return the vanilla level with budget 100.
        content.Level(0, 5, 200, new[] { unit }, origin: ContentOrigin.User);
        Host.Start();

        Assert.Same(vanilla, CardPools.GetLevel("0:5"));
        Assert.Same(mine, CardPools.GetLevel("7:1"));
        Assert.Null(CardPools.GetLevel("7:2"));
    }

    [Fact]
    public void EligibleUnits_GivesCostlyUnitsOncePerSeenSetAndNoneForADisabledFaction()
    {
        var content = new Content();
        Faction pirates = content.Faction(5, 1, "Pirates", 20, ContentOrigin.Mod);
        Faction knights = content.Faction(7, 1, "Knights", 30, ContentOrigin.User);
        Faction tribal = content.Faction(0, 1, "FACTION_TRIBAL", 1);
        UnitBlueprint cannoneer = content.Unit(5, 101, 400, pirates);
        content.Unit(5, 102, 0, pirates);
        UnitBlueprint bard = content.Unit(0, 105, 100, pirates, knights);
        UnitBlueprint knight = content.Unit(7, 101, 500, knights);
        content.Unit(0, 101, 70, tribal);
        Host.Start(filters: Host.Filters(Host.F("0:1")));

        // One seen set is shared across both calls. Bard goes to pirates first, so knights gets
        // only knight. Unit 5:102 costs 0 and is never given.
        var seen = new HashSet<DatabaseID>();
        Assert.Equal(new[] { cannoneer, bard }, CardPools.EligibleUnits(pirates, seen));
        Assert.Equal(new[] { knight }, CardPools.EligibleUnits(knights, seen));
        // With a fresh set, bard counts again for knights.
        Assert.Equal(new[] { bard, knight }, Eligible(knights));
        // Tribal is disabled by F("0:1"), so its 70-cost unit is not offered.
        Assert.Empty(Eligible(tribal));
    }

    [Fact]
    public void PrimaryFactionForUnit_PrefersTheLowestIndexPlayableEnabledFaction()
    {
        var content = new Content();
        Faction legacy = content.Faction(0, 3, "Legacy", 1);
        Faction farmer = content.Faction(0, 2, "FACTION_FARMER", 2);
        Faction tribal = content.Faction(0, 1, "FACTION_TRIBAL", 5);
        Faction hidden = content.Faction(0, 4, "FACTION_HIDDEN", 0, display: false);
        UnitBlueprint bard = content.Unit(0, 105, 100, legacy, farmer, tribal, hidden);
        UnitBlueprint elder = content.Unit(0, 106, 100, legacy, hidden);
        Host.Start(filters: Host.Filters(Host.F("0:2")));

        // Bard is in legacy (index 1), farmer (2, disabled by filter), tribal (5) and hidden (0,
        // not displayed). The expected pick is tribal.
        Assert.Same(tribal, FactionLookup.PrimaryFactionForUnit(bard));
        // Elder is only in legacy and hidden. The test expects legacy.
        Assert.Same(legacy, FactionLookup.PrimaryFactionForUnit(elder));
    }

    [Fact]
    public void DominantFaction_IsTheFactionWhoseEnemyUnitsCostMost()
    {
        var content = new Content();
        Faction x = content.Faction(5, 1, "FACTION_X", 2, ContentOrigin.Mod);
        Faction y = content.Faction(7, 1, "FACTION_Y", 1, ContentOrigin.User);
        UnitBlueprint a = content.Unit(5, 101, 100, x);
        UnitBlueprint b = content.Unit(7, 101, 150, y);
        UnitBlueprint c = content.Unit(7, 102, 50, y);
        Host.Start();

        // Only blue placements decide here. x sums 100+100=200 against y's 150, while the red
        // side's two b's (300) would have made it y.
        Assert.Same(x, FactionLookup.DominantFaction(content.Level(0, 1, 500, new[] { a, b, a }, red: new[] { b, b })));
        // Both factions total 200 (a+a against b+c). The test expects y, which has the lower
        // index, 1 against x's 2.
        Assert.Same(y, FactionLookup.DominantFaction(content.Level(0, 2, 500, new[] { a, a, b, c })));
    }

    [Fact]
    public void IconLoader_GivesAPlaceholderThenTheLoadedIcon()
    {
        var content = new Content();
        Faction small = content.Faction(0, 1, "FACTION_A", 1);
        small.Entity.SmallSpriteIcon = new Sprite("small");
        small.Entity.LargeSpriteIcon = new Sprite("large");
        small.Entity.SpriteIcon = new Sprite("full");
        Faction large = content.Faction(5, 1, "Pirates", 2, ContentOrigin.Mod);
        large.Entity.LargeSpriteIcon = new Sprite("large");
        Faction none = content.Faction(7, 1, "Knights", 3, ContentOrigin.User);
        Host.Start();

        // Small icon first, then the full icon. Large-only gives just "large". No icon gives only
        // the question sprite.
        Assert.Equal(new[] { "small", "full" }, Sprites(CardChoices.IconLoader(small)));
        Assert.Equal(new[] { "large" }, Sprites(CardChoices.IconLoader(large)));
        Assert.Equal(new[] { GlyphBackdrop.QuestionSprite.name }, Sprites(CardChoices.IconLoader(none)));
    }

    [Fact]
    public void LevelIconLoader_GivesTheCellIconElseTheQuestionSpriteThenTheLoadedIcon()
    {
        var content = new Content();
        UnitBlueprint unit = content.Unit(0, 101, 70);
        TABSCampaignLevelAsset cell = content.Level(0, 1, 100, new[] { unit });
        cell.Entity.LevelCellSpriteIcon = new Sprite("cell");
        cell.Entity.SpriteIcon = new Sprite("full");
        TABSCampaignLevelAsset loaded = content.Level(0, 2, 100, new[] { unit });
        loaded.Entity.SpriteIcon = new Sprite("full");
        Host.Start();

        // A cell icon is given alone. Without one, the question sprite comes first and the full
        // icon follows.
        Assert.Equal(new[] { "cell" }, Sprites(CardChoices.LevelIconLoader(cell)));
        Assert.Equal(new[] { GlyphBackdrop.QuestionSprite.name, "full" }, Sprites(CardChoices.LevelIconLoader(loaded)));
    }

    [Fact]
    public void BuildDifficultyIndex_RanksLevelsWithAnEnemyArmyAndLogsOncePerChange()
    {
        var content = new Content();
        UnitBlueprint cheap = content.Unit(0, 101, 100);
        UnitBlueprint dear = content.Unit(0, 102, 300);
        TABSCampaignLevelAsset easy = content.Level(0, 1, 100, new[] { cheap });
        TABSCampaignLevelAsset hard = content.Level(0, 2, 300, new[] { dear, dear });
        TABSCampaignLevelAsset middle = content.Level(7, 1, 200, new[] { dear }, origin: ContentOrigin.User);
        TABSCampaignLevelAsset disabled = content.Level(5, 1, 400, new[] { dear }, origin: ContentOrigin.Mod);
        // This level has no blue units, so it counts as empty and is skipped.
        content.Level(0, 3, 50, new UnitBlueprint[0]);
        content.Campaign(5, 301, "Tales", ContentOrigin.Mod, disabled);
        // C("5:301") disables campaign Tales, which removes its only level, disabled, from the
        // index.
        Host.Start(filters: Host.Filters(Host.C("5:301")));

        LevelPool.BuildDifficultyIndex();
        // The three remaining levels are ranked easy, middle, hard. Their percents span 0 to 100,
        // and each is in its own tier.
        Assert.Equal(new[] { easy, middle, hard }, LevelPool.rankedLevels.Select(e => e.Level));
        Assert.Equal(new[] { 0, 50, 100 }, LevelPool.rankedLevels.Select(e => e.DifficultyPercent));
        Assert.Equal(new[] { 0, 1, 2 }, LevelPool.rankedLevels.Select(e => e.Tier));
        Assert.Equal(3, LevelPool.difficultyTiers.Count);
        Assert.Same(middle, LevelPool.entryByLevel[new DatabaseID(7, 1)].Level);

        // Rebuilding with unchanged content logs nothing.
        Assert.Equal("", Host.Log(LevelPool.BuildDifficultyIndex));
        // Adding a level changes the content, so the next build logs again: 4 ranked, with the
        // same 1 empty and 1 disabled-campaign level skipped.
        content.Level(0, 4, 500, new[] { dear, dear, dear });
        Assert.Contains("Built Roguelike level index: 4 levels (available content), skipped 1 empty levels and 1 levels from disabled campaigns.",
            Host.Log(LevelPool.BuildDifficultyIndex));
    }

    [Fact]
    public void FilterWindow_OpensWithTheMenuKeyFiltersTheListAndDisablesEntries()
    {
        var content = new Content();
        content.Faction(0, 1, "FACTION_TRIBAL", 1);
        Faction pirates = content.Faction(5, 1, "Pirates", 20, ContentOrigin.Mod);
        content.Faction(7, 1, "Knights", 30, ContentOrigin.User);
        UnitBlueprint cannoneer = content.Unit(5, 101, 400, pirates);
        TABSCampaignLevelAsset hunt = content.Level(0, 201, 100, new[] { cannoneer });
        content.Campaign(0, 301, "Ancient", ContentOrigin.Vanilla, hunt);
        Host.Start();

        // Before the menu key is pressed, the plug-in draws nothing.
        Assert.Empty(Host.Frame());
        using (var window = new Window())
        {
            Assert.Equal("Roguelike Content Filter", window.Screen[0]);
            Assert.Equal(new[] { "[x] [Vanilla] FACTION_TRIBAL", "[x] [Mod] Pirates", "[x] [Custom] Knights" }, window.Rows);
            // Typing into the search field narrows the rows by name. "pir" keeps only Pirates.
            window.Type("pir");
            Assert.Equal(new[] { "[x] [Mod] Pirates" }, window.Rows);
            window.Type("");
            // Clicking the "Mod" source toggle hides Mod rows. The second click below brings them
            // back.
            window.Click("Mod");
            Assert.Equal(new[] { "[x] [Vanilla] FACTION_TRIBAL", "[x] [Custom] Knights" }, window.Rows);
            window.Click("Mod");

            // Clicking a row's caption disables the entry. The counters and Eligible reflect this
            // in the same frame, without a restart.
            window.Click("[Mod] Pirates");
            Assert.Contains("[ ] [Mod] Pirates", window.Rows);
            Assert.Contains("Disabled: 1", window.Screen);
            Assert.Contains("Enabled: 2", window.Screen);
            Assert.Empty(Eligible(pirates));
            window.Click("[Mod] Pirates");
            Assert.Equal(new[] { cannoneer }, Eligible(pirates));

            window.Click("Campaigns");
            Assert.Equal(new[] { "[x] [Vanilla] Ancient" }, window.Rows);
            // Ancient holds hunt, the only level. Disabling the campaign leaves the index empty.
            window.Click("[Vanilla] Ancient");
            LevelPool.BuildDifficultyIndex();
            Assert.Empty(LevelPool.rankedLevels);
            window.Click("[Vanilla] Ancient");
        }
        // Disposing the window closed it with F8, so nothing is drawn again.
        Assert.Empty(Host.Frame());
    }

    [Fact]
    public void SavedFilters_AreWrittenOnCloseAndQuitAndReadOnTheNextStart()
    {
        var content = new Content();
        Faction pirates = content.Faction(5, 1, "Pirates", 20, ContentOrigin.Mod);
        Faction knights = content.Faction(7, 1, "Knights", 30, ContentOrigin.User);
        content.Unit(5, 101, 400, pirates);
        content.Unit(7, 101, 500, knights);
        Host.Start();

        // Closing the window through Dispose writes the filter file, which then lists only
        // Pirates.
        using (var window = new Window()) window.Click("[Mod] Pirates");
        Assert.Equal(new[] { "CCRFILTERS\t1", Host.F("5:1") }, File.ReadAllLines(Host.FilterFile));

        // This window is not disposed here, so the restart below happens while it is still open
        // with Knights just disabled.
        var open = new Window();
        open.Click("[Custom] Knights");
        // Destroying the plug-in saves both disabled factions. The new plug-in reads them back, as
        // the two Eligible checks show.
        Host.Restart();
        Assert.Equal(new[] { "CCRFILTERS\t1", Host.F("5:1"), Host.F("7:1") }, File.ReadAllLines(Host.FilterFile));
        Assert.Empty(Eligible(pirates));
        Assert.Empty(Eligible(knights));
        open.Dispose();
    }

    [Fact]
    public void MenuKey_AnotherKeyNameInTheConfigMovesTheHotkey()
    {
        new Content();
        // The config names F5 as the menu key, so F8 opens nothing.
        Host.Start(config: "[Content Filter]\nMenu Key = F5\n");

        Assert.Empty(Host.Frame(KeyCode.F8));
        using (var window = new Window(KeyCode.F5)) Assert.Equal("Roguelike Content Filter", window.Screen[0]);
        // After the window is disposed with F5, a plain frame draws nothing.
        Assert.Empty(Host.Frame());
    }
}
