// The start: does the part of the hosts that can't run here (the game, its engine, the mod loader
// and the roguelike mode). It fills the game's content database from a JSON content file, adds the
// plug-in to a GameObject as the mod loader does, then runs one command per line of standard input
// and prints what comes back. See README.md for the commands and the content file.
using System.Reflection;
using System.Text.Json;
using CustomContentRoguelike;
using DM;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using RoguelikeMode.Roguelike;
using UnityEngine;

// The host takes exactly one argument, the content file path; any other count prints the usage
// line and exits with code 2.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- CONTENT.json");
    return 2;
}

// Property names match the JSON case-insensitively, and a list left out of the file stays empty
// through the initializers of the data classes below.
var content = JsonSerializer.Deserialize<ContentFile>(File.ReadAllText(args[0]), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
// These maps turn the file's "modID:ID" strings into built objects, so each section can refer to
// earlier ones; a unit naming an unknown faction, or a level naming an unknown unit, throws
// KeyNotFoundException.
var factions = new Dictionary<string, Faction>();
var units = new Dictionary<string, UnitBlueprint>();
var levels = new Dictionary<string, TABSCampaignLevelAsset>();
var database = new ContentDatabase();
foreach (var f in content.Factions)
{
    factions[f.Id] = new Faction { name = f.Name, Entity = Entity(f.Id, f.Name, f.Icons), index = f.Index, m_displayFaction = f.Display };
    database.AddFaction(factions[f.Id], Origin(f.Source));
}
foreach (var u in content.Units)
{
    units[u.Id] = new UnitBlueprint(Entity(u.Id, u.Name, null), u.Cost);
    database.AddUnit(units[u.Id]);
    // Each roster array is rebuilt one element longer, so a faction's units keep the order they
    // have in the file.
    foreach (string factionId in u.Factions) factions[factionId].Units = factions[factionId].Units.Append(units[u.Id]).ToArray();
}
foreach (var l in content.Levels)
{
    levels[l.Id] = new TABSCampaignLevelAsset
    {
        Entity = Entity(l.Id, l.Name, l.Icons),
        m_budget = l.Budget,
        BlueUnits = l.Blue.Select(id => new UnitPlacement { m_unitBlueprint = units[id] }).ToArray(),
        RedUnits = l.Red.Select(id => new UnitPlacement { m_unitBlueprint = units[id] }).ToArray()
    };
    database.AddLevel(levels[l.Id], Origin(l.Source));
}
foreach (var c in content.Campaigns)
{
    database.AddCampaign(new TABSCampaignAsset { Entity = Entity(c.Id, c.Name, null), LevelsInCampaign = c.Levels.Select(id => levels[id]).ToArray() }, Origin(c.Source));
}
ContentDatabase.SetInstance(database);

// The mod loader loads the plug-in's hard dependency, the roguelike mode, before the plug-in.
Assembly.Load(new AssemblyName("RoguelikeMode"));
var pluginObject = new GameObject("CustomContentRoguelike");
// Constructing the plug-in reads or writes its .cfg file under Paths.ConfigPath before Awake runs.
pluginObject.AddComponent<Plugin>();

string line;
while ((line = Console.ReadLine()) != null)
{
    // At most two pieces: the command word and the rest, which may hold spaces, such as a caption
    // for click; a blank line gives "" and is ignored.
    string[] words = line.Trim().Split(' ', 2);
    string rest = words.Length > 1 ? words[1] : string.Empty;
    switch (words[0])
    {
        case "": break;
        // Destroying the object sends OnDestroy to the plug-in before the process exits; reaching
        // the end of input does the same below.
        case "quit": UnityEngine.Object.Destroy(pluginObject); return 0;
        case "key":
            if (Enum.TryParse(rest, true, out KeyCode key)) Frame(key);
            else Console.WriteLine("unknown key: " + rest);
            break;
        // Click and type only queue input; the frame run right after consumes it, and RunFrame
        // drops anything left over.
        case "click": EngineHost.Click(rest); Frame(KeyCode.None); break;
        case "type": EngineHost.Type(rest); Frame(KeyCode.None); break;
        case "frame": Frame(KeyCode.None); break;
        case "playable":
            foreach (Faction f in FactionLookup.PlayableFactions()) Console.WriteLine(Describe(f));
            break;
        case "units":
            // One seen set is shared by all factions on the line, so a unit held by two named
            // factions prints only under the first; units costing 0 are skipped.
            var seen = new HashSet<DatabaseID>();
            foreach (string id in rest.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!factions.TryGetValue(id, out Faction f)) Console.WriteLine("unknown faction: " + id);
                else foreach (UnitBlueprint u in CardPools.EligibleUnits(f, seen)) Console.WriteLine(DescribeUnit(u));
            }
            break;
        // A malformed id makes ParseId throw, and nothing here catches it, so the program stops.
        case "roster": Console.WriteLine(DescribeUnit(CardPools.GetUnitFromRosters(ParseId(rest)))); break;
        // The level is matched on the raw text against GUID.ToString(), so it must be written
        // exactly "modID:ID", e.g. "3:12".
        case "level": Console.WriteLine(DescribeLevel(CardPools.GetLevel(rest))); break;
        case "primary":
            if (units.TryGetValue(rest, out UnitBlueprint unit)) Console.WriteLine(Describe(FactionLookup.PrimaryFactionForUnit(unit)));
            else Console.WriteLine("unknown unit: " + rest);
            break;
        case "dominant":
            if (levels.TryGetValue(rest, out TABSCampaignLevelAsset level)) Console.WriteLine(Describe(FactionLookup.DominantFaction(level)));
            else Console.WriteLine("unknown level: " + rest);
            break;
        case "icon":
            if (factions.TryGetValue(rest, out Faction faction)) Load(CardChoices.IconLoader(faction));
            else Console.WriteLine("unknown faction: " + rest);
            break;
        case "levelicon":
            if (levels.TryGetValue(rest, out TABSCampaignLevelAsset iconLevel)) Load(CardChoices.LevelIconLoader(iconLevel));
            else Console.WriteLine("unknown level: " + rest);
            break;
        case "index":
            // Each call rebuilds the static lists from scratch, so repeated index commands print
            // the same ranking.
            LevelPool.BuildDifficultyIndex();
            foreach (var entry in LevelPool.rankedLevels)
                Console.WriteLine($"{DescribeLevel(entry.Level)} score {entry.Score:0.###} difficulty {entry.DifficultyPercent}% tier {entry.Tier}");
            Console.WriteLine($"tiers: {LevelPool.difficultyTiers.Count}");
            break;
        default: Console.WriteLine("unknown command: " + words[0]); break;
    }
}
UnityEngine.Object.Destroy(pluginObject);
return 0;

