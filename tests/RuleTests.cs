// The rules that the jobs rest on: the difficulty index, level ids, the window's list, the filter
// file, the lookups and the menu key.
using System.Reflection;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using RoguelikeMode.Roguelike;
using UnityEngine;
using Xunit;

namespace CustomContentRoguelike.Tests;

public class RuleTests
{
    /// <summary>
    /// The difficulty index lives in static fields on LevelPool, so each test rebuilds it after
    /// Host.Start and reads the ranked list straight back instead of keeping an older copy.
    /// </summary>
    private static List<LevelPool.LevelDifficultyEntry> BuildIndex()
    {
        LevelPool.BuildDifficultyIndex();
        return LevelPool.rankedLevels;
    }

    [Fact]
    public void DifficultyIndex_TiedBudgetsShareTheAverageRankAndEqualScoresShareATier()
    {
        var content = new Content();
        UnitBlueprint unit = content.Unit(0, 101, 100);
        // Budgets 10, 20, 20, 30 rank 1, 2.5, 2.5, 4, because the two tied budgets split ranks 2
        // and 3; every level uses the same unit, so the budgets alone separate them.
        int[] budgets = { 10, 20, 20, 30 };
        for (int i = 0; i < budgets.Length; i++) content.Level(0, i + 1, budgets[i], new[] { unit });
        Host.Start();

        List<LevelPool.LevelDifficultyEntry> ranked = BuildIndex();
        Assert.Equal(new[] { 1.75f, 2.5f, 2.5f, 3.25f }, ranked.Select(e => e.Score));
        // The lowest score maps to 0 and the highest to 100; the tied pair sits exactly between
        // them at 50.
        Assert.Equal(new[] { 0, 50, 50, 100 }, ranked.Select(e => e.DifficultyPercent));
        Assert.Equal(new[] { 0, 1, 1, 2 }, ranked.Select(e => e.Tier));
        // Three distinct scores give three tiers; the tied pair shares tier 1.
        Assert.Equal(3, LevelPool.difficultyTiers.Count);
    }

    [Fact]
    public void DifficultyIndex_ASingleLevelIsAtZeroPercent()
    {
        var content = new Content();
        content.Level(0, 1, 700, new[] { content.Unit(0, 101, 100) });
        Host.Start();

        // One level has no spread between its lowest and highest score, and the expected percent
        // is 0.
        Assert.Equal(0, Assert.Single(BuildIndex()).DifficultyPercent);
    }

    [Theory]
    [InlineData(301u, 850)]
    [InlineData(3000u, 0)]
    public void DifficultyIndex_ArmyValueIsEnemyCostLessHalfThePlayersAndNeverBelowZero(uint playerCost, int armyValue)
    {
        var content = new Content();
        // The enemy unit costs 1000 and the red unit costs playerCost, which gives an army value
        // of 1000 - 301 / 2 = 849.5, expected as 850; with 3000 it would be 1000 - 1500 = -500,
        // expected as 0.
        content.Level(0, 1, 700, new[] { content.Unit(0, 101, 1000) }, red: new[] { content.Unit(0, 102, playerCost) });
        Host.Start();

        Assert.Equal(armyValue, Assert.Single(BuildIndex()).ArmyValue);
    }

    [Fact]
    public void DifficultyIndex_ALevelStaysUntilAllItsCampaignsAreDisabled()
    {
        var content = new Content();
        UnitBlueprint unit = content.Unit(0, 101, 100);
        // The shared level belongs to two campaigns; the other level belongs to none and is never
        // filtered out.
        TABSCampaignLevelAsset shared = content.Level(0, 1, 100, new[] { unit });
        TABSCampaignLevelAsset alone = content.Level(0, 2, 200, new[] { unit });
        content.Campaign(0, 301, "Ancient", ContentOrigin.Vanilla, shared);
        content.Campaign(7, 301, "Mine", ContentOrigin.User, shared);

        Host.Start(filters: Host.Filters(Host.C("0:301")));
        // Campaign 7:301 still holds the shared level, so disabling only 0:301 keeps it in the
        // index.
        Assert.Equal(new[] { shared, alone }, BuildIndex().Select(e => e.Level));
        Host.Start(filters: Host.Filters(Host.C("0:301"), Host.C("7:301")));
        Assert.Equal(new[] { alone }, BuildIndex().Select(e => e.Level));
    }

