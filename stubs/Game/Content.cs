/*
 * Stand-in for the game's content (Landfall.TABS, Landfall.TABS.Workshop, DM): ids, entities,
 * factions, units, campaign levels and campaigns, and the content database that lists them. The
 * game fills its database while it loads; here the host fills it (SetInstance, then the Add
 * methods). It holds only what the plug-in, the roguelike stand-in and the host call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using UnityEngine;

namespace Landfall.TABS
{
    /// <summary>A mod id and an id; written "modID:ID", e.g. "3:12".</summary>
    public struct DatabaseID
    {
        public int m_modID;
        public int m_ID;

        public DatabaseID(int modId, int id)
        {
            m_modID = modId;
            m_ID = id;
        }

        public static bool operator ==(DatabaseID a, DatabaseID b)
        {
            return a.m_modID == b.m_modID && a.m_ID == b.m_ID;
        }

        public static bool operator !=(DatabaseID a, DatabaseID b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is DatabaseID && (DatabaseID)obj == this;
        }

        public override int GetHashCode()
        {
            return (m_modID * 397) ^ m_ID;
        }

        public override string ToString()
        {
            return m_modID + ":" + m_ID;
        }
    }

    /// <summary>The id, name and icons of a piece of content. Any icon may be null.</summary>
    public sealed class DatabaseEntity
    {
        public DatabaseEntity(DatabaseID guid, string name)
        {
            GUID = guid;
            Name = name;
        }

        public DatabaseID GUID { get; }
        public string Name { get; }
        public Sprite SmallSpriteIcon { get; set; }
        public Sprite LargeSpriteIcon { get; set; }
        public Sprite LevelCellSpriteIcon { get; set; }
        /// <summary>The full icon, which the game loads from its asset bundles on request.</summary>
        public Sprite SpriteIcon { get; set; }

        /// <summary>Delivers the full icon, or null when there is none.</summary>
        public void GetSpriteIconAsync(Action<Sprite> callback)
        {
            callback(SpriteIcon);
        }
    }

    public sealed class Faction : UnityEngine.Object
    {
        public DatabaseEntity Entity;
        public bool m_displayFaction;
        public int index;
        /// <summary>The faction's roster.</summary>
        public UnitBlueprint[] Units = new UnitBlueprint[0];
    }

    public sealed class UnitBlueprint
    {
        private readonly uint cost;

        public UnitBlueprint(DatabaseEntity entity, uint cost)
        {
            Entity = entity;
            this.cost = cost;
        }

        public DatabaseEntity Entity { get; }

        /// <summary>The unit's cost; there are no cost modifiers here, so the flag changes nothing.</summary>
        public uint GetUnitCost(bool includeModifiers)
        {
            return cost;
        }
    }

    /// <summary>One unit placed on a side of a level.</summary>
    public sealed class UnitPlacement
    {
        public UnitBlueprint m_unitBlueprint;
    }

    /// <summary>A level: BlueUnits is the enemy army, RedUnits the player's.</summary>
    public sealed class TABSCampaignLevelAsset
    {
        public DatabaseEntity Entity;
        public UnitPlacement[] BlueUnits = new UnitPlacement[0];
        public UnitPlacement[] RedUnits = new UnitPlacement[0];
        public int m_budget;
    }

    public sealed class TABSCampaignAsset
    {
        public DatabaseEntity Entity;
        public TABSCampaignLevelAsset[] LevelsInCampaign = new TABSCampaignLevelAsset[0];
    }
}

namespace Landfall.TABS.Workshop
{
    /// <summary>Where content comes from: the game itself, a mod, or the player's own (workshop) content.</summary>
    public enum ContentOrigin
    {
        Vanilla,
        Mod,
        User
    }
}

namespace DM
{
    /// <summary>The game's own content only.</summary>
    public sealed class LandfallContentDatabase
    {
        internal readonly List<Faction> factions = new List<Faction>();

        public IEnumerable<Faction> GetFactions()
        {
            return factions;
        }
    }

    /// <summary>
    /// Every piece of content: vanilla factions are in GetFactions() of LandfallContentDatabase
    /// and in GetAllFactions(), mod factions in GetAllFactions() only, user factions in
    /// GetAllFactions() and GetUserFactions(). Vanilla and mod levels and campaigns are in the
    /// GetAll... lists, user ones in the GetUser... lists.
    /// </summary>
    public sealed class ContentDatabase
    {
        private static ContentDatabase instance;
        private readonly List<Faction> factions = new List<Faction>();
        private readonly List<Faction> userFactions = new List<Faction>();
        private readonly List<UnitBlueprint> units = new List<UnitBlueprint>();
        private readonly List<TABSCampaignLevelAsset> levels = new List<TABSCampaignLevelAsset>();
        private readonly List<TABSCampaignLevelAsset> userLevels = new List<TABSCampaignLevelAsset>();
        private readonly List<TABSCampaignAsset> campaigns = new List<TABSCampaignAsset>();
        private readonly List<TABSCampaignAsset> userCampaigns = new List<TABSCampaignAsset>();

        /// <summary>Null until the game has loaded its content.</summary>
        public static ContentDatabase Instance()
        {
            return instance;
        }

        public static void SetInstance(ContentDatabase database)
        {
            instance = database;
        }

        public LandfallContentDatabase LandfallContentDatabase { get; } = new LandfallContentDatabase();

        public void AddFaction(Faction faction, ContentOrigin origin)
        {
            factions.Add(faction);
            if (origin == ContentOrigin.Vanilla) LandfallContentDatabase.factions.Add(faction);
            if (origin == ContentOrigin.User) userFactions.Add(faction);
        }

        public void AddUnit(UnitBlueprint unit)
        {
            units.Add(unit);
        }

        public void AddLevel(TABSCampaignLevelAsset level, ContentOrigin origin)
        {
            (origin == ContentOrigin.User ? userLevels : levels).Add(level);
        }

        public void AddCampaign(TABSCampaignAsset campaign, ContentOrigin origin)
        {
            (origin == ContentOrigin.User ? userCampaigns : campaigns).Add(campaign);
        }

        public IEnumerable<Faction> GetAllFactions()
        {
            return factions;
        }

        public IEnumerable<Faction> GetUserFactions()
        {
            return userFactions;
        }

        /// <summary>Every faction whose roster holds the unit.</summary>
        public IEnumerable<Faction> GetFactionsByUnit(DatabaseID unitId)
        {
            return factions.Where(f => f.Units.Any(u => u.Entity.GUID == unitId)).ToList();
        }

        public IEnumerable<UnitBlueprint> GetAllUnitBlueprints()
        {
            return units;
        }

        public IEnumerable<TABSCampaignLevelAsset> GetAllLandfallCampaignLevels()
        {
            return levels;
        }

        public IEnumerable<TABSCampaignLevelAsset> GetUserCampaignLevels()
        {
            return userLevels;
        }

        public IEnumerable<TABSCampaignAsset> GetAllCampaigns()
        {
            return campaigns;
        }

        public IEnumerable<TABSCampaignAsset> GetUserCampaigns()
        {
            return userCampaigns;
        }
    }
}
