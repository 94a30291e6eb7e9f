/*
 * Makes a roguelike mode draw its factions, units, campaign levels and level icons from the whole
 * content database, including user and mod content, and adds an in-game window where factions and
 * campaigns can be switched off. Awake loads the saved filter state, binds the hotkey and installs
 * Harmony patches; most prefixes skip the mode's own method and compute the result from
 * ContentDatabase.Instance(), consulting the static filterState. Update toggles the window, OnGUI
 * draws it through DrawFilterWindow, and closing the window writes filterState to a binary file.
 * All shared state is static: the disabled-id sets, the cached window rows with their dirty flag,
 * the search text and the source toggles. Campaign objects are read through reflection helpers
 * (EnumerateDatabaseMethod, GetMemberValue, TryGetDatabaseId), and a set of diagnostics methods
 * logs how each faction and campaign gets classified.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using Sirenix.Serialization;
using RoguelikeMode.Roguelike;
using UnityEngine;
using DM;

namespace CustomContentRoguelike
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("krafftmedia.tabs.roguelikemode")]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also serves as the Harmony instance id created in Awake.
        /// </summary>
        public const string PluginGuid = "customcontent.roguelike.compat";
        public const string PluginName = "RoguelikeMode Custom Content Compatibility";
        public const string PluginVersion = "0.3.4";

        /// <summary>
        /// Unity IMGUI tells windows apart by this id, so it has to differ from the ids of any
        /// other windows drawn in the same frame.
        /// </summary>
        private const int FilterWindowId = 173920;
        /// <summary>
        /// Width and height are used both for the window size and for centring it on screen in
        /// OnGUI.
        /// </summary>
        private const float FilterWindowWidth = 760f;
        private const float FilterWindowHeight = 620f;
        /// <summary>
        /// Binary file under the BepInEx config folder; SaveFilterState writes it and
        /// LoadFilterState reads it back at startup.
        /// </summary>
        private static readonly string FilterStatePath = Path.Combine(Paths.ConfigPath, "CustomContentRoguelike.filters.dat");

        /// <summary>
        /// Bound in Awake; Update checks for null so no hotkey is handled before the binding
        /// exists.
        /// </summary>
        private static ConfigEntry<KeyCode> filterMenuKey;
        /// <summary>
        /// All GUI styles, the skin and the textures are built once by EnsureGuiStyles;
        /// filterWindowStyle being non-null is what marks them as already built.
        /// </summary>
        private static GUIStyle filterWindowStyle;
        private static GUIStyle filterTitleStyle;
        private static GUISkin filterGuiSkin;
        private static GUIStyle filterPanelStyle;
        private static GUIStyle filterLabelStyle;
        private static GUIStyle filterSmallLabelStyle;
        private static GUIStyle filterButtonStyle;
        private static GUIStyle filterTextFieldStyle;
        private static GUIStyle filterCheckboxStyle;
        private static GUIStyle filterVerticalScrollbarStyle;
        private static GUIStyle filterVerticalScrollbarThumbStyle;
        private static GUIStyle filterHorizontalScrollbarStyle;
        private static GUIStyle filterHorizontalScrollbarThumbStyle;
        private static GUIStyle filterScrollViewStyle;
        /// <summary>
        /// Index 0 holds the inactive tab style and index 1 the active one, so a tab can pick its
        /// style with a 0/1 value.
        /// </summary>
        private static GUIStyle[] filterTabStyles;
        /// <summary>
        /// Each background is a 1x1 solid-colour texture from MakeGuiTexture that the GUI stretches
        /// to fill a control.
        /// </summary>
        private static Texture2D filterWindowBackground;
        private static Texture2D filterPanelBackground;
        private static Texture2D filterButtonBackground;
        private static Texture2D filterButtonHoverBackground;
        private static Texture2D filterButtonActiveBackground;
        private static Texture2D filterFieldBackground;
        /// <summary>
        /// Flipped by Update; OnGUI draws nothing while it is false.
        /// </summary>
        private static bool filterMenuOpen;
        /// <summary>
        /// Holds the disabled faction and campaign ids as "modID:ID" strings from IdToStringCompat;
        /// both the window and the game patches read it, so an edit affects the next call of any
        /// patch.
        /// </summary>
        private static FilterState filterState = new FilterState();
        /// <summary>
        /// 0 selects the faction tab and any other value the campaign tab; GetDisabledCountLabel,
        /// EnsureEntries and SetEntryDisabled all branch on it.
        /// </summary>
        private static int filterTab;
        /// <summary>
        /// Search text and the three source toggles are applied by FilterEntries whenever the
        /// cached rows are rebuilt.
        /// </summary>
        private static string searchText = string.Empty;
        private static bool showVanilla = true;
        private static bool showMod = true;
        private static bool showCustom = true;
        private static Vector2 contentScroll;
        /// <summary>
        /// Rows shown by the window; EnsureEntries replaces the whole list only while entriesDirty
        /// is true.
        /// </summary>
        private static List<FilterEntry> cachedEntries = new List<FilterEntry>();
        private static bool entriesDirty = true;
        /// <summary>
        /// Last level-index summary that was logged, so the same summary is not logged again on
        /// every rebuild.
        /// </summary>
        private static string lastLevelIndexSummary;

        private void Awake()
        {
            // The state is loaded before any patch is installed, so the first patched call already
            // sees the saved disabled ids.
            LoadFilterState();

            // Defaults to F8; a value of KeyCode.None makes Update ignore the key entirely.
            filterMenuKey = Config.Bind(
                "Content Filter",
                "Menu Key",
                KeyCode.F8,
                "Keyboard key used to open the Roguelike Content Filter. Set to None to disable the hotkey.");

            var harmony = new Harmony(PluginGuid);

            // Each patch helper throws when its target type or method cannot be found, and that
            // exception ends Awake, so every patch listed after the failing one stays uninstalled.
            PatchPlayableFactions(harmony);
            // A transpiler rather than a prefix: only the faction source inside GetUnitFromRosters
            // is swapped while the rest of that method runs as written.
            PatchTranspiler(
                harmony,
                "RoguelikeMode.Roguelike.CardPools",
                "GetUnitFromRosters",
                nameof(PatchGetUnitFromRosters));
            // The prefixes installed below replace GetLevel, EligibleUnits, PrimaryFactionForUnit,
            // DominantFaction and LevelIconLoader; some of them fall through to the original in
            // particular cases, as described at each prefix.
            PatchPrefix(
                harmony,
                "RoguelikeMode.Roguelike.CardPools",
                "GetLevel",
                nameof(PatchGetLevel));
            PatchPrefix(
                harmony,
                "RoguelikeMode.Roguelike.CardPools",
                "EligibleUnits",
                nameof(PatchEligibleUnits));
            PatchPrefix(
                harmony,
                "RoguelikeMode.Roguelike.FactionLookup",
                "PrimaryFactionForUnit",
                nameof(PatchPrimaryFactionForUnit));
            PatchPrefix(
                harmony,
                "RoguelikeMode.Roguelike.FactionLookup",
                "DominantFaction",
                nameof(PatchDominantFaction));
            PatchPrefix(
                harmony,
                "RoguelikeMode.Roguelike.CardChoices",
                "LevelIconLoader",
                nameof(PatchLevelIconLoader));
            // Installed through its own helper, whose error messages name LevelPool directly.
            PatchLevelPoolBuildDifficultyIndex(harmony);

            LoggerStatic(PluginName + " " + PluginVersion + " loaded.");
            LoggerStatic("Content filter menu key: " + filterMenuKey.Value + ".");
        }

        /// <summary>
        /// Polls for 1800 frames; every 120th frame it logs how many factions and campaigns the
        /// database reports (-1 when the database is null), then after the last frame it dumps the
        /// full classification diagnostics.
        /// </summary>
        private IEnumerator DiagnosticsWhenDatabaseReady()
        {
            for (int tick = 1; tick <= 30 * 60; tick++)
            {
                if (tick % (30 * 4) == 0)
                {
                    try
                    {
                        var dbProbe = DM.ContentDatabase.Instance();
                        var rawProbe = dbProbe != null ? dbProbe.GetAllFactions() : null;
                        var campProbe = dbProbe != null ? GetCampaignInfos(dbProbe) : null;
                        // The wait value is tick / 60, which is seconds only at 60 frames per
                        // second; at tick 120 it logs 2.
                        LoggerStatic(
                            "[CLASSIFY2] wait=" + (tick / 60) +
                            "s factions=" + (rawProbe == null ? -1 : rawProbe.Count()) +
                            " campaigns=" + (campProbe == null ? -1 : campProbe.Count()));
                    }
                    catch (Exception ex)
                    {
                        // Exceptions thrown while the database is still starting up are logged and
                        // polling simply continues on the next frame.
                        LoggerStatic("[CLASSIFY2] waiting: " + ex.GetBaseException().Message);
                    }
                }

                yield return null;
            }

            DumpContentClassificationDiagnostics();
        }

        private void Update()
        {
            // The key is checked only when it is bound and not set to None.
            if (filterMenuKey != null &&
                filterMenuKey.Value != KeyCode.None &&
                Input.GetKeyDown(filterMenuKey.Value))
            {
                filterMenuOpen = !filterMenuOpen;
                // Marking the rows dirty on every toggle makes the next frame rebuild them from
                // the current database, picking up content loaded while the window was closed.
                entriesDirty = true;

                // Saving happens only on close, so changes made while the window is open are lost
                // if the game exits before it is closed.
                if (!filterMenuOpen)
                    SaveFilterState();
            }
        }

        private void OnGUI()
        {
            if (!filterMenuOpen)
                return;

            // Runs inside OnGUI because the styles are copied from GUI.skin, which is only usable
            // during a GUI pass.
            EnsureGuiStyles();

            // The custom skin is swapped in just for this window and the previous one restored
            // afterwards, so other IMGUI drawing keeps its own look.
            var previousSkin = GUI.skin;
            GUI.skin = filterGuiSkin;

            // The rect is recomputed every frame, so the window stays centred; on a 1920x1080
            // screen it sits at x = (1920 - 760) / 2 = 580, y = (1080 - 620) / 2 = 230.
            GUI.Window(
                FilterWindowId,
                new Rect(
                    (Screen.width - FilterWindowWidth) / 2F,
                    (Screen.height - FilterWindowHeight) / 2F,
                    FilterWindowWidth,
                    FilterWindowHeight),
                DrawFilterWindow,
                string.Empty,
                filterWindowStyle);

            GUI.skin = previousSkin;
        }

        /// <summary>
        /// Builds every style, texture and the skin on the first call and returns at once
        /// afterwards; each style is copied from the matching control of the current skin and then
        /// recoloured.
        /// </summary>
        private static void EnsureGuiStyles()
        {
            if (filterWindowStyle != null)
                return;

            filterWindowBackground = MakeGuiTexture(new Color(0.035F, 0.040F, 0.050F, 0.99F));
            filterPanelBackground = MakeGuiTexture(new Color(0.090F, 0.100F, 0.120F, 1.00F));
            filterButtonBackground = MakeGuiTexture(new Color(0.150F, 0.170F, 0.200F, 1.00F));
            filterButtonHoverBackground = MakeGuiTexture(new Color(0.400F, 0.620F, 0.160F, 1.00F));
            filterButtonActiveBackground = MakeGuiTexture(new Color(0.620F, 0.880F, 0.280F, 1.00F));
            filterFieldBackground = MakeGuiTexture(new Color(0.060F, 0.070F, 0.085F, 1.00F));

            // The window style gets zero border so the solid 1x1 background fills the whole rect
            // instead of being sliced.
            filterWindowStyle = new GUIStyle(GUI.skin.window);
            SetStyleState(filterWindowStyle, filterWindowBackground, Color.white);
            filterWindowStyle.onNormal.background = filterWindowBackground;
            filterWindowStyle.onNormal.textColor = Color.white;
            filterWindowStyle.fontSize = 18;
            filterWindowStyle.fontStyle = FontStyle.Bold;
            filterWindowStyle.alignment = TextAnchor.UpperCenter;
            filterWindowStyle.padding = new RectOffset(14, 14, 12, 14);
            filterWindowStyle.contentOffset = Vector2.zero;
            filterWindowStyle.border = new RectOffset(0, 0, 0, 0);

            filterTitleStyle = new GUIStyle(GUI.skin.label);
            filterTitleStyle.normal.textColor = Color.white;
            filterTitleStyle.alignment = TextAnchor.MiddleCenter;
            filterTitleStyle.fontSize = 20;
            filterTitleStyle.fontStyle = FontStyle.Bold;
            filterTitleStyle.margin = new RectOffset(0, 0, 0, 8);
            filterTitleStyle.fixedHeight = 34F;

            filterPanelStyle = new GUIStyle(GUI.skin.box);
            SetStyleState(filterPanelStyle, filterPanelBackground, Color.white);
            filterPanelStyle.fontSize = 15;
            filterPanelStyle.fontStyle = FontStyle.Bold;
            filterPanelStyle.padding = new RectOffset(10, 10, 8, 8);
            filterPanelStyle.border = new RectOffset(0, 0, 0, 0);

            filterLabelStyle = new GUIStyle(GUI.skin.label);
            filterLabelStyle.normal.textColor = Color.white;
            filterLabelStyle.hover.textColor = Color.white;
            filterLabelStyle.fontSize = 15;
            filterLabelStyle.fontStyle = FontStyle.Bold;
            filterLabelStyle.wordWrap = true;

            filterSmallLabelStyle = new GUIStyle(filterLabelStyle);
            filterSmallLabelStyle.fontSize = 12;
            filterSmallLabelStyle.fontStyle = FontStyle.Bold;
            filterSmallLabelStyle.normal.textColor = new Color(0.780F, 0.820F, 0.860F, 1.00F);

            // Buttons use dark normal, green hover and light-green pressed backgrounds; every "on"
            // state uses the light-green texture with black text so toggled buttons stand out.
            filterButtonStyle = new GUIStyle(GUI.skin.button);
            SetStyleState(filterButtonStyle, filterButtonBackground, Color.white);
            filterButtonStyle.hover.background = filterButtonHoverBackground;
            filterButtonStyle.hover.textColor = Color.black;
            filterButtonStyle.active.background = filterButtonActiveBackground;
            filterButtonStyle.active.textColor = Color.black;
            filterButtonStyle.onNormal.background = filterButtonActiveBackground;
            filterButtonStyle.onNormal.textColor = Color.black;
            filterButtonStyle.onHover.background = filterButtonActiveBackground;
            filterButtonStyle.onHover.textColor = Color.black;
            filterButtonStyle.onActive.background = filterButtonActiveBackground;
            filterButtonStyle.onActive.textColor = Color.black;
            filterButtonStyle.fontSize = 14;
            filterButtonStyle.fontStyle = FontStyle.Bold;
            filterButtonStyle.alignment = TextAnchor.MiddleCenter;
            filterButtonStyle.padding = new RectOffset(8, 8, 6, 6);
            filterButtonStyle.border = new RectOffset(0, 0, 0, 0);
            filterButtonStyle.margin = new RectOffset(2, 2, 2, 2);
            filterButtonStyle.stretchWidth = true;
            filterButtonStyle.stretchHeight = true;

            // The inactive tab keeps dark normal and hover-green active backgrounds; the active
            // tab is light green with black text in every state, so hovering it changes nothing.
            var inactiveTabStyle = new GUIStyle(filterButtonStyle);
            SetStyleState(inactiveTabStyle, filterButtonBackground, Color.white);
            inactiveTabStyle.hover.background = filterButtonHoverBackground;
            inactiveTabStyle.active.background = filterButtonHoverBackground;

            var activeTabStyle = new GUIStyle(filterButtonStyle);
            SetStyleState(activeTabStyle, filterButtonActiveBackground, Color.black);
            activeTabStyle.hover.background = filterButtonActiveBackground;
            activeTabStyle.hover.textColor = Color.black;
            activeTabStyle.active.background = filterButtonActiveBackground;
            activeTabStyle.active.textColor = Color.black;

            filterTabStyles = new[] { inactiveTabStyle, activeTabStyle };

            // Scrollbar tracks are 14 pixels thick with no padding or border, and their thumbs use
            // the hover-green texture.
            filterVerticalScrollbarStyle = new GUIStyle(GUI.skin.verticalScrollbar);
            SetStyleState(filterVerticalScrollbarStyle, filterButtonBackground, Color.white);
            filterVerticalScrollbarStyle.fixedWidth = 14F;
            filterVerticalScrollbarStyle.padding = new RectOffset(0, 0, 0, 0);
            filterVerticalScrollbarStyle.border = new RectOffset(0, 0, 0, 0);

            filterVerticalScrollbarThumbStyle = new GUIStyle(GUI.skin.verticalScrollbarThumb);
            SetStyleState(filterVerticalScrollbarThumbStyle, filterButtonHoverBackground, Color.white);
            filterVerticalScrollbarThumbStyle.border = new RectOffset(0, 0, 0, 0);
            filterVerticalScrollbarThumbStyle.margin = new RectOffset(0, 0, 0, 0);

            filterHorizontalScrollbarStyle = new GUIStyle(GUI.skin.horizontalScrollbar);
            SetStyleState(filterHorizontalScrollbarStyle, filterButtonBackground, Color.white);
            filterHorizontalScrollbarStyle.fixedHeight = 14F;
            filterHorizontalScrollbarStyle.padding = new RectOffset(0, 0, 0, 0);
            filterHorizontalScrollbarStyle.border = new RectOffset(0, 0, 0, 0);

            filterHorizontalScrollbarThumbStyle = new GUIStyle(GUI.skin.horizontalScrollbarThumb);
            SetStyleState(filterHorizontalScrollbarThumbStyle, filterButtonHoverBackground, Color.white);
            filterHorizontalScrollbarThumbStyle.border = new RectOffset(0, 0, 0, 0);
            filterHorizontalScrollbarThumbStyle.margin = new RectOffset(0, 0, 0, 0);

            // The skin is cloned so the scrollbar thumb styles can be replaced without altering
            // the skin object other GUI code shares.
            filterGuiSkin = UnityEngine.Object.Instantiate(GUI.skin);
            filterGuiSkin.verticalScrollbarThumb = filterVerticalScrollbarThumbStyle;
            filterGuiSkin.horizontalScrollbarThumb = filterHorizontalScrollbarThumbStyle;

            // The scroll-view area uses the darker field texture with a 4-pixel inner padding.
            filterScrollViewStyle = new GUIStyle(GUI.skin.box);
            SetStyleState(filterScrollViewStyle, filterFieldBackground, Color.white);
            filterScrollViewStyle.border = new RectOffset(0, 0, 0, 0);
            filterScrollViewStyle.padding = new RectOffset(4, 4, 4, 4);

            // A focused text field switches to the button texture so the typing area is visibly
            // highlighted.
            filterTextFieldStyle = new GUIStyle(GUI.skin.textField);
            SetStyleState(filterTextFieldStyle, filterFieldBackground, Color.white);
            filterTextFieldStyle.focused.background = filterButtonBackground;
            filterTextFieldStyle.focused.textColor = Color.white;
            filterTextFieldStyle.fontSize = 15;
            filterTextFieldStyle.fontStyle = FontStyle.Bold;
            filterTextFieldStyle.padding = new RectOffset(8, 8, 5, 5);
            filterTextFieldStyle.border = new RectOffset(0, 0, 0, 0);

            // Checked toggles use the light-green texture in all their on states while keeping
            // white text.
            filterCheckboxStyle = new GUIStyle(GUI.skin.toggle);
            SetStyleState(filterCheckboxStyle, filterButtonBackground, Color.white);
            filterCheckboxStyle.hover.background = filterButtonHoverBackground;
            filterCheckboxStyle.active.background = filterButtonActiveBackground;
            filterCheckboxStyle.onNormal.background = filterButtonActiveBackground;
            filterCheckboxStyle.onNormal.textColor = Color.white;
            filterCheckboxStyle.onHover.background = filterButtonActiveBackground;
            filterCheckboxStyle.onActive.background = filterButtonActiveBackground;
            filterCheckboxStyle.fontSize = 14;
            filterCheckboxStyle.fontStyle = FontStyle.Bold;
            filterCheckboxStyle.border = new RectOffset(0, 0, 0, 0);
            filterCheckboxStyle.padding = new RectOffset(6, 6, 4, 4);
        }

        /// <summary>
        /// Sets all eight normal, hover, active and focused states and their on variants to one
        /// background and text colour, giving a flat look; callers then override the states that
        /// should differ.
        /// </summary>
        private static void SetStyleState(GUIStyle style, Texture2D background, Color textColor)
        {
            style.normal.background = background;
            style.normal.textColor = textColor;
            style.hover.background = background;
            style.hover.textColor = textColor;
            style.active.background = background;
            style.active.textColor = textColor;
            style.focused.background = background;
            style.focused.textColor = textColor;
            style.onNormal.background = background;
            style.onNormal.textColor = textColor;
            style.onHover.background = background;
            style.onHover.textColor = textColor;
            style.onActive.background = background;
            style.onActive.textColor = textColor;
            style.onFocused.background = background;
            style.onFocused.textColor = textColor;
        }

        /// <summary>
        /// A single pixel is set and Apply uploads it to the GPU; HideAndDontSave keeps the texture
        /// alive across scene loads and out of the hierarchy.
        /// </summary>
        private static Texture2D MakeGuiTexture(Color color)
        {
            var texture = new Texture2D(1, 1);
            texture.SetPixel(0, 0, color);
            texture.Apply();
            texture.hideFlags = HideFlags.HideAndDontSave;
            return texture;
        }

        private static string GetDisabledCountLabel()
        {
            // Counts the whole disabled set for the current tab, not only the rows visible after
            // search and source filters.
            var disabled = filterTab == 0
                ? filterState.DisabledFactionIds.Count
                : filterState.DisabledCampaignIds.Count;

            return "Disabled: " + disabled;
        }

        private static void EnsureEntries()
        {
            // Nothing is rebuilt while the cache is still valid.
            if (!entriesDirty)
                return;

            cachedEntries = filterTab == 0
                ? BuildFactionEntries()
                : BuildCampaignEntries();

            // The flag is cleared only after a rebuild, so callers mark it dirty whenever the tab,
            // search text, toggles or database change.
            entriesDirty = false;
        }

        /// <summary>
        /// Makes one row per displayed faction, skipping null factions, those without an entity and
        /// those with m_displayFaction false, which are the same ones the PlayableFactions patch
        /// skips; the result is then filtered and sorted by FilterEntries.
        /// </summary>
        private static List<FilterEntry> BuildFactionEntries()
        {
            var result = new List<FilterEntry>();
            var db = ContentDatabase.Instance();

            if (db == null)
                return result;

            var factions = db.GetAllFactions();

            if (factions == null)
                return result;

            // The user and vanilla id sets are built once before the loop so each faction only
            // needs two hash lookups to classify its source.
            var userFactionIds = GetUserContentIds(db, "GetUserFactions");
            var vanillaFactionIds = GetVanillaFactionIds(db);

            foreach (var faction in factions)
            {
                if (faction == null ||
                    faction.Entity == null ||
                    !faction.m_displayFaction)
                {
                    continue;
                }

                // The string id is the key both for the Disabled flag read here and for later
                // toggles written by SetEntryDisabled.
                var id = IdToStringCompat(faction.Entity.GUID);

                result.Add(new FilterEntry
                {
                    Id = id,
                    Name = GetDisplayName(faction),
                    Source = GetFactionContentSource(
                        faction,
                        userFactionIds.Contains(faction.Entity.GUID),
                        vanillaFactionIds.Contains(faction.Entity.GUID)),
                    Disabled = filterState.DisabledFactionIds.Contains(id)
                });
            }

            return FilterEntries(result);
        }

        /// <summary>
        /// Calls the named database method through reflection and keeps every item that exposes
        /// Entity.GUID as a DatabaseID; a missing method or items without that member simply leave
        /// the set smaller or empty.
        /// </summary>
        private static HashSet<DatabaseID> GetUserContentIds(ContentDatabase db, string methodName)
        {
            var ids = new HashSet<DatabaseID>();

            foreach (var item in EnumerateDatabaseMethod(db, methodName))
            {
                if (TryGetDatabaseId(item, out var id))
                    ids.Add(id);
            }

            return ids;
        }

        /// <summary>
        /// Makes one row per campaign from GetCampaignInfos; unlike the faction tab there is no
        /// display-flag check, so every campaign found is listed.
        /// </summary>
        private static List<FilterEntry> BuildCampaignEntries()
        {
            var result = new List<FilterEntry>();
            var db = ContentDatabase.Instance();

            if (db == null)
                return result;

            var userCampaignIds = GetUserContentIds(db, "GetUserCampaigns");
            var vanillaCampaignIds = GetVanillaCampaignIds(db);

            foreach (var campaign in GetCampaignInfos(db))
            {
                var id = IdToStringCompat(campaign.Id);

                result.Add(new FilterEntry
                {
                    Id = id,
                    Name = campaign.Name,
                    Source = GetCampaignContentSource(
                        campaign,
                        userCampaignIds.Contains(campaign.Id),
                        vanillaCampaignIds.Contains(campaign.Id)),
                    Disabled = filterState.DisabledCampaignIds.Contains(id)
                });
            }

            return FilterEntries(result);
        }

        /// <summary>
        /// Keeps rows whose source toggle is on, then applies the search, then sorts by
        /// ContentSource order (Vanilla, Mod, Custom) and by name ignoring case.
        /// </summary>
        private static List<FilterEntry> FilterEntries(List<FilterEntry> entries)
        {
            entries = entries.Where(e =>
                ((e.Source == ContentSource.Vanilla && showVanilla) ||
                 (e.Source == ContentSource.Mod && showMod) ||
                 (e.Source == ContentSource.Custom && showCustom))).ToList();

            // The query is trimmed first, so a search of "  egy " matches a name containing
            // "Egypt"; a blank search keeps all rows.
            var query = (searchText ?? string.Empty).Trim();
            if (!string.IsNullOrEmpty(query))
            {
                // Matching also checks the id string, so typing "-1:" finds every entry whose mod
                // id is -1.
                entries = entries.Where(e =>
                    e.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    e.Id.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            }

            return entries
                .OrderBy(e => e.Source)
                .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Counts enabled content across the whole database for a tab, using the same display check
        /// for factions as the window rows but ignoring search text and source toggles.
        /// </summary>
        private static int GetEnabledContentCount(int tab)
        {
            var db = ContentDatabase.Instance();

            if (db == null)
                return 0;

            if (tab == 0)
            {
                int count = 0;

                foreach (var faction in db.GetAllFactions())
                {
                    if (faction == null ||
                        faction.Entity == null ||
                        !faction.m_displayFaction)
                    {
                        continue;
                    }

                    var id = IdToStringCompat(faction.Entity.GUID);
                    if (!filterState.DisabledFactionIds.Contains(id))
                        count++;
                }

                return count;
            }
            else
            {
                int count = 0;

                foreach (var campaign in GetCampaignInfos(db))
                {
                    var id = IdToStringCompat(campaign.Id);
                    if (!filterState.DisabledCampaignIds.Contains(id))
                        count++;
                }

                return count;
            }
        }

        /// <summary>
        /// Writes into the set of the current tab; because it is a HashSet, disabling twice or
        /// enabling an id that is not there changes nothing.
        /// </summary>
        private static void SetEntryDisabled(string id, bool disabled)
        {
            var ids = filterTab == 0
                ? filterState.DisabledFactionIds
                : filterState.DisabledCampaignIds;

            if (disabled)
                ids.Add(id);
            else
                ids.Remove(id);
        }

        /// <summary>
        /// Collects the GUIDs of the factions the LandfallContentDatabase reports; any exception
        /// while enumerating is logged and whatever was collected up to that point is returned.
        /// </summary>
        private static HashSet<DatabaseID> GetVanillaFactionIds(ContentDatabase db)
        {
            var ids = new HashSet<DatabaseID>();
            if (db == null || db.LandfallContentDatabase == null)
                return ids;

            try
            {
                var factions = db.LandfallContentDatabase.GetFactions();
                if (factions != null)
                {
                    foreach (var faction in factions)
                    {
                        if (faction != null && faction.Entity != null)
                            ids.Add(faction.Entity.GUID);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CustomContentRoguelike] Could not enumerate vanilla factions: " + ex.Message);
            }

            return ids;
        }

        /// <summary>
        /// Collects campaign GUIDs from the GetAllCampaigns database method; the result feeds the
        /// isLandfallContent argument of GetCampaignContentSource.
        /// </summary>
        private static HashSet<DatabaseID> GetVanillaCampaignIds(ContentDatabase db)
        {
            var ids = new HashSet<DatabaseID>();
            if (db == null)
                return ids;

            try
            {
                foreach (var campaignObject in EnumerateDatabaseMethod(db, "GetAllCampaigns"))
                {
                    if (TryGetDatabaseId(campaignObject, out DatabaseID id))
                        ids.Add(id);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CustomContentRoguelike] Could not enumerate vanilla campaigns: " + ex.Message);
            }

            return ids;
        }

        /// <summary>
        /// Returns null when the object is null, the member is missing or it is not a bool, which
        /// lets callers chain several lookups with ?? and test for true.
        /// </summary>
        private static bool? TryGetBoolMember(object obj, string memberName)
        {
            if (obj == null)
                return null;

            object value = GetMemberValue(obj, memberName);

            if (value is bool boolValue)
                return boolValue;

            return null;
        }

        /// <summary>
        /// Classifies a faction by a fixed order of checks: user list or IsCustom true gives
        /// Custom; mod id -1 gives Vanilla and -2 gives Mod; an IsModFaction flag on the faction or
        /// its entity gives Mod; then a content-type member; then any other non-zero mod id gives
        /// Mod; mod id 0 gives Vanilla only if the vanilla set holds it and Mod otherwise.
        /// </summary>
        private static ContentSource GetFactionContentSource(
            Faction faction,
            bool isUserContent,
            bool isLandfallContent)
        {
            var entity = faction != null ? faction.Entity : null;

            bool? factionHint = TryGetBoolMember(faction, "IsCustom");
            if (isUserContent || factionHint == true)
                return ContentSource.Custom;

            // A missing entity is treated as mod id 0, which sends the faction through to the last
            // checks.
            int modId = entity != null ? entity.GUID.m_modID : 0;

            if (modId == -1)
                return ContentSource.Vanilla;

            if (modId == -2)
                return ContentSource.Mod;

            // The faction's own IsModFaction member is tried first and the entity's only when the
            // faction has no bool member by that name.
            bool? booleanHint = TryGetBoolMember(faction, "IsModFaction")
                                ?? TryGetBoolMember(entity, "IsModFaction");

            if (booleanHint == true)
                return ContentSource.Mod;

            var entitySource = TryGetEntityContentSource(entity);
            if (entitySource != null)
                return entitySource.Value;

            // Any other non-zero mod ID is treated as a mod.
            if (modId != 0)
                return ContentSource.Mod;

            // Reached only for mod id 0 with no flag or type member, so membership in the vanilla
            // database decides between Vanilla and Mod.
            if (isLandfallContent)
                return ContentSource.Vanilla;

            return ContentSource.Mod;
        }

        /// <summary>
        /// Follows the same order of checks as GetFactionContentSource, but reads the flags from
        /// the reflected campaign object and its Entity, with IsCustomCampaign and IsModCampaign as
        /// the flag names.
        /// </summary>
        private static ContentSource GetCampaignContentSource(
            CampaignInfo campaign,
            bool isUserContent,
            bool isLandfallContent)
        {
            object raw = campaign != null ? campaign.RawObject : null;

            bool? campaignHint = TryGetBoolMember(raw, "IsCustomCampaign");
            if (isUserContent || campaignHint == true)
                return ContentSource.Custom;

            // A null campaign gets the default id, whose mod id is 0, so it is settled by the
            // final vanilla-set check.
            DatabaseID id = campaign != null ? campaign.Id : default;

            if (id.m_modID == -1)
                return ContentSource.Vanilla;

            if (id.m_modID == -2)
                return ContentSource.Mod;

            bool? booleanHint = TryGetBoolMember(raw, "IsModCampaign")
                                ?? TryGetBoolMember(GetMemberValue(raw, "Entity"), "IsModCampaign");

            if (booleanHint == true)
                return ContentSource.Mod;

            var entitySource = TryGetEntityContentSource(GetMemberValue(raw, "Entity"));
            if (entitySource != null)
                return entitySource.Value;

            if (id.m_modID != 0)
                return ContentSource.Mod;

            if (isLandfallContent)
                return ContentSource.Vanilla;

            return ContentSource.Mod;
        }

        /// <summary>
        /// Checks the listed members in order and lets the first one with non-empty text decide;
        /// text containing "Mod" wins before the vanilla words, so "ModDefault" counts as Mod,
        /// while text matching neither passes on to the next member and null is returned when none
        /// decides.
        /// </summary>
        private static ContentSource? TryGetEntityContentSource(object entity)
        {
            if (entity == null)
                return null;

            string[] memberNames =
            {
                "ContentType",
                "WorkshopContentType",
                "m_entityContentType",
                "m_workshopContentType"
            };

            foreach (string memberName in memberNames)
            {
                object value = GetMemberValue(entity, memberName);
                if (value == null)
                    continue;

                string text = value.ToString();
                if (string.IsNullOrEmpty(text))
                    continue;

                if (text.IndexOf("Mod", StringComparison.OrdinalIgnoreCase) >= 0)
                    return ContentSource.Mod;

                if (text.IndexOf("Landfall", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    text.IndexOf("Vanilla", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    text.IndexOf("Default", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return ContentSource.Vanilla;
                }
            }

            return null;
        }

        /// <summary>
        /// Logs the source data of every classification decision: counts first, then the flags, ids
        /// and reflected members of up to 120 displayed factions and 100 campaigns; any exception
        /// ends the dump with a single logged error.
        /// </summary>
        private static void DumpContentClassificationDiagnostics()
        {
            try
            {
                var db = ContentDatabase.Instance();

                if (db == null)
                {
                    LoggerStatic("[CLASSIFY2] ContentDatabase.Instance() returned NULL.");
                    return;
                }

                var userFactionIds = GetUserContentIds(db, "GetUserFactions");
                var vanillaFactionIds = GetVanillaFactionIds(db);
                var factions = db.GetAllFactions() ?? Array.Empty<Faction>();

                LoggerStatic("[CLASSIFY2] ===== FACTION DIAGNOSTICS =====");
                LoggerStatic("[CLASSIFY2] total=" + factions.Count() +
                             " user=" + userFactionIds.Count +
                             " vanilla=" + vanillaFactionIds.Count);

                int factionCount = 0;
                foreach (var faction in factions)
                {
                    if (faction == null || faction.Entity == null || !faction.m_displayFaction)
                        continue;

                    DatabaseID id = faction.Entity.GUID;
                    bool isUser = userFactionIds.Contains(id);
                    bool isVanillaDb = vanillaFactionIds.Contains(id);

                    // The counter goes up only for displayed factions that are logged, so the 120
                    // limit counts logged entries, not all factions.
                    if (factionCount < 120)
                    {
                        LogDeepClassification(
                            "Faction",
                            GetDisplayName(faction),
                            faction,
                            faction.Entity,
                            isUser,
                            isVanillaDb);
                        factionCount++;
                    }
                }

                LoggerStatic("[CLASSIFY2] ===== CAMPAIGN DIAGNOSTICS =====");

                var userCampaignIds = GetUserContentIds(db, "GetUserCampaigns");
                var vanillaCampaignIds = GetVanillaCampaignIds(db);

                int campaignCount = 0;
                foreach (var campaign in GetCampaignInfos(db))
                {
                    bool isUser = userCampaignIds.Contains(campaign.Id);
                    bool isVanillaDb = vanillaCampaignIds.Contains(campaign.Id);

                    if (campaignCount < 100)
                    {
                        object entity = GetMemberValue(campaign.RawObject, "Entity");
                        LogDeepClassification(
                            "Campaign",
                            campaign.Name,
                            campaign.RawObject,
                            entity,
                            isUser,
                            isVanillaDb);
                        campaignCount++;
                    }
                }

                LoggerStatic("[CLASSIFY2] ===== END DIAGNOSTICS =====");
            }
            catch (Exception ex)
            {
                LoggerStatic("[CLASSIFY2] Diagnostics failed: " + ex);
            }
        }

        /// <summary>
        /// Logs one summary line with GUID, mod id and list membership, then the known
        /// classification members of the owner and its entity; sample names picked by
        /// IsDeepDiagnosticSample also get a full reflection dump.
        /// </summary>
        private static void LogDeepClassification(
            string kind,
            string name,
            object owner,
            object entity,
            bool isUser,
            bool isVanillaDb)
        {
            try
            {
                // GUID and m_modID are read by reflection so this works for faction entities and
                // for campaign objects alike.
                object guid = entity != null ? GetMemberValue(entity, "GUID") : null;
                object modId = guid != null ? GetMemberValue(guid, "m_modID") : null;

                LoggerStatic(
                    "[CLASSIFY2] " + kind + " | " + name +
                    " | guid=" + guid +
                    " | modID=" + modId +
                    " | user=" + isUser +
                    " | vanillaDB=" + isVanillaDb);

                DumpInterestingMembers("owner", owner);
                DumpInterestingMembers("entity", entity);

                if (IsDeepDiagnosticSample(kind, name))
                {
                    LoggerStatic("[CLASSIFY2] ===== DEEP REFLECTION " + kind + " | " + name + " =====");
                    DumpAllReflectedMembers("owner", owner);
                    DumpAllReflectedMembers("entity", entity);
                    if (entity != null)
                        DumpAllReflectedMembers("guid", GetMemberValue(entity, "GUID"));
                    LoggerStatic("[CLASSIFY2] ===== END DEEP REFLECTION " + kind + " | " + name + " =====");
                }
            }
            catch (Exception ex)
            {
                LoggerStatic("[CLASSIFY2] Failed to inspect " + kind + " " + name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Picks a few faction and campaign names, compared ignoring case, whose full member lists
        /// are dumped; every other entry gets only the short summary.
        /// </summary>
        private static bool IsDeepDiagnosticSample(string kind, string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;

            if (kind == "Faction")
            {
                return name.Equals("Tribal", StringComparison.OrdinalIgnoreCase) ||
                       name.Equals("HiddenUnits", StringComparison.OrdinalIgnoreCase) ||
                       name.Equals("Стоунпанк (почти)", StringComparison.OrdinalIgnoreCase);
            }

            return kind == "Campaign" &&
                   (name.Equals("CAMPAIGN_01_THE_INTRODUCTION", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("Egypt", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("Стоунпанк (почти)", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Walks from the runtime type up through its base types, reading each level's declared
        /// instance fields and properties and listing methods whose names contain mod, profile,
        /// content, workshop or source.
        /// </summary>
        private static void DumpAllReflectedMembers(string label, object obj)
        {
            if (obj == null)
            {
                LoggerStatic("[CLASSIFY2]   deep." + label + "=NULL");
                return;
            }

            var type = obj.GetType();
            LoggerStatic("[CLASSIFY2]   deep." + label + ".type=" + type.FullName);

            // Keys carry an F:, P: or M: prefix, so a field and a property may share a name while
            // a member redeclared in a base class is logged only once, at the most derived level.
            var seen = new HashSet<string>(StringComparer.Ordinal);

            for (var t = type; t != null; t = t.BaseType)
            {
                FieldInfo[] fields;

                try
                {
                    fields = t.GetFields(
                        BindingFlags.Instance |
                        BindingFlags.Public |
                        BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly);
                }
                catch
                {
                    // A type whose members cannot be listed is passed over instead of stopping the
                    // walk.
                    fields = Array.Empty<FieldInfo>();
                }

                foreach (var field in fields)
                {
                    if (!seen.Add("F:" + field.Name))
                        continue;

                    try
                    {
                        object value = field.GetValue(obj);
                        LoggerStatic("[CLASSIFY2]   deep." + label + ".field " + t.Name + "." + field.Name + "=" + DescribeMemberValue(value));
                    }
                    catch (Exception ex)
                    {
                        // A failing getter is logged with the type name of the innermost exception
                        // and the dump goes on with the next member.
                        LoggerStatic("[CLASSIFY2]   deep." + label + ".field " + t.Name + "." + field.Name + "=<THREW " + ex.GetBaseException().GetType().Name + ">");
                    }
                }

                PropertyInfo[] properties;

                try
                {
                    properties = t.GetProperties(
                        BindingFlags.Instance |
                        BindingFlags.Public |
                        BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly);
                }
                catch
                {
                    properties = Array.Empty<PropertyInfo>();
                }

                foreach (var property in properties)
                {
                    if (!seen.Add("P:" + property.Name))
                        continue;

                    // Indexers are skipped because they cannot be read without arguments.
                    if (property.GetIndexParameters().Length > 0)
                        continue;

                    // Passing true also finds non-public getters; set-only properties have none
                    // and are skipped.
                    var getter = property.GetGetMethod(true);
                    if (getter == null)
                        continue;

                    try
                    {
                        object value = property.GetValue(obj, null);
                        LoggerStatic("[CLASSIFY2]   deep." + label + ".property " + t.Name + "." + property.Name + "=" + DescribeMemberValue(value));
                    }
                    catch (Exception ex)
                    {
                        LoggerStatic("[CLASSIFY2]   deep." + label + ".property " + t.Name + "." + property.Name + "=<THREW " + ex.GetBaseException().GetType().Name + ">");
                    }
                }

                MethodInfo[] methods;

                try
                {
                    methods = t.GetMethods(
                        BindingFlags.Instance |
                        BindingFlags.Public |
                        BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly);
                }
                catch
                {
                    methods = Array.Empty<MethodInfo>();
                }

                foreach (var method in methods)
                {
                    string methodName = method.Name;

                    // Methods are only listed, never invoked here, and only when their names
                    // contain one of these words ignoring case.
                    if (methodName.IndexOf("mod", StringComparison.OrdinalIgnoreCase) < 0 &&
                        methodName.IndexOf("profile", StringComparison.OrdinalIgnoreCase) < 0 &&
                        methodName.IndexOf("content", StringComparison.OrdinalIgnoreCase) < 0 &&
                        methodName.IndexOf("workshop", StringComparison.OrdinalIgnoreCase) < 0 &&
                        methodName.IndexOf("source", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    // The key includes the parameter type names, so overloads show as separate
                    // lines, for example Foo(Int32) and Foo(String).
                    string methodKey = methodName + "(" + string.Join(",", method.GetParameters().Select(p => p.ParameterType.Name).ToArray()) + ")";
                    if (seen.Add("M:" + methodKey))
                        LoggerStatic("[CLASSIFY2]   deep." + label + ".method " + t.Name + "." + methodKey);
                }
            }
        }

        /// <summary>
        /// Prints value types, strings and Guid with their ToString text and full type name;
        /// collections show only their count and other reference types only their type name, so no
        /// large object is turned into text.
        /// </summary>
        private static string DescribeMemberValue(object value)
        {
            if (value == null)
                return "NULL";

            Type valueType = value.GetType();

            if (valueType.IsEnum ||
                value is string ||
                value is bool ||
                value is byte || value is sbyte ||
                value is short || value is ushort ||
                value is int || value is uint ||
                value is long || value is ulong ||
                value is float || value is double ||
                value is decimal ||
                value is Guid)
            {
                return value + " [" + valueType.FullName + "]";
            }

            if (valueType.IsValueType)
                return value + " [" + valueType.FullName + "]";

            if (value is ICollection collection)
                return "<collection count=" + collection.Count + " type=" + valueType.FullName + ">";

            return "<object type=" + valueType.FullName + ">";
        }

        /// <summary>
        /// Logs only the listed members that exist and are not null, then invokes the named
        /// parameterless methods if the type has them; failures while reading members are ignored,
        /// while failures in the invoked methods are logged.
        /// </summary>
        private static void DumpInterestingMembers(string label, object obj)
        {
            if (obj == null)
            {
                LoggerStatic("[CLASSIFY2]   " + label + "=NULL");
                return;
            }

            Type type = obj.GetType();

            string[] memberNames =
            {
                "ModProfile",
                "modProfile",
                "m_modProfile",
                "ContentType",
                "WorkshopContentType",
                "m_entityContentType",
                "m_workshopContentType",
                "IsModFaction",
                "IsModCampaign",
                "IsMod",
                "ModID",
                "m_modID"
            };

            foreach (string memberName in memberNames)
            {
                try
                {
                    object value = GetMemberValue(obj, memberName);
                    if (value != null)
                        LoggerStatic("[CLASSIFY2]   " + label + "." + memberName + "=" + DescribeRaw(value));
                }
                catch
                {
                    // ignore
                }
            }

            string[] methodNames =
            {
                "GetModProfile",
                "GetContentTypeFromModProfile"
            };

            foreach (string methodName in methodNames)
            {
                try
                {
                    // Type.EmptyTypes limits the match to the overload with no parameters, so
                    // Invoke can be called with no arguments.
                    var method = type.GetMethod(
                        methodName,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null,
                        Type.EmptyTypes,
                        null);

                    if (method != null)
                    {
                        object value = method.Invoke(obj, null);
                        LoggerStatic("[CLASSIFY2]   " + label + "." + methodName + "()=" + DescribeRaw(value));
                    }
                }
                catch (Exception ex)
                {
                    LoggerStatic("[CLASSIFY2]   " + label + "." + methodName + "()=THREW " + ex.GetBaseException().Message);
                }
            }
        }

        /// <summary>
        /// Adds the Int32 form when the value converts, so an enum prints as its name followed by
        /// its number and true as "True (1)"; values that cannot convert, such as a non-numeric
        /// string, print without it.
        /// </summary>
        private static string DescribeRaw(object value)
        {
            if (value == null)
                return "NULL";

            try
            {
                return value + " (" + Convert.ToInt32(value) + ") [" + value.GetType().FullName + "]";
            }
            catch
            {
                return value + " [" + value.GetType().FullName + "]";
            }
        }

        /// <summary>
        /// Any source other than Custom or Mod is tagged as Vanilla.
        /// </summary>
        private static string GetSourceTag(ContentSource source)
        {
            switch (source)
            {
                case ContentSource.Custom:
                    return "[Custom] ";
                case ContentSource.Mod:
                    return "[Mod] ";
                default:
                    return "[Vanilla] ";
            }
        }

        /// <summary>
        /// Starts from an empty state, so a missing or empty file leaves nothing disabled; a file
        /// that fails to read or deserialize is logged and replaced by a fresh state.
        /// </summary>
        private static void LoadFilterState()
        {
            filterState = new FilterState();

            try
            {
                if (!File.Exists(FilterStatePath))
                    return;

                var bytes = File.ReadAllBytes(FilterStatePath);

                if (bytes.Length == 0)
                    return;

                // Uses the Sirenix (Odin) binary format, the same one SaveFilterState writes.
                var loaded = SerializationUtility.DeserializeValue<FilterState>(
                    bytes,
                    DataFormat.Binary);

                if (loaded != null)
                    filterState = loaded;

                // A stored null set is replaced with an empty one, so the rest of the code can
                // call Contains, Add and Remove without null checks.
                filterState.DisabledFactionIds = filterState.DisabledFactionIds ?? new HashSet<string>();
                filterState.DisabledCampaignIds = filterState.DisabledCampaignIds ?? new HashSet<string>();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CustomContentRoguelike] Could not load filter state: " + ex.Message);
                filterState = new FilterState();
            }
        }

        private static void SaveFilterState()
        {
            try
            {
                // The config folder is created first so the write does not fail on a fresh
                // install.
                Directory.CreateDirectory(Paths.ConfigPath);
                // Write errors are logged rather than thrown, so closing the window never raises
                // an exception.
                byte[] bytes = SerializationUtility.SerializeValue(filterState, DataFormat.Binary);
                File.WriteAllBytes(FilterStatePath, bytes);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CustomContentRoguelike] Could not save filter state: " + ex.Message);
            }
        }

        /// <summary>
        /// The missing type and missing method cases throw separately, so the log names which of
        /// the two was not found.
        /// </summary>
        private static void PatchPlayableFactions(Harmony harmony)
        {
            var factionLookupType =
                AccessTools.TypeByName("RoguelikeMode.Roguelike.FactionLookup");

            if (factionLookupType == null)
                throw new Exception("Could not find FactionLookup");

            var original =
                AccessTools.Method(factionLookupType, "PlayableFactions");

            if (original == null)
                throw new Exception("Could not find PlayableFactions");

            var prefix =
                AccessTools.Method(
                    typeof(Plugin),
                    nameof(PlayableFactionsPrefix));

            harmony.Patch(original, prefix: new HarmonyMethod(prefix));
        }

        /// <summary>
        /// Returns false to skip the original; the result is a deferred query, so the playable and
        /// disabled checks run when the caller enumerates it and use filterState as it is at that
        /// moment.
        /// </summary>
        private static bool PlayableFactionsPrefix(
            ref IEnumerable<Faction> __result)
        {
            var db = ContentDatabase.Instance();

            // Without a database the mode sees no playable factions at all.
            if (db == null)
            {
                __result = Enumerable.Empty<Faction>();
                return false;
            }

            __result = db
                .GetAllFactions()
                .Where(IsPlayableFactionCompat)
                .Where(f => !IsFactionDisabled(f));

            return false;
        }

        /// <summary>
        /// Only displayed factions qualify, and then either their entity name starts with
        /// "FACTION_" or IsModFactionCompat accepts them.
        /// </summary>
        private static bool IsPlayableFactionCompat(Faction faction)
        {
            if (faction == null ||
                faction.Entity == null ||
                !faction.m_displayFaction)
            {
                return false;
            }

            return faction.Entity.Name?.StartsWith("FACTION_") == true ||
                   IsModFactionCompat(faction);
        }

        /// <summary>
        /// Any mod id other than 0 and -1 counts, so -2 and positive ids pass while the ids the
        /// classifier treats as vanilla or undecided do not.
        /// </summary>
        private static bool IsModFactionCompat(Faction faction)
        {
            return faction != null &&
                   faction.Entity != null &&
                   faction.Entity.GUID.m_modID != 0 &&
                   faction.Entity.GUID.m_modID != -1;
        }

        /// <summary>
        /// Returns false for a null faction or entity, so such entries are never treated as
        /// disabled.
        /// </summary>
        private static bool IsFactionDisabled(Faction faction)
        {
            return faction != null &&
                   faction.Entity != null &&
                   filterState.DisabledFactionIds.Contains(IdToStringCompat(faction.Entity.GUID));
        }

        /// <summary>
        /// Always replaces the original and may return null when the level has no enemy units or
        /// the database is missing.
        /// </summary>
        private static bool PatchDominantFaction(
            TABSCampaignLevelAsset level,
            ref Faction __result)
        {
            __result = FindDominantFactionCompat(level);
            return false;
        }

        /// <summary>
        /// Gives each enemy unit on the BlueUnits side one faction, the lowest-index displayed
        /// playable faction or else the lowest-index displayed one, adds the unit's cost to that
        /// faction's total, and returns the faction with the highest total, ties going to the lower
        /// index.
        /// </summary>
        private static Faction FindDominantFactionCompat(TABSCampaignLevelAsset level)
        {
            if (level == null || level.Entity == null || level.BlueUnits == null)
                return null;

            var db = ContentDatabase.Instance();

            if (db == null)
                return null;

            // Totals use long so the sum of many unit costs cannot overflow before the comparison;
            // for example one faction with a single 300-cost unit loses to another with two
            // 200-cost units (400).
            var totals = new Dictionary<DatabaseID, long>();
            var factionsById = new Dictionary<DatabaseID, Faction>();

            foreach (var unit in level.BlueUnits)
            {
                if (unit == null ||
                    unit.m_unitBlueprint == null ||
                    unit.m_unitBlueprint.Entity == null)
                {
                    continue;
                }

                var factions = db.GetFactionsByUnit(
                    unit.m_unitBlueprint.Entity.GUID);

                if (factions == null)
                    continue;

                var faction =
                    factions
                    .Where(f =>
                        f != null &&
                        f.Entity != null &&
                        f.m_displayFaction)
                    .OrderBy(f => f.index)
                    .FirstOrDefault(IsPlayableFactionCompat);

                if (faction == null)
                {
                    faction =
                        factions
                        .Where(f =>
                            f != null &&
                            f.Entity != null &&
                            f.m_displayFaction)
                        .OrderBy(f => f.index)
                        .FirstOrDefault();
                }

                if (faction == null || faction.Entity == null)
                    continue;

                var guid = faction.Entity.GUID;
                // Both dictionaries are written for the same GUID in the same pass, so every
                // faction in factionsById has a total to look up at the end.
                factionsById[guid] = faction;

                totals.TryGetValue(guid, out long current);
                totals[guid] = current + unit.m_unitBlueprint.GetUnitCost(true);
            }

            return factionsById.Values
                .OrderByDescending(f => totals[f.Entity.GUID])
                .ThenBy(f => f.index)
                .FirstOrDefault();
        }

        /// <summary>
        /// Lets the original run (returns true) when the unit, its entity or the database is
        /// missing; otherwise skips it and returns the lowest-index enabled displayed faction,
        /// preferring playable ones, or null when the unit has no faction list.
        /// </summary>
        private static bool PatchPrimaryFactionForUnit(
            UnitBlueprint unit,
            ref Faction __result)
        {
            if (unit == null || unit.Entity == null)
                return true;

            var db = ContentDatabase.Instance();

            if (db == null)
                return true;

            var factions = db.GetFactionsByUnit(unit.Entity.GUID);

            if (factions == null)
            {
                __result = null;
                return false;
            }

            // Disabled factions are dropped before choosing, so a unit whose only factions are
            // disabled gets null as its primary faction.
            var ordered =
                factions
                .Where(f =>
                    f != null &&
                    f.Entity != null &&
                    f.m_displayFaction &&
                    !IsFactionDisabled(f))
                .OrderBy(f => f.index)
                .ToList();

            __result =
                ordered.FirstOrDefault(IsPlayableFactionCompat) ??
                ordered.FirstOrDefault();

            return false;
        }

        /// <summary>
        /// Replaces the original with a loader that sends the level's cached sprite if it has one;
        /// otherwise it first sends the question placeholder and then starts an async load whose
        /// sprite, if not null, is sent again, so a callback may be called twice.
        /// </summary>
        private static bool PatchLevelIconLoader(
            TABSCampaignLevelAsset level,
            ref Action<Action<Sprite>> __result)
        {
            __result = callback =>
            {
                if (callback == null)
                    return;

                Sprite sprite = null;

                if (level != null && level.Entity != null)
                    sprite = level.Entity.LevelCellSpriteIcon;

                if (sprite != null)
                {
                    callback(sprite);
                    return;
                }

                var question = GetQuestionSprite();
                if (question != null)
                    callback(question);

                if (level == null || level.Entity == null)
                    return;

                try
                {
                    // The async request runs only when there was no cached sprite, and a throwing
                    // request is logged after the placeholder has already been shown.
                    level.Entity.GetSpriteIconAsync(loaded =>
                    {
                        if (loaded != null)
                            callback(loaded);
                    });
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[CustomContentRoguelike] Could not load level icon: " + ex.Message);
                }
            };

            return false;
        }

        /// <summary>
        /// Reads a static QuestionSprite property by reflection and returns null when the type or
        /// property is absent, the value is not a Sprite, or the getter throws.
        /// </summary>
        private static Sprite GetQuestionSprite()
        {
            var type = AccessTools.TypeByName("RoguelikeMode.Roguelike.UI.GlyphBackdrop");
            if (type == null)
                return null;

            var property = AccessTools.Property(type, "QuestionSprite");
            if (property == null)
                return null;

            try
            {
                return property.GetValue(null, null) as Sprite;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Replaces the mode's level difficulty index builder with BuildDifficultyIndexPrefix,
        /// throwing when LevelPool or the method is missing.
        /// </summary>
        private static void PatchLevelPoolBuildDifficultyIndex(Harmony harmony)
        {
            var levelPoolType = AccessTools.TypeByName("RoguelikeMode.Roguelike.LevelPool");
            if (levelPoolType == null)
                throw new Exception("Could not find RoguelikeMode.Roguelike.LevelPool");

            var target = AccessTools.Method(levelPoolType, "BuildDifficultyIndex");
            if (target == null)
                throw new Exception("Could not find LevelPool.BuildDifficultyIndex");

            var prefix = AccessTools.Method(
                typeof(Plugin),
                nameof(BuildDifficultyIndexPrefix));

            harmony.Patch(target, prefix: new HarmonyMethod(prefix));
        }

        /// <summary>
        /// Looks the target up by type and method name, finds the prefix on Plugin by name and
        /// installs it; a missing type or target method throws and so stops Awake.
        /// </summary>
        private static void PatchPrefix(
            Harmony harmony,
            string typeName,
            string methodName,
            string prefixName)
        {
            var type = AccessTools.TypeByName(typeName);

            if (type == null)
                throw new Exception("Could not find type: " + typeName);

            var target = AccessTools.Method(type, methodName);

            if (target == null)
                throw new Exception("Could not find method: " + typeName + "." + methodName);

            var prefix = AccessTools.Method(typeof(Plugin), prefixName);

            harmony.Patch(target, prefix: new HarmonyMethod(prefix));
        }

        /// <summary>
        /// Same lookup as PatchPrefix but installs the method as a transpiler, which rewrites the
        /// target's IL once when the patch is applied.
        /// </summary>
        private static void PatchTranspiler(
            Harmony harmony,
            string typeName,
            string methodName,
            string transpilerName)
        {
            var type =
                AccessTools.TypeByName(typeName);

            if (type == null)
                throw new Exception("Could not find type: " + typeName);

            var target =
                AccessTools.Method(type, methodName);

            if (target == null)
                throw new Exception(
                    "Could not find method: " + typeName + "." + methodName);

            var transpiler =
                AccessTools.Method(
                    typeof(Plugin),
                    transpilerName);

            harmony.Patch(target, transpiler: new HarmonyMethod(transpiler));
        }

        /// <summary>
        /// Rewrites the first GetFactions call on LandfallContentDatabase into
        /// ContentDatabase.GetAllFactions, so roster lookups see user and mod factions too.
        /// </summary>
        private static IEnumerable<CodeInstruction>
            PatchGetUnitFromRosters(
            IEnumerable<CodeInstruction> instructions)
        {
            return ReplaceInstanceCall(
                instructions,
                typeof(LandfallContentDatabase),
                nameof(LandfallContentDatabase.GetFactions),
                typeof(ContentDatabase),
                nameof(ContentDatabase.GetAllFactions));
        }

        /// <summary>
        /// Always replaces the original; an unparsable id or a level not found in either list
        /// yields null.
        /// </summary>
        private static bool PatchGetLevel(
            string id,
            ref TABSCampaignLevelAsset __result)
        {
            __result = FindCampaignLevelCompat(id);
            return false;
        }

        /// <summary>
        /// Expects the "modID:ID" form made by IdToStringCompat and searches the built-in campaign
        /// levels before the user levels, so the first GUID match wins.
        /// </summary>
        private static TABSCampaignLevelAsset FindCampaignLevelCompat(string id)
        {
            if (!TryParseDatabaseIdCompat(
                    id,
                    out DatabaseID guid))
            {
                return null;
            }

            var db = ContentDatabase.Instance();

            if (db == null)
                return null;

            return
                FindLevelIn(db.GetAllLandfallCampaignLevels(), guid) ??
                FindLevelIn(db.GetUserCampaignLevels(), guid);
        }

        private static TABSCampaignLevelAsset FindLevelIn(
            IEnumerable<TABSCampaignLevelAsset> levels,
            DatabaseID guid)
        {
            if (levels == null)
                return null;

            foreach (var level in levels)
            {
                if (level != null &&
                    level.Entity != null &&
                    level.Entity.GUID == guid)
                {
                    return level;
                }
            }

            return null;
        }

        /// <summary>
        /// Inverse of IdToStringCompat: "-1:42" gives mod id -1 and entity id 42, while "42",
        /// "1:2:3" or "a:b" return false with a default id.
        /// </summary>
        private static bool TryParseDatabaseIdCompat(string id, out DatabaseID result)
        {
            result = default;

            if (string.IsNullOrEmpty(id))
                return false;

            var parts = id.Split(':');

            if (parts.Length != 2)
                return false;

            if (!int.TryParse(parts[0], out int modId))
                return false;

            if (!int.TryParse(parts[1], out int entityId))
                return false;

            result = new DatabaseID(modId, entityId);
            return true;
        }

        /// <summary>
        /// Lets the original run when the faction has a non-empty Units array; factions without one
        /// get units found by asking the database which factions each unit belongs to.
        /// </summary>
        private static bool PatchEligibleUnits(
            Faction faction,
            HashSet<DatabaseID> seen,
            ref IEnumerable<UnitBlueprint> __result)
        {
            if (faction != null && faction.Units != null && faction.Units.Length > 0)
                return true;

            __result = EnumerateFactionUnitsCompat(faction, seen);
            return false;
        }

        /// <summary>
        /// An iterator, so nothing runs until the caller enumerates it; units already in seen are
        /// skipped, each unit found for this faction is added to seen, and only units with non-zero
        /// cost are yielded, so a zero-cost unit is still marked as seen.
        /// </summary>
        private static IEnumerable<UnitBlueprint> EnumerateFactionUnitsCompat(Faction faction, HashSet<DatabaseID> seen)
        {
            if (faction == null || faction.Entity == null)
                yield break;

            var db = ContentDatabase.Instance();
            if (db == null)
                yield break;

            DatabaseID factionId = faction.Entity.GUID;
            var all = db.GetAllUnitBlueprints();
            if (all == null)
                yield break;

            foreach (var unit in all)
            {
                if (unit == null || unit.Entity == null)
                    continue;

                DatabaseID unitId = unit.Entity.GUID;
                // A null seen set turns off the de-duplication instead of failing.
                if (seen != null && seen.Contains(unitId))
                    continue;

                var factions = db.GetFactionsByUnit(unitId);
                if (factions == null)
                    continue;

                // Membership is decided by comparing faction GUIDs, not object references.
                bool belongs = false;
                foreach (var candidate in factions)
                {
                    if (candidate != null && candidate.Entity != null && candidate.Entity.GUID == factionId)
                    {
                        belongs = true;
                        break;
                    }
                }

                if (!belongs)
                    continue;

                if (seen != null)
                    seen.Add(unitId);

                if (unit.GetUnitCost(true) != 0)
                    yield return unit;
            }
        }

        /// <summary>
        /// Rebuilds the LevelPool static fields rankedLevels, difficultyTiers and entryByLevel from
        /// every campaign level with enemy units that is not excluded by disabled campaigns; it
        /// returns false on every normal path, and a null database leaves the fields as they were.
        /// </summary>
        private static bool BuildDifficultyIndexPrefix()
        {
            var levelPoolType =
                AccessTools.TypeByName(
                    "RoguelikeMode.Roguelike.LevelPool");

            if (levelPoolType == null)
                throw new Exception(
                    "Could not find RoguelikeMode.Roguelike.LevelPool");

            var db = ContentDatabase.Instance();

            if (db == null)
                return false;

            var allLevels =
                new List<TABSCampaignLevelAsset>();

            var seen =
                new HashSet<DatabaseID>();

            // Built-in levels are added before user levels, so when both hold the same GUID the
            // built-in copy is kept.
            AddLevels(
                db.GetAllLandfallCampaignLevels(),
                allLevels,
                seen);

            AddLevels(
                db.GetUserCampaignLevels(),
                allLevels,
                seen);

            // The membership index is built once, so the campaign check for each level is a
            // dictionary lookup.
            var campaignMembership =
                BuildCampaignMembershipIndex(db);

            var validLevels =
                new List<LevelPool.LevelDifficultyEntry>();

            int skippedEmpty = 0;
            int skippedCampaign = 0;

            foreach (var level in allLevels)
            {
                if (level == null ||
                    level.Entity == null)
                {
                    continue;
                }

                // Levels with no enemy units are counted separately so the summary reports why
                // they were dropped.
                if (!HasEnemyArmy(level))
                {
                    skippedEmpty++;
                    continue;
                }

                if (IsLevelExcludedByCampaignFilter(
                        level.Entity.GUID,
                        campaignMembership))
                {
                    skippedCampaign++;
                    continue;
                }

                validLevels.Add(
                    new LevelPool.LevelDifficultyEntry
                    {
                        Level = level,
                        Budget = level.m_budget,
                        ArmyValue = ComputeArmyValueCompat(level)
                    });
            }

            // Budget and army value are ranked independently with 1-based average ranks; budgets
            // [100, 200, 200] give ranks [1, 2.5, 2.5].
            var budgetRanks =
                AverageRanks(
                    validLevels
                        .Select(e => e.Budget)
                        .ToArray());

            var armyRanks =
                AverageRanks(
                    validLevels
                        .Select(e => e.ArmyValue)
                        .ToArray());

            for (int i = 0; i < validLevels.Count; i++)
            {
                // The score is the mean of the two ranks, so a level ranked 1 by budget and 3 by
                // army value scores 2.
                validLevels[i].Score =
                    (budgetRanks[i] + armyRanks[i]) /
                    2F;
            }

            // Scores are multiples of 0.25, so scaling by 1000 and rounding turns them into exact
            // integers AverageRanks can compare; 2.5 becomes 2500.
            var scoreRanks =
                AverageRanks(
                    validLevels
                        .Select(e =>
                            Mathf.RoundToInt(
                                e.Score * 1000F))
                        .ToArray());

            for (int i = 0; i < validLevels.Count; i++)
            {
                // Maps score rank into 0 to 100 as (rank - 1) / (count - 1) * 100; with 5 levels a
                // rank of 3 gives 50, and a single level gets 0 instead of a division by zero.
                validLevels[i].DifficultyPercent =
                    validLevels.Count <= 1
                        ? 0
                        : Mathf.RoundToInt(
                            ((scoreRanks[i] - 1F) /
                             (validLevels.Count - 1)) *
                            100F);
            }

            // Ties in score are broken by entity name so the order stays stable between rebuilds.
            var ranked =
                validLevels
                    .OrderBy(e => e.Score)
                    .ThenBy(e => e.Level.Entity.Name)
                    .ToList();

            var tiers =
                new List<
                    List<
                        LevelPool.LevelDifficultyEntry>>();

            var byLevel =
                new Dictionary<
                    DatabaseID,
                    LevelPool.LevelDifficultyEntry>();

            List<LevelPool.LevelDifficultyEntry> current = null;

            // A new tier starts whenever a score differs from the first score of the current tier
            // by more than 0.001; since scores step by 0.25, levels share a tier only when their
            // scores are equal.
            foreach (var entry in ranked)
            {
                if (current == null ||
                    Math.Abs(
                        current[0].Score -
                        entry.Score) > 0.001F)
                {
                    current =
                        new List<
                            LevelPool.LevelDifficultyEntry>();

                    tiers.Add(current);
                }

                entry.Tier = tiers.Count - 1;
                current.Add(entry);
                // Each entry is indexed by level GUID so the mode can find a level's tier and
                // percent directly.
                byLevel[entry.Level.Entity.GUID] = entry;
            }

            // Fields are written by reflection and the null-conditional skips any field that does
            // not exist without raising an error.
            AccessTools
                .Field(levelPoolType, "rankedLevels")
                ?.SetValue(null, ranked);

            AccessTools
                .Field(levelPoolType, "difficultyTiers")
                ?.SetValue(null, tiers);

            AccessTools
                .Field(levelPoolType, "entryByLevel")
                ?.SetValue(null, byLevel);

            var summary = "Built Roguelike level index: " +
                          ranked.Count +
                          " levels (available content), skipped " +
                          skippedEmpty +
                          " empty levels and " +
                          skippedCampaign +
                          " levels from disabled campaigns.";

            // The summary is logged only when its text changes, so repeated rebuilds with the same
            // content stay quiet.
            if (!string.Equals(lastLevelIndexSummary, summary, StringComparison.Ordinal))
            {
                LoggerStatic(summary);
                lastLevelIndexSummary = summary;
            }

            return false;
        }

        /// <summary>
        /// Maps each level GUID to the campaigns that contain it, each campaign at most once per
        /// level.
        /// </summary>
        private static Dictionary<DatabaseID, List<DatabaseID>> BuildCampaignMembershipIndex(ContentDatabase db)
        {
            var membership = new Dictionary<DatabaseID, List<DatabaseID>>();
            var campaigns = GetCampaignInfos(db);

            foreach (var campaign in campaigns)
            {
                foreach (var levelId in campaign.LevelIds)
                {
                    List<DatabaseID> levelCampaigns;
                    if (!membership.TryGetValue(levelId, out levelCampaigns))
                    {
                        levelCampaigns = new List<DatabaseID>();
                        membership.Add(levelId, levelCampaigns);
                    }

                    if (!levelCampaigns.Contains(campaign.Id))
                        levelCampaigns.Add(campaign.Id);
                }
            }

            return membership;
        }

        /// <summary>
        /// A level is excluded only when it belongs to at least one campaign and every one of them
        /// is disabled; a level in campaigns A and B with only A disabled is kept, and a level in
        /// no campaign is kept.
        /// </summary>
        private static bool IsLevelExcludedByCampaignFilter(
            DatabaseID levelId,
            Dictionary<DatabaseID, List<DatabaseID>> membership)
        {
            List<DatabaseID> campaigns;
            if (!membership.TryGetValue(levelId, out campaigns) || campaigns.Count == 0)
                return false;

            foreach (var campaignId in campaigns)
            {
                if (!filterState.DisabledCampaignIds.Contains(IdToStringCompat(campaignId)))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Merges the results of GetAllCampaigns and GetUserCampaigns by campaign GUID, so a
        /// campaign reported by both appears once with the union of both level lists.
        /// </summary>
        private static IEnumerable<CampaignInfo> GetCampaignInfos(ContentDatabase db)
        {
            var result = new Dictionary<DatabaseID, CampaignInfo>();

            foreach (var campaignObject in EnumerateDatabaseMethod(db, "GetAllCampaigns"))
                AddCampaignInfo(result, campaignObject);

            foreach (var campaignObject in EnumerateDatabaseMethod(db, "GetUserCampaigns"))
                AddCampaignInfo(result, campaignObject);

            return result.Values;
        }

        /// <summary>
        /// An iterator: the method is looked up on the runtime type and invoked only when
        /// enumeration starts, and a missing method, an exception from the call or a non-enumerable
        /// result each give an empty sequence; null items are left out.
        /// </summary>
        private static IEnumerable<object> EnumerateDatabaseMethod(ContentDatabase db, string methodName)
        {
            var method = AccessTools.Method(db.GetType(), methodName);
            if (method == null)
                yield break;

            object raw;
            try
            {
                raw = method.Invoke(db, null);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[CustomContentRoguelike] Could not read " + methodName + ": " + ex.Message);
                yield break;
            }

            var enumerable = raw as IEnumerable;
            if (enumerable == null)
                yield break;

            foreach (var item in enumerable)
            {
                if (item != null)
                    yield return item;
            }
        }

        /// <summary>
        /// The first object seen for a GUID supplies the name, the last one becomes RawObject, and
        /// the level ids of all of them are merged without duplicates.
        /// </summary>
        private static void AddCampaignInfo(
            Dictionary<DatabaseID, CampaignInfo> result,
            object campaignObject)
        {
            if (campaignObject == null)
                return;

            DatabaseID id;
            if (!TryGetDatabaseId(campaignObject, out id))
                return;

            CampaignInfo info;
            if (!result.TryGetValue(id, out info))
            {
                info = new CampaignInfo
                {
                    Id = id,
                    Name = GetDisplayName(campaignObject),
                    RawObject = campaignObject
                };

                result.Add(id, info);
            }

            info.RawObject = campaignObject;

            // LevelsInCampaign is read by reflection; when it is missing or not enumerable the
            // campaign is kept with whatever level ids it already had.
            var levels = GetMemberValue(campaignObject, "LevelsInCampaign") as IEnumerable;
            if (levels == null)
                return;

            foreach (var level in levels)
            {
                DatabaseID levelId;
                if (level != null && TryGetDatabaseId(level, out levelId) && !info.LevelIds.Contains(levelId))
                    info.LevelIds.Add(levelId);
            }
        }

        /// <summary>
        /// Reads value.Entity.GUID by reflection; a missing Entity makes the second lookup return
        /// null, so the method returns false instead of throwing.
        /// </summary>
        private static bool TryGetDatabaseId(object value, out DatabaseID id)
        {
            id = default;

            if (value == null)
                return false;

            var entity = GetMemberValue(value, "Entity");
            var guid = GetMemberValue(entity, "GUID");

            if (guid is DatabaseID databaseId)
            {
                id = databaseId;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tries an instance property first and then an instance field, public or not, matching the
        /// exact name; null is returned for a null object or a missing member, while an exception
        /// from a getter reaches the caller.
        /// </summary>
        private static object GetMemberValue(object value, string memberName)
        {
            if (value == null)
                return null;

            var type = value.GetType();
            var property = type.GetProperty(
                memberName,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

            if (property != null)
                return property.GetValue(value, null);

            var field = type.GetField(
                memberName,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

            return field == null ? null : field.GetValue(value);
        }

        /// <summary>
        /// Prefers a non-empty Unity object name, then a non-empty Entity.Name string, then the
        /// runtime type name, and returns "&lt;unknown&gt;" for null.
        /// </summary>
        private static string GetDisplayName(object value)
        {
            if (value == null)
                return "<unknown>";

            UnityEngine.Object unityObject = value as UnityEngine.Object;
            if (unityObject != null && !string.IsNullOrEmpty(unityObject.name))
                return unityObject.name;

            object entity = GetMemberValue(value, "Entity");
            object name = GetMemberValue(entity, "Name");
            if (name is string && !string.IsNullOrEmpty((string)name))
                return (string)name;

            return value.GetType().Name;
        }

        /// <summary>
        /// For mod id -1 and id 42 the result is "-1:42"; this string is the key stored in the
        /// saved filter state.
        /// </summary>
        private static string IdToStringCompat(DatabaseID id)
        {
            return id.m_modID + ":" + id.m_ID;
        }

        /// <summary>
        /// Adds levels in source order, skipping null levels, levels without entity and GUIDs
        /// already in seen, whose Add returns false for repeats.
        /// </summary>
        private static void AddLevels(
            IEnumerable<TABSCampaignLevelAsset> source,
            List<TABSCampaignLevelAsset> destination,
            HashSet<DatabaseID> seen)
        {
            if (source == null)
                return;

            foreach (var level in source)
            {
                if (level == null ||
                    level.Entity == null ||
                    !seen.Add(level.Entity.GUID))
                {
                    continue;
                }

                destination.Add(level);
            }
        }

        /// <summary>
        /// True as soon as one BlueUnits entry has a blueprint, the same side counted as enemy by
        /// ArmyCostCompat.
        /// </summary>
        private static bool HasEnemyArmy(TABSCampaignLevelAsset level)
        {
            if (level == null || level.BlueUnits == null)
                return false;

            foreach (var layoutUnit in level.BlueUnits)
            {
                if (layoutUnit != null &&
                    layoutUnit.m_unitBlueprint != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Enemy cost minus half the player-side cost, never below zero; blue 1000 and red 500 give
        /// 1000 - 250 = 750, red 501 gives 750 too because of integer division, and red 3000 gives
        /// 0.
        /// </summary>
        private static int ComputeArmyValueCompat(
            TABSCampaignLevelAsset level)
        {
            return Mathf.Max(
                0,
                ArmyCostCompat(level, true) -
                (ArmyCostCompat(level, false) / 2)
            );
        }

        /// <summary>
        /// true reads BlueUnits and false reads RedUnits; costs are summed as long and cast to int
        /// at the end.
        /// </summary>
        private static int ArmyCostCompat(
            TABSCampaignLevelAsset level,
            bool enemy)
        {
            var units =
                enemy
                    ? level.BlueUnits
                    : level.RedUnits;

            if (units == null)
                return 0;

            long cost = 0;

            foreach (var layoutUnit in units)
            {
                if (layoutUnit != null &&
                    layoutUnit.m_unitBlueprint != null)
                {
                    cost +=
                        layoutUnit
                            .m_unitBlueprint
                            .GetUnitCost(true);
                }
            }

            return (int)cost;
        }

        /// <summary>
        /// Returns 1-based ranks in input order, giving tied values the mean of the positions they
        /// occupy; [30, 10, 30] sorts to indexes [1, 0, 2], so 10 gets rank 1 and both 30s get (1 +
        /// 2) / 2 + 1 = 2.5. An empty array gives an empty result.
        /// </summary>
        private static float[] AverageRanks(int[] values)
        {
            var order =
                Enumerable
                    .Range(0, values.Length)
                    .OrderBy(i => values[i])
                    .ToArray();

            var result = new float[values.Length];

            int start = 0;

            while (start < order.Length)
            {
                int end = start;

                while (
                    end + 1 < order.Length &&
                    values[order[end + 1]] == values[order[start]])
                {
                    end++;
                }

                // start and end are 0-based positions in the sorted order, so adding 1 turns their
                // midpoint into a 1-based rank.
                float average =
                    ((start + end) / 2F) + 1F;

                for (int i = start; i <= end; i++)
                    result[order[i]] = average;

                start = end + 1;
            }

            return result;
        }

        /// <summary>
        /// Every message gets the same prefix, so the plugin's lines can be filtered out of the
        /// Unity log.
        /// </summary>
        private static void LoggerStatic(string message)
        {
            Debug.Log("[CustomContentRoguelike] " + message);
        }

        /// <summary>
        /// The declaration order is also the sort order FilterEntries uses, placing Vanilla rows
        /// first and Custom rows last.
        /// </summary>
        private enum ContentSource
        {
            Vanilla,
            Mod,
            Custom
        }
        
        /// <summary>
        /// The object written to and read from FilterStatePath; the sets may come back null from
        /// the file, which LoadFilterState repairs.
        /// </summary>
        [Serializable]
        private sealed class FilterState
        {
            public HashSet<string> DisabledFactionIds
                = new HashSet<string>();

            public HashSet<string> DisabledCampaignIds
                = new HashSet<string>();
        }
        
        /// <summary>
        /// One row of the filter window: the "modID:ID" key, display name, classified source and
        /// whether the id is currently in a disabled set.
        /// </summary>
        private sealed class FilterEntry
        {
            public string Id;
            public string Name;
            public ContentSource Source;
            public bool Disabled;
        }
        
        /// <summary>
        /// Campaign data merged by GetCampaignInfos: GUID, display name, the last raw database
        /// object seen and the GUIDs of the levels it contains.
        /// </summary>
        private sealed class CampaignInfo
        {
            public DatabaseID Id;
            public string Name;
            public object RawObject;
            public List<DatabaseID> LevelIds =
                new List<DatabaseID>();
        }

        /// <summary>
        /// Finds the first call to the old method, removes a directly preceding
        /// ContentDatabase.get_LandfallContentDatabase call so the ContentDatabase instance left on
        /// the stack becomes the receiver, and turns the call into a direct Call of the new method;
        /// it throws if either method or the call site is not found.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReplaceInstanceCall(
            IEnumerable<CodeInstruction> source,
            Type oldOwner,
            string oldMethodName,
            Type newOwner,
            string newMethodName)
        {
            var instructions =
                source.ToList();

            var oldMethod =
                AccessTools.Method(
                    oldOwner,
                    oldMethodName);

            var newMethod =
                AccessTools.Method(
                    newOwner,
                    newMethodName);

            if (oldMethod == null)
            {
                throw new Exception(
                    "Old method not found: " +
                    oldOwner.FullName + "." +
                    oldMethodName);
            }

            if (newMethod == null)
            {
                throw new Exception(
                    "New method not found: " +
                    newOwner.FullName + "." +
                    newMethodName);
            }

            bool replaced = false;

            for (int i = 0; i < instructions.Count; i++)
            {
                // Only the first matching call is rewritten, because the loop breaks after it.
                if (instructions[i].Calls(oldMethod))
                {
                    if (i > 0)
                    {
                        var previous =
                            instructions[i - 1]
                                .operand as MethodInfo;

                        if (previous != null &&
                            previous.Name ==
                                "get_LandfallContentDatabase" &&
                            previous.DeclaringType ==
                                typeof(ContentDatabase))
                        {
                            // With the getter gone, the stack at the call holds the
                            // ContentDatabase the getter would have consumed, which is the
                            // instance GetAllFactions needs.
                            instructions.RemoveAt(i - 1);
                            i--;
                        }
                    }

                    // Call is used in place of Callvirt, so the new method is invoked without
                    // virtual dispatch.
                    instructions[i].opcode =
                        OpCodes.Call;

                    instructions[i].operand =
                        newMethod;

                    replaced = true;
                    break;
                }
            }

            if (!replaced)
            {
                throw new Exception(
                    "Could not find call " +
                    oldOwner.FullName + "." +
                    oldMethodName +
                    " in target method.");
            }

            return instructions;
        }
    }
}