    [Theory]
    [InlineData("3")]
    [InlineData("3:12:4")]
    [InlineData("a:12")]
    [InlineData("")]
    public void GetLevel_AMalformedIdGivesNull(string id)
    {
        var content = new Content();
        // A level exists at 3:12, so a null result comes from the id's form and not from a missing
        // level.
        content.Level(3, 12, 100, new[] { content.Unit(0, 101, 100) });
        Host.Start();

        Assert.Null(CardPools.GetLevel(id));
    }

    [Fact]
    public void Window_TagsEachFactionBySourceAndSortsByTagThenName()
    {
        var content = new Content();
        content.Faction(0, 1, "FACTION_A", 1);
        content.Faction(0, 2, "Loose", 2, ContentOrigin.Mod);
        content.Faction(-1, 3, "apple", 3, ContentOrigin.Mod);
        content.Faction(-2, 4, "Minus Two", 4);
        content.Faction(4, 5, "Four", 5);
        content.Faction(-1, 6, "Mine", 6, ContentOrigin.User);
        // With display set to false this faction is left out of the rows entirely.
        content.Faction(0, 7, "FACTION_HIDDEN", 7, display: false);
        Host.Start();

        using var window = new Window();
        // The expected tags follow the first argument as well as the origin: "apple" has origin
        // Mod but is tagged Vanilla, and "Minus Two" and "Four" are tagged Mod. Groups run
        // Vanilla, Mod, Custom, and "apple" comes before "FACTION_A", so names are compared
        // without case.
        Assert.Equal(new[]
        {
            "[x] [Vanilla] apple", "[x] [Vanilla] FACTION_A",
            "[x] [Mod] Four", "[x] [Mod] Loose", "[x] [Mod] Minus Two",
            "[x] [Custom] Mine"
        }, window.Rows);
    }

    [Fact]
    public void Window_SearchMatchesNameOrIdAndTheSourceTogglesHideTheirGroup()
    {
        var content = new Content();
        content.Faction(0, 1, "FACTION_TRIBAL", 1);
        content.Faction(5, 1, "Pirates", 20, ContentOrigin.Mod);
        content.Faction(7, 1, "Knights", 30, ContentOrigin.User);
        Host.Start();

        using var window = new Window();
        // The search text is trimmed and matched without case; "7:1" then matches by id, and only
        // Knights has that pair.
        window.Type("  pIRATES ");
        Assert.Equal(new[] { "[x] [Mod] Pirates" }, window.Rows);
        window.Type("7:1");
        Assert.Equal(new[] { "[x] [Custom] Knights" }, window.Rows);
        window.Type("");
        // Clearing the search and clicking a source toggles off that source's group; each click
        // hides one more group.
        window.Click("Vanilla");
        Assert.Equal(new[] { "[x] [Mod] Pirates", "[x] [Custom] Knights" }, window.Rows);
        window.Click("Custom");
        Assert.Equal(new[] { "[x] [Mod] Pirates" }, window.Rows);
    }

    [Fact]
    public void Window_CampaignsTabListsUserAndVanillaCampaignsOnceEach()
    {
        var content = new Content();
        content.Campaign(0, 301, "Ancient", ContentOrigin.Vanilla);
        content.Campaign(7, 301, "Mine", ContentOrigin.User);
        TABSCampaignAsset both = content.Campaign(0, 302, "Both", ContentOrigin.Vanilla);
        // "Both" is registered as Vanilla and again as User, yet it appears once, tagged Custom,
        // and the count of enabled campaigns is 3.
        content.Database.AddCampaign(both, ContentOrigin.User);
        Host.Start();

        using var window = new Window();
        window.Click("Campaigns");
        Assert.Equal(new[] { "[x] [Vanilla] Ancient", "[x] [Custom] Both", "[x] [Custom] Mine" }, window.Rows);
        Assert.Contains("Enabled: 3", window.Screen);
    }

