// Does the hosts' part for the tests, as example/ does: content in the game's database, the plug-in
// added to a GameObject as the mod loader adds it, frames with keys, clicks and typed text, and the
// log. The plug-in's state and Harmony's patches are global to the process, so the tests run one at
// a time and each start undoes the patches of the plug-in before it.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using CustomContentRoguelike;
using DM;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CustomContentRoguelike.Tests;

internal static class Host
{
    private static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "ccr-tests-" + Environment.ProcessId);
    public static string FilterFile => Path.Combine(ConfigFolder, "CustomContentRoguelike.filters.txt");
    public static string ConfigFile => Path.Combine(ConfigFolder, Plugin.PluginGuid + ".cfg");
    private static GameObject plugin;

    [ModuleInitializer]
    internal static void SetUp()
    {
        // Before anything touches the Plugin type, which fixes its filter file path once.
        Paths.ConfigPath = ConfigFolder;
        // The mod loader loads the plug-in's hard dependency, the roguelike mode, first.
        Assembly.Load(new AssemblyName("RoguelikeMode"));
    }

    /// <summary>Writes each file with the given text, or removes it, then restarts the plug-in; returns what it logged.</summary>
    public static string Start(string filters = null, string config = null)
    {
        Stop();
        Write(FilterFile, filters);
        Write(ConfigFile, config);
        return Restart();
    }

    /// <summary>Destroys the running plug-in (which saves its filters), undoes its patches and adds a new one.</summary>
    public static string Restart()
    {
        Stop();
        return Log(() =>
        {
            plugin = new GameObject("CustomContentRoguelike");
            plugin.AddComponent<Plugin>();
        });
    }

    public static void Stop()
    {
        if (plugin == null) return;
        UnityEngine.Object.Destroy(plugin);
        plugin = null;
        new Harmony(Plugin.PluginGuid).UnpatchAll(Plugin.PluginGuid);
    }

    public static string Log(Action action)
    {
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    public static IList<string> Frame(KeyCode key = KeyCode.None)
    {
        EngineHost.RunFrame(key);
        return EngineHost.Screen.ToList();
    }

    public static string Filters(params string[] lines) => "CCRFILTERS\t1\n" + string.Join("\n", lines) + "\n";
    public static string F(string id) => "F\t" + Base64(id);
    public static string C(string id) => "C\t" + Base64(id);
    public static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(ConfigFolder);
        if (text == null) File.Delete(path);
        else File.WriteAllText(path, text);
    }
}

/// <summary>
/// The filter window, opened with a key. Disposing it puts its tab, search and source toggles back
/// and closes it with the same key, so the next test finds it as a new player would.
/// </summary>
internal sealed class Window : IDisposable
{
    private readonly KeyCode key;

    public Window(KeyCode key = KeyCode.F8)
    {
        this.key = key;
        Screen = Host.Frame(key);
    }

    public IList<string> Screen { get; private set; }

    /// <summary>The list's rows, as drawn under the scroll view.</summary>
    public IEnumerable<string> Rows => Screen.SkipWhile(l => l != "scroll view:").Skip(1).Select(l => l.Trim());

    public IList<string> Click(string caption)
    {
        EngineHost.Click(caption);
        return Screen = Host.Frame();
    }

    public IList<string> Type(string text)
    {
        EngineHost.Type(text);
        return Screen = Host.Frame();
    }

    public void Dispose()
    {
        Click("Factions");
        Type("");
        foreach (string source in new[] { "Vanilla", "Mod", "Custom" })
        {
            if (Screen.Contains("[ ] " + source)) Click(source);
        }
        Host.Frame(key);
    }
}

/// <summary>Fills a new content database and makes it the game's.</summary>
internal sealed class Content
{
    public readonly ContentDatabase Database = new ContentDatabase();

    public Content()
    {
        ContentDatabase.SetInstance(Database);
    }

    public Faction Faction(int modId, int id, string name, int index, ContentOrigin origin = ContentOrigin.Vanilla, bool display = true)
    {
        var faction = new Faction { name = name, Entity = new DatabaseEntity(new DatabaseID(modId, id), name), index = index, m_displayFaction = display };
        Database.AddFaction(faction, origin);
        return faction;
    }

    public UnitBlueprint Unit(int modId, int id, uint cost, params Faction[] factions)
    {
        var unit = new UnitBlueprint(new DatabaseEntity(new DatabaseID(modId, id), "unit " + id), cost);
        Database.AddUnit(unit);
        foreach (Faction faction in factions) faction.Units = faction.Units.Append(unit).ToArray();
        return unit;
    }

    public TABSCampaignLevelAsset Level(int modId, int id, int budget, UnitBlueprint[] blue, UnitBlueprint[] red = null, ContentOrigin origin = ContentOrigin.Vanilla)
    {
        var level = new TABSCampaignLevelAsset
        {
            Entity = new DatabaseEntity(new DatabaseID(modId, id), "level " + id),
            m_budget = budget,
            BlueUnits = blue.Select(u => new UnitPlacement { m_unitBlueprint = u }).ToArray(),
            RedUnits = (red ?? new UnitBlueprint[0]).Select(u => new UnitPlacement { m_unitBlueprint = u }).ToArray()
        };
        Database.AddLevel(level, origin);
        return level;
    }

    public TABSCampaignAsset Campaign(int modId, int id, string name, ContentOrigin origin, params TABSCampaignLevelAsset[] levels)
    {
        var campaign = new TABSCampaignAsset { Entity = new DatabaseEntity(new DatabaseID(modId, id), name), LevelsInCampaign = levels };
        Database.AddCampaign(campaign, origin);
        return campaign;
    }
}