// One frame with the key pressed; the screen is printed when the window was drawn.
static void Frame(KeyCode key)
{
    EngineHost.RunFrame(key);
    // RunFrame clears the screen before each of its two OnGUI passes, so only the repaint pass is
    // printed.
    foreach (string drawn in EngineHost.Screen) Console.WriteLine(drawn);
}

static void Load(Action<Action<Sprite>> loader)
{
    // Each loader calls the callback with the chosen sprite; a missing icon prints "null".
    if (loader == null) Console.WriteLine("no loader");
    else loader(sprite => Console.WriteLine("sprite: " + (sprite == null ? "null" : sprite.name)));
}

static string Describe(Faction faction) => faction == null ? "null" : $"{faction.Entity.GUID} {faction.name}";
static string DescribeUnit(UnitBlueprint unit) => unit == null ? "null" : $"{unit.Entity.GUID} {unit.Entity.Name} (cost {unit.GetUnitCost(true)})";
static string DescribeLevel(TABSCampaignLevelAsset level) => level == null ? "null" : $"{level.Entity.GUID} {level.Entity.Name}";

// Source names the database list the content goes into; a missing Source counts as vanilla, case
// is ignored (so "user" gives User), and a name that is not a ContentOrigin throws
// ArgumentException.
static ContentOrigin Origin(string source) => Enum.Parse<ContentOrigin>(source ?? "vanilla", true);

static DatabaseID ParseId(string text)
{
    // "3:12" gives DatabaseID(3, 12); "3", "3:12:1" or "a:1" throw FormatException.
    string[] parts = text.Split(':');
    if (parts.Length != 2 || !int.TryParse(parts[0], out int modId) || !int.TryParse(parts[1], out int id))
        throw new FormatException("not a \"modID:ID\" id: " + text);
    return new DatabaseID(modId, id);
}

// With no icons given, all four sprites stay null.
static DatabaseEntity Entity(string id, string name, IconData icons) => new DatabaseEntity(ParseId(id), name)
{
    SmallSpriteIcon = Icon(icons?.Small),
    LargeSpriteIcon = Icon(icons?.Large),
    LevelCellSpriteIcon = Icon(icons?.Cell),
    SpriteIcon = Icon(icons?.Full)
};

static Sprite Icon(string name) => name == null ? null : new Sprite(name);

sealed class ContentFile
{
    public List<FactionData> Factions { get; set; } = new();
    public List<UnitData> Units { get; set; } = new();
    public List<LevelData> Levels { get; set; } = new();
    public List<CampaignData> Campaigns { get; set; } = new();
}

sealed class FactionData
{
    public string Id { get; set; }
    public string Name { get; set; }
    public int Index { get; set; }
    /// <summary>
    /// A faction left without Display is displayed, and so counts as playable when its Source is
    /// vanilla.
    /// </summary>
    public bool Display { get; set; } = true;
    public string Source { get; set; }
    public IconData Icons { get; set; }
}

sealed class UnitData
{
    public string Id { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// A unit costing 0 is still added to rosters, but EligibleUnits leaves it out.
    /// </summary>
    public uint Cost { get; set; }
    public List<string> Factions { get; set; } = new();
}

sealed class LevelData
{
    public string Id { get; set; }
    public string Name { get; set; }
    public int Budget { get; set; }
    public List<string> Blue { get; set; } = new();
    public List<string> Red { get; set; } = new();
    public string Source { get; set; }
    public IconData Icons { get; set; }
}

sealed class CampaignData
{
    public string Id { get; set; }
    public string Name { get; set; }
    public List<string> Levels { get; set; } = new();
    public string Source { get; set; }
}

sealed class IconData
{
    public string Small { get; set; }
    public string Large { get; set; }
    public string Cell { get; set; }
    public string Full { get; set; }
}