    [Theory]
    [InlineData("wrong header")]
    [InlineData("empty")]
    [InlineData("over 1 MiB")]
    public void FilterFile_ABadHeaderOrSizeGivesEmptyFilters(string fault)
    {
        var content = new Content();
        Faction pirates = content.Faction(5, 1, "Pirates", 20, ContentOrigin.Mod);
        content.Unit(5, 101, 400, pirates);
        // The wrong header gives version 2 where the saved file writes 1; the oversized case adds
        // a 1 MiB line of '#' after a valid entry.
        string file = fault == "wrong header" ? "CCRFILTERS\t2\n" + Host.F("5:1") + "\n"
            : fault == "empty" ? ""
            : Host.Filters(Host.F("5:1"), new string('#', 1024 * 1024));
        Host.Start(filters: file);

        // If any of these files were read, faction 5:1 would be disabled; the unit stays eligible,
        // so the filters came back empty.
        Assert.NotEmpty(CardPools.EligibleUnits(pirates, new HashSet<DatabaseID>()));
    }

    [Fact]
    public void FilterFile_BadLinesAreSkippedAndTheRestStillLoad()
    {
        new Content();
        // Every line before the last two is malformed, with a bad tag, a misplaced tab, an empty
        // or non-base64 payload, or an id that is only spaces. Only the last two lines load.
        Host.Start(filters: Host.Filters(
            "X\t" + Host.Base64("5:1"),
            "FF\t" + Host.Base64("5:1"),
            "\tF" + Host.Base64("5:1"),
            "F\t",
            "F\t%%not base64%%",
            "F\t" + Host.Base64("   "),
            Host.F("7:1"),
            Host.C("0:301")));

        using var window = new Window();
        // Each tab counts just the one valid id of its own kind.
        Assert.Contains("Disabled: 1", window.Screen);
        window.Click("Campaigns");
        Assert.Contains("Disabled: 1", window.Screen);
    }

    [Fact]
    public void FilterFile_SavedIdsAreSortedAndAnIdWithALineBreakIsNotWritten()
    {
        new Content();
        Host.Start(filters: Host.Filters(Host.F("7:1"), Host.F("5:1"), Host.F("10:1")));
        // No public path can hold such an id, so it is put in the disabled set directly.
        object state = typeof(Plugin).GetField("filterState", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var factionIds = (HashSet<string>)state.GetType().GetField("DisabledFactionIds").GetValue(state);
        factionIds.Add("1:2\n3");
        factionIds.Add("1:2\r3");
        // Restart writes the filter file again from the current state.
        Host.Restart();

        // The ids are sorted as strings, so "10:1" comes before "5:1". Neither id holding a line
        // break or a carriage return is written.
        Assert.Equal(new[] { "CCRFILTERS\t1", Host.F("10:1"), Host.F("5:1"), Host.F("7:1") }, File.ReadAllLines(Host.FilterFile));
    }

    [Fact]
    public void PrimaryFaction_IsNullWhenEveryFactionOfTheUnitIsDisabled()
    {
        var content = new Content();
        UnitBlueprint bard = content.Unit(0, 105, 100, content.Faction(0, 1, "FACTION_TRIBAL", 1), content.Faction(5, 1, "Pirates", 2, ContentOrigin.Mod));
        Host.Start(filters: Host.Filters(Host.F("0:1"), Host.F("5:1")));

        // Both of the bard's factions are disabled, so it has no primary faction left.
        Assert.Null(FactionLookup.PrimaryFactionForUnit(bard));
    }

    [Fact]
    public void IconLoaders_ANullFactionGetsNoLoaderAndALoaderGivenNoCallbackDoesNothing()
    {
        var content = new Content();
        Faction tribal = content.Faction(0, 1, "FACTION_TRIBAL", 1);
        // The faction is given a small icon so the loader has something to load.
        tribal.Entity.SmallSpriteIcon = new Sprite("small");
        TABSCampaignLevelAsset level = content.Level(0, 1, 100, new[] { content.Unit(0, 101, 100) });
        Host.Start();

        Assert.Null(CardChoices.IconLoader(null));
        // A null callback passed to either loader must return without throwing.
        CardChoices.IconLoader(tribal)(null);
        CardChoices.LevelIconLoader(level)(null);
    }

    [Fact]
    public void MenuKey_NoneInTheConfigTurnsTheHotkeyOff()
    {
        new Content();
        string log = Host.Start(config: "[Content Filter]\nMenu Key = None\n");

        Assert.Contains("Content filter menu key: None.", log);
        // Pressing F8 in a frame produces nothing once the config sets the key to None.
        Assert.Empty(Host.Frame(KeyCode.F8));
    }
}
