/*
 * Stand-in for the roguelike game mode (RoguelikeMode.Roguelike and .UI) that the plug-in patches
 * with Harmony. Each method has one overload and keeps the parameter names that the plug-in's
 * prefixes match by name. The bodies are plain versions that know the game's own (Landfall)
 * content only. The patched methods are kept from being inlined into their callers, so that a
 * patch applied at run time reaches every caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DM;
using Landfall.TABS;
using RoguelikeMode.Roguelike.UI;
using UnityEngine;

namespace RoguelikeMode.Roguelike
{
    public static class FactionLookup
    {
        /// <summary>The game's own factions that are displayed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerable<Faction> PlayableFactions()
        {
            return LandfallFactions();
        }

        /// <summary>The lowest-index faction of the game's own whose roster holds the unit.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Faction PrimaryFactionForUnit(UnitBlueprint unit)
        {
            return LandfallFactions().Where(f => f.Units.Contains(unit)).OrderBy(f => f.index).FirstOrDefault();
        }

        /// <summary>The faction of the game's own that holds most of the level's enemy units, ties to the lowest index.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Faction DominantFaction(TABSCampaignLevelAsset level)
        {
            return LandfallFactions()
                .Select(f => new { Faction = f, Count = level.BlueUnits.Count(p => f.Units.Contains(p.m_unitBlueprint)) })
                .Where(x => x.Count > 0)
                .OrderByDescending(x => x.Count)
                .ThenBy(x => x.Faction.index)
                .Select(x => x.Faction)
                .FirstOrDefault();
        }

        private static List<Faction> LandfallFactions()
        {
            return ContentDatabase.Instance().LandfallContentDatabase.GetFactions().Where(f => f.m_displayFaction).ToList();
        }
    }

    public static class CardPools
    {
        /// <summary>Looks for the unit in the rosters of the game's own factions.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static UnitBlueprint GetUnitFromRosters(DatabaseID unitId)
        {
            foreach (Faction faction in ContentDatabase.Instance().LandfallContentDatabase.GetFactions())
            {
                foreach (UnitBlueprint unit in faction.Units)
                {
                    if (unit.Entity.GUID == unitId) return unit;
                }
            }
            return null;
        }

        /// <summary>The level of the game's campaigns whose id is written so ("modID:ID").</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TABSCampaignLevelAsset GetLevel(string id)
        {
            return ContentDatabase.Instance().GetAllLandfallCampaignLevels().FirstOrDefault(l => l.Entity.GUID.ToString() == id);
        }

        /// <summary>The faction's units that cost something and are not yet in seen, which they are added to.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerable<UnitBlueprint> EligibleUnits(Faction faction, HashSet<DatabaseID> seen)
        {
            return faction.Units.Where(u => u.GetUnitCost(true) > 0 && seen.Add(u.Entity.GUID)).ToList();
        }
    }

    public static class CardChoices
    {
        /// <summary>A loader that gives the faction's small icon.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Action<Action<Sprite>> IconLoader(Faction faction)
        {
            return loaded => loaded(faction.Entity.SmallSpriteIcon);
        }

        /// <summary>A loader that gives the level's cell icon, or the question sprite.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Action<Action<Sprite>> LevelIconLoader(TABSCampaignLevelAsset level)
        {
            return loaded => loaded(level.Entity.LevelCellSpriteIcon ?? GlyphBackdrop.QuestionSprite);
        }
    }

    public static class LevelPool
    {
        public sealed class LevelDifficultyEntry
        {
            public TABSCampaignLevelAsset Level;
            public int Budget;
            public int ArmyValue;
            public float Score;
            public int DifficultyPercent;
            public int Tier;
        }

        public static List<LevelDifficultyEntry> rankedLevels = new List<LevelDifficultyEntry>();
        public static List<List<LevelDifficultyEntry>> difficultyTiers = new List<List<LevelDifficultyEntry>>();
        public static Dictionary<DatabaseID, LevelDifficultyEntry> entryByLevel = new Dictionary<DatabaseID, LevelDifficultyEntry>();

        /// <summary>Ranks the game's campaign levels by budget alone, each in a tier of its own.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void BuildDifficultyIndex()
        {
            List<TABSCampaignLevelAsset> levels = ContentDatabase.Instance().GetAllLandfallCampaignLevels().OrderBy(l => l.m_budget).ToList();
            rankedLevels = levels.Select((l, i) => new LevelDifficultyEntry
            {
                Level = l,
                Budget = l.m_budget,
                Score = i + 1,
                DifficultyPercent = levels.Count <= 1 ? 0 : i * 100 / (levels.Count - 1),
                Tier = i
            }).ToList();
            difficultyTiers = rankedLevels.Select(e => new List<LevelDifficultyEntry> { e }).ToList();
            entryByLevel = rankedLevels.ToDictionary(e => e.Level.Entity.GUID);
        }
    }
}

namespace RoguelikeMode.Roguelike.UI
{
    public static class GlyphBackdrop
    {
        /// <summary>The "?" glyph shown where an icon is missing.</summary>
        public static Sprite QuestionSprite { get; } = new Sprite("question");
    }
}
