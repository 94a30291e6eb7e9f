/*
 * Extends a roguelike game mode so its faction, unit, level and campaign lookups draw on the full
 * content database, including mod and user content, and lets the player disable factions or
 * campaigns. Awake loads the saved disabled-ID sets, binds the menu hotkey and installs each
 * Harmony prefix or transpiler on its own, so one missing target does not stop the rest. The
 * static filterState is the shared state: patched lookups read it on every call, the IMGUI window
 * edits it, and it is written to disk when the window closes and when the plugin is destroyed.
 * Many game members are reached by reflection with runtime presence checks, so an absent member
 * gives an empty or null result instead of an exception.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using RoguelikeMode.Roguelike;
using RoguelikeMode.Roguelike.UI;
using UnityEngine;
using DM;

namespace CustomContentRoguelike
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("nornerix.tabs.roguelikemode", BepInDependency.DependencyFlags.HardDependency)]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake, so every patch this plugin installs is
        /// grouped under this string.
        /// </summary>
        public const string PluginGuid = "customcontent.roguelike.compat";
        public const string PluginName = "RoguelikeMode Custom Content Compatibility";
        public const string PluginVersion = "0.4.0";
        /// <summary>
        /// Passed to GUI.Window on every OnGUI call so that IMGUI treats the window drawn each
        /// frame as the same window.
        /// </summary>
        private const int FilterWindowId = 173920;
        private const float FilterWindowWidth = 760f;
        private const float FilterWindowHeight = 620f;

        /// <summary>
        /// Bound in Awake; Update checks for null because the field is only assigned there.
        /// </summary>
        private static ConfigEntry<KeyCode> filterMenuKey;
        /// <summary>
        /// The styles and textures below are created once by EnsureGuiStyles on the first draw and
        /// released by DestroyGuiResources. A null filterWindowStyle doubles as the "not built yet"
        /// flag.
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
        private static GUIStyle[] filterTabStyles;
        /// <summary>
        /// Each texture is created with HideAndDontSave, so scene unloads do not free it;
        /// DestroyGuiResources must destroy it explicitly.
        /// </summary>
        private static Texture2D filterWindowBackground;
        private static Texture2D filterPanelBackground;
        private static Texture2D filterButtonBackground;
        private static Texture2D filterButtonHoverBackground;
        private static Texture2D filterButtonActiveBackground;
        private static Texture2D filterFieldBackground;
        /// <summary>
        /// Kept apart from the BepInEx .cfg file that holds the hotkey, because this file uses its
        /// own line format (see LoadFilterState).
        /// </summary>
        private static readonly string FilterStatePath = Path.Combine(Paths.ConfigPath, "CustomContentRoguelike.filters.txt");
        /// <summary>
        /// Shared between the Harmony prefixes, which read it whenever the game queries factions,
        /// units or levels, and the filter window, which edits it. LoadFilterState replaces the
        /// whole object instead of clearing it.
        /// </summary>
        private static FilterState filterState = new FilterState();
        private static bool filterMenuOpen;
        /// <summary>
        /// 0 selects the faction tab; any other value is read as the campaign tab by EnsureEntries,
        /// SetEntryDisabled and GetDisabledCountLabel.
        /// </summary>
        private static int filterTab;
        /// <summary>
        /// searchText and the three show flags are read by FilterEntries each time the entry list
        /// is rebuilt.
        /// </summary>
        private static Vector2 contentScroll;
        private static string searchText = string.Empty;
        private static bool showVanilla = true;
        private static bool showMod = true;
        private static bool showCustom = true;
        /// <summary>
        /// Rebuilt only when entriesDirty is true, so database enumeration and reflection run once
        /// per change and not once per GUI event.
        /// </summary>
        private static List<FilterEntry> cachedEntries = new List<FilterEntry>();
        private static bool entriesDirty = true;
        /// <summary>
        /// Holds the last logged level-index summary so that rebuilding an identical index does not
        /// log the same line again.
        /// </summary>
        private static string lastLevelIndexSummary;
        /// <summary>
        /// LoadFilterState requires the file's first line to equal this string exactly (ordinal),
        /// and SaveFilterState always writes it first.
        /// </summary>
        private const string FilterStateHeader = "CCRFILTERS\t1";
        /// <summary>
        /// Applied twice: a file larger than this is ignored on load, and save is abandoned if the
        /// encoded output would exceed it.
        /// </summary>
        private const int MaxFilterStateBytes = 1024 * 1024;
        /// <summary>
        /// Caps accepted lines on load; on save the same number is compared against the line count,
        /// which includes the header.
        /// </summary>
        private const int MaxFilterEntries = 10000;
        /// <summary>
        /// IDs longer than this, blank, or containing CR or LF are dropped on both load and save,
        /// so whatever is written can be read back.
        /// </summary>
        private const int MaxFilterIdLength = 512;

        /// <summary>
        /// Declaration order matters: FilterEntries sorts by this enum, so vanilla entries come
        /// first, then mod, then custom.
        /// </summary>
        private enum ContentSource
        {
            Vanilla,
            Mod,
            Custom
        }

        [Serializable]
        private sealed class FilterState
        {
            /// <summary>
            /// Entries are strings in "modID:ID" form as produced by IdToStringCompat, so they
            /// match only ids formatted the same way.
            /// </summary>
            public HashSet<string> DisabledFactionIds = new HashSet<string>();
            public HashSet<string> DisabledCampaignIds = new HashSet<string>();
        }

        /// <summary>
        /// A snapshot row for the filter list; Disabled is copied from filterState when the list is
        /// built and is only refreshed when the list is rebuilt.
        /// </summary>
        private sealed class FilterEntry
        {
            public string Id;
            public string Name;
            public ContentSource Source;
            public bool Disabled;
        }

        /// <summary>
        /// Campaign data merged from several database calls. RawObject keeps the last raw campaign
        /// seen so GetCampaignContentSource can probe its members by reflection.
        /// </summary>
        private sealed class CampaignInfo
        {
            public DatabaseID Id;
            public string Name;
            public List<DatabaseID> LevelIds = new List<DatabaseID>();
            public object RawObject;
        }

        private void Awake()
        {
            // Loaded before any patch is applied so that the prefixes see the saved disabled sets
            // from their first call.
            LoadFilterState();
            filterMenuKey = Config.Bind(
                "Content Filter",
                "Menu Key",
                KeyCode.F8,
                "Keyboard key used to open the Roguelike Content Filter. Set to None to disable the hotkey.");

            var harmony = new Harmony(PluginGuid);

            // Each feature is wrapped on its own; if one target type or method is absent, the
            // exception is logged and the remaining patches are still tried.
            TryPatch("PlayableFactions", () => PatchPlayableFactions(harmony));
            // Unlike the others, this one is a transpiler: it rewrites one call inside the method
            // body instead of replacing the whole method.
            TryPatch("GetUnitFromRosters", () => PatchTranspiler(harmony,
                "RoguelikeMode.Roguelike.CardPools",
                "GetUnitFromRosters",
                nameof(PatchGetUnitFromRosters)));
            TryPatch("GetLevel", () => PatchPrefix(harmony,
                "RoguelikeMode.Roguelike.CardPools",
                "GetLevel",
                nameof(PatchGetLevel)));
            TryPatch("EligibleUnits", () => PatchPrefix(harmony,
                "RoguelikeMode.Roguelike.CardPools",
                "EligibleUnits",
                nameof(PatchEligibleUnits)));
            TryPatch("PrimaryFactionForUnit", () => PatchPrefix(harmony,
                "RoguelikeMode.Roguelike.FactionLookup",
                "PrimaryFactionForUnit",
                nameof(PatchPrimaryFactionForUnit)));
            // DominantFaction, the faction IconLoader and BuildDifficultyIndex use dedicated
            // helpers because they select a specific overload or use a different prefix lookup
            // from the generic PatchPrefix.
            TryPatch("DominantFaction", () => PatchDominantFactionMethod(harmony));
            TryPatch("LevelIconLoader", () => PatchPrefix(harmony,
                "RoguelikeMode.Roguelike.CardChoices",
                "LevelIconLoader",
                nameof(PatchLevelIconLoader)));
            TryPatch("FactionIconLoader", () => PatchFactionIconLoader(harmony));
            TryPatch("BuildDifficultyIndex", () => PatchLevelPoolBuildDifficultyIndex(harmony));

            LoggerStatic($"{PluginName} {PluginVersion} loaded.");
            LoggerStatic($"Content filter menu key: {filterMenuKey.Value}.");
        }

        /// <summary>
        /// Runs one patch step. Success is logged through the static logger; failure logs only the
        /// innermost exception through the instance Logger and is not rethrown, so Awake continues.
        /// </summary>
        private void TryPatch(string feature, Action patchAction)
        {
            try
            {
                patchAction();
                LoggerStatic($"Compatibility patch applied: {feature}.");
            }
            catch (Exception e)
            {
                Logger.LogWarning($"Compatibility patch '{feature}' failed; the content filter menu will remain available. {e.GetBaseException()}");
            }
        }

        private void Update()
        {
            // KeyCode.None disables the hotkey; Input.GetKeyDown is true only on the frame the key
            // goes down, so holding it toggles once.
            if (filterMenuKey != null && filterMenuKey.Value != KeyCode.None && Input.GetKeyDown(filterMenuKey.Value))
            {
                filterMenuOpen = !filterMenuOpen;
                // Marked dirty on every toggle so that opening the window rebuilds the list from
                // current database content and filter state.
                entriesDirty = true;
                if (!filterMenuOpen)
                {
                    // Persists only when the window closes. Edits made while it is open stay in
                    // memory until then or until OnDestroy.
                    SaveFilterState();
                }
            }
        }

        private void OnDestroy()
        {
            // Saves regardless of whether the menu is open, so edits made just before shutdown are
            // kept.
            SaveFilterState();
            DestroyGuiResources();
        }

        /// <summary>
        /// Frees the textures and the skin copy, then nulls every style. Because filterWindowStyle
        /// becomes null, EnsureGuiStyles would rebuild everything if the window were drawn again.
        /// </summary>
        private static void DestroyGuiResources()
        {
            DestroyTexture(filterWindowBackground);
            DestroyTexture(filterPanelBackground);
            DestroyTexture(filterButtonBackground);
            DestroyTexture(filterButtonHoverBackground);
            DestroyTexture(filterButtonActiveBackground);
            DestroyTexture(filterFieldBackground);
            filterWindowBackground = null;
            filterPanelBackground = null;
            filterButtonBackground = null;
            filterButtonHoverBackground = null;
            filterButtonActiveBackground = null;
            filterFieldBackground = null;

            if (filterGuiSkin != null)
            {
                // The skin is a copy made with Instantiate in EnsureGuiStyles, so it is a separate
                // object that needs its own Destroy.
                UnityEngine.Object.Destroy(filterGuiSkin);
                filterGuiSkin = null;
            }

            filterWindowStyle = null;
            filterTitleStyle = null;
            filterPanelStyle = null;
            filterLabelStyle = null;
            filterSmallLabelStyle = null;
            filterButtonStyle = null;
            filterTextFieldStyle = null;
            filterCheckboxStyle = null;
            filterVerticalScrollbarStyle = null;
            filterVerticalScrollbarThumbStyle = null;
            filterHorizontalScrollbarStyle = null;
            filterHorizontalScrollbarThumbStyle = null;
            filterScrollViewStyle = null;
            filterTabStyles = null;
        }

        private static void DestroyTexture(Texture2D texture)
        {
            if (texture != null)
            {
                UnityEngine.Object.Destroy(texture);
            }
        }

        /// <summary>
        /// Draws nothing while the menu is closed, which also means no styles are built until the
        /// window is first opened.
        /// </summary>
        private void OnGUI()
        {
            if (!filterMenuOpen) return;
            // Has to run inside OnGUI: Unity only allows access to GUI.skin during OnGUI, and the
            // styles are copied from it.
            EnsureGuiStyles();
            // The active skin is global IMGUI state; it is swapped for this window and restored in
            // finally so other OnGUI code keeps its own skin even if drawing throws.
            GUISkin oldSkin = GUI.skin;
            try
            {
                GUI.skin = filterGuiSkin;
                // Centred every frame from the current screen size, so the window follows
                // resolution changes and cannot be dragged to a new position.
                GUI.Window(
                    FilterWindowId,
                    new Rect((Screen.width - FilterWindowWidth) / 2f, (Screen.height - FilterWindowHeight) / 2f, FilterWindowWidth, FilterWindowHeight),
                    DrawFilterWindow,
                    string.Empty,
                    filterWindowStyle);
            }
            finally
            {
                GUI.skin = oldSkin;
            }
        }

        /// <summary>
        /// Builds every style once, guarded by filterWindowStyle. Each style starts as a copy of a
        /// default skin style and is then given flat one-colour backgrounds and zero borders.
        /// </summary>
        private static void EnsureGuiStyles()
        {
            if (filterWindowStyle != null) return;
            filterWindowBackground = MakeGuiTexture(new Color(0.035f, 0.04f, 0.05f, 0.99f));
            filterPanelBackground = MakeGuiTexture(new Color(0.09f, 0.10f, 0.12f, 1f));
            filterButtonBackground = MakeGuiTexture(new Color(0.15f, 0.17f, 0.20f, 1f));
            filterButtonHoverBackground = MakeGuiTexture(new Color(0.40f, 0.62f, 0.16f, 1f));
            filterButtonActiveBackground = MakeGuiTexture(new Color(0.62f, 0.88f, 0.28f, 1f));
            filterFieldBackground = MakeGuiTexture(new Color(0.06f, 0.07f, 0.085f, 1f));

            // SetStyleState puts the same texture and colour on all eight states, so the window
            // looks identical when focused or not.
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
            filterTitleStyle.fixedHeight = 34f;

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

            // Copied from filterLabelStyle, so it keeps word wrap and white hover text and only
            // changes size and normal colour.
            filterSmallLabelStyle = new GUIStyle(filterLabelStyle);
            filterSmallLabelStyle.fontSize = 12;
            filterSmallLabelStyle.fontStyle = FontStyle.Bold;
            filterSmallLabelStyle.normal.textColor = new Color(0.78f, 0.82f, 0.86f, 1f);

            // Hover, pressed and "on" states use brighter textures with black text, so a
            // toggled-on button stays highlighted.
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

            // Tab styles: the array holds the unselected style at index 0 and the selected style
            // at index 1; the selected style keeps its bright background in every state.
            GUIStyle inactiveTabStyle = new GUIStyle(filterButtonStyle);
            SetStyleState(inactiveTabStyle, filterButtonBackground, Color.white);
            inactiveTabStyle.hover.background = filterButtonHoverBackground;
            inactiveTabStyle.active.background = filterButtonHoverBackground;

            GUIStyle activeTabStyle = new GUIStyle(filterButtonStyle);
            SetStyleState(activeTabStyle, filterButtonActiveBackground, Color.black);
            activeTabStyle.hover.background = filterButtonActiveBackground;
            activeTabStyle.hover.textColor = Color.black;
            activeTabStyle.active.background = filterButtonActiveBackground;
            activeTabStyle.active.textColor = Color.black;
            filterTabStyles = new GUIStyle[] { inactiveTabStyle, activeTabStyle };

            filterVerticalScrollbarStyle = new GUIStyle(GUI.skin.verticalScrollbar);
            SetStyleState(filterVerticalScrollbarStyle, filterButtonBackground, Color.white);
            filterVerticalScrollbarStyle.fixedWidth = 14f;
            filterVerticalScrollbarStyle.padding = new RectOffset(0, 0, 0, 0);
            filterVerticalScrollbarStyle.border = new RectOffset(0, 0, 0, 0);

            filterVerticalScrollbarThumbStyle = new GUIStyle(GUI.skin.verticalScrollbarThumb);
            SetStyleState(filterVerticalScrollbarThumbStyle, filterButtonHoverBackground, Color.white);
            filterVerticalScrollbarThumbStyle.border = new RectOffset(0, 0, 0, 0);
            filterVerticalScrollbarThumbStyle.margin = new RectOffset(0, 0, 0, 0);

            filterHorizontalScrollbarStyle = new GUIStyle(GUI.skin.horizontalScrollbar);
            SetStyleState(filterHorizontalScrollbarStyle, filterButtonBackground, Color.white);
            filterHorizontalScrollbarStyle.fixedHeight = 14f;
            filterHorizontalScrollbarStyle.padding = new RectOffset(0, 0, 0, 0);
            filterHorizontalScrollbarStyle.border = new RectOffset(0, 0, 0, 0);

            filterHorizontalScrollbarThumbStyle = new GUIStyle(GUI.skin.horizontalScrollbarThumb);
            SetStyleState(filterHorizontalScrollbarThumbStyle, filterButtonHoverBackground, Color.white);
            filterHorizontalScrollbarThumbStyle.border = new RectOffset(0, 0, 0, 0);
            filterHorizontalScrollbarThumbStyle.margin = new RectOffset(0, 0, 0, 0);

            // Scrollbar thumbs are read from the active skin instead of being passed per call, so
            // they are set on a copy of the skin; Instantiate leaves the default skin object
            // unmodified.
            filterGuiSkin = UnityEngine.Object.Instantiate(GUI.skin);
            filterGuiSkin.verticalScrollbarThumb = filterVerticalScrollbarThumbStyle;
            filterGuiSkin.horizontalScrollbarThumb = filterHorizontalScrollbarThumbStyle;

            filterScrollViewStyle = new GUIStyle(GUI.skin.box);
            SetStyleState(filterScrollViewStyle, filterFieldBackground, Color.white);
            filterScrollViewStyle.border = new RectOffset(0, 0, 0, 0);
            filterScrollViewStyle.padding = new RectOffset(4, 4, 4, 4);

            filterTextFieldStyle = new GUIStyle(GUI.skin.textField);
            SetStyleState(filterTextFieldStyle, filterFieldBackground, Color.white);
            filterTextFieldStyle.focused.background = filterButtonBackground;
            filterTextFieldStyle.focused.textColor = Color.white;
            filterTextFieldStyle.fontSize = 15;
            filterTextFieldStyle.fontStyle = FontStyle.Bold;
            filterTextFieldStyle.padding = new RectOffset(8, 8, 5, 5);
            filterTextFieldStyle.border = new RectOffset(0, 0, 0, 0);

            // The checkbox uses the bright texture for all "on" states, so a checked box is told
            // apart from an unchecked one by background colour.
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
        /// Gives every normal and "on" state the same background and text colour; callers override
        /// individual states afterwards when they need hover or pressed feedback.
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
        /// A 1x1 texture that IMGUI stretches across the element to give a solid colour. Apply
        /// uploads the pixel to the GPU, and HideAndDontSave keeps it out of scene cleanup.
        /// </summary>
        private static Texture2D MakeGuiTexture(Color color)
        {
            Texture2D texture = new Texture2D(1, 1);
            texture.SetPixel(0, 0, color);
            texture.Apply();
            texture.hideFlags = HideFlags.HideAndDontSave;
            return texture;
        }

        /// <summary>
        /// The window body that GUI.Window calls: title, tabs, search field, source toggles,
        /// counts, then one toggle per entry of the current tab, ticked while it is enabled. A
        /// change of tab, search text or source toggles marks the list dirty; ticking an entry
        /// updates its row and the disabled set.
        /// </summary>
        private static void DrawFilterWindow(int windowId)
        {
            GUILayout.Label("Roguelike Content Filter", filterTitleStyle);

            GUILayout.BeginHorizontal();
            string[] tabNames = new string[] { "Factions", "Campaigns" };
            for (int tab = 0; tab < tabNames.Length; tab++)
            {
                if (GUILayout.Button(tabNames[tab], filterTabStyles[filterTab == tab ? 1 : 0]) && filterTab != tab)
                {
                    filterTab = tab;
                    entriesDirty = true;
                }
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginVertical(filterPanelStyle);
            GUILayout.Label("Search", filterSmallLabelStyle);
            string search = GUILayout.TextField(searchText, filterTextFieldStyle);
            GUILayout.BeginHorizontal();
            bool vanilla = GUILayout.Toggle(showVanilla, "Vanilla", filterCheckboxStyle);
            bool mod = GUILayout.Toggle(showMod, "Mod", filterCheckboxStyle);
            bool custom = GUILayout.Toggle(showCustom, "Custom", filterCheckboxStyle);
            GUILayout.EndHorizontal();
            if (search != searchText || vanilla != showVanilla || mod != showMod || custom != showCustom)
            {
                searchText = search;
                showVanilla = vanilla;
                showMod = mod;
                showCustom = custom;
                entriesDirty = true;
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label(GetDisabledCountLabel(), filterLabelStyle);
            GUILayout.Label($"Enabled: {GetEnabledContentCount(filterTab)}", filterLabelStyle);
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            EnsureEntries();
            contentScroll = GUILayout.BeginScrollView(contentScroll, false, true, filterHorizontalScrollbarStyle, filterVerticalScrollbarStyle, filterScrollViewStyle);
            foreach (FilterEntry entry in cachedEntries)
            {
                bool enabled = GUILayout.Toggle(!entry.Disabled, GetSourceTag(entry.Source) + entry.Name, filterCheckboxStyle);
                if (enabled == entry.Disabled)
                {
                    entry.Disabled = !enabled;
                    SetEntryDisabled(entry.Id, entry.Disabled);
                }
            }
            GUILayout.EndScrollView();
        }

        private static string GetDisabledCountLabel()
        {
            // Counts the whole disabled set for the current tab, including ids whose content is no
            // longer in the database or is hidden by the current search.
            int count = filterTab == 0 ? filterState.DisabledFactionIds.Count : filterState.DisabledCampaignIds.Count;
            return $"Disabled: {count}";
        }

        /// <summary>
        /// Rebuilds only the current tab's list. Anything that changes the tab, the search text or
        /// the show flags has to set entriesDirty for the list to follow.
        /// </summary>
        private static void EnsureEntries()
        {
            if (!entriesDirty) return;
            cachedEntries = filterTab == 0 ? BuildFactionEntries() : BuildCampaignEntries();
            entriesDirty = false;
        }

        /// <summary>
        /// Lists factions the database marks as displayed, tags each with its source, and passes
        /// the list through the shared search, source and sort filter.
        /// </summary>
        private static List<FilterEntry> BuildFactionEntries()
        {
            var entries = new List<FilterEntry>();
            var db = ContentDatabase.Instance();
            if (db == null) return entries;
            var all = db.GetAllFactions();
            if (all == null) return entries;
            // GetUserFactions is looked up by reflection, so if the method is absent the set is
            // empty and no faction is tagged Custom through it.
            HashSet<DatabaseID> userFactionIds = GetUserContentIds(db, "GetUserFactions");
            HashSet<DatabaseID> vanillaFactionIds = GetVanillaFactionIds(db);
            foreach (var faction in all)
            {
                if (faction == null || faction.Entity == null || !faction.m_displayFaction) continue;
                // The entry id is the string form of the faction GUID, the same key
                // IsFactionDisabled looks up in DisabledFactionIds.
                string id = IdToStringCompat(faction.Entity.GUID);
                entries.Add(new FilterEntry
                {
                    Id = id,
                    Name = GetDisplayName(faction),
                    Source = GetFactionContentSource(faction, userFactionIds.Contains(faction.Entity.GUID), vanillaFactionIds.Contains(faction.Entity.GUID)),
                    Disabled = filterState.DisabledFactionIds.Contains(id)
                });
            }
            return FilterEntries(entries);
        }

        /// <summary>
        /// Calls a parameterless database method by name and collects the Entity.GUID of each
        /// returned item; items without that member are skipped.
        /// </summary>
        private static HashSet<DatabaseID> GetUserContentIds(ContentDatabase db, string methodName)
        {
            HashSet<DatabaseID> ids = new HashSet<DatabaseID>();
            foreach (object value in EnumerateDatabaseMethod(db, methodName))
            {
                DatabaseID id;
                if (TryGetDatabaseId(value, out id)) ids.Add(id);
            }
            return ids;
        }

        /// <summary>
        /// Campaigns come from GetCampaignInfos, which has already merged duplicates, so each
        /// campaign id appears in the list once.
        /// </summary>
        private static List<FilterEntry> BuildCampaignEntries()
        {
            var entries = new List<FilterEntry>();
            var db = ContentDatabase.Instance();
            if (db == null) return entries;
            HashSet<DatabaseID> userCampaignIds = GetUserContentIds(db, "GetUserCampaigns");
            HashSet<DatabaseID> vanillaCampaignIds = GetVanillaCampaignIds(db);
            foreach (var campaign in GetCampaignInfos(db))
            {
                string id = IdToStringCompat(campaign.Id);
                entries.Add(new FilterEntry
                {
                    Id = id,
                    Name = campaign.Name,
                    Source = GetCampaignContentSource(campaign, userCampaignIds.Contains(campaign.Id), vanillaCampaignIds.Contains(campaign.Id)),
                    Disabled = filterState.DisabledCampaignIds.Contains(id)
                });
            }
            return FilterEntries(entries);
        }

        /// <summary>
        /// Applies three steps in order: keep entries whose source is currently shown, keep entries
        /// whose name or id contains the trimmed search text (case-insensitive), then sort. An
        /// empty or whitespace search keeps everything.
        /// </summary>
        private static List<FilterEntry> FilterEntries(List<FilterEntry> entries)
        {
            entries = entries.Where(e => (e.Source == ContentSource.Vanilla && showVanilla)
                || (e.Source == ContentSource.Mod && showMod)
                || (e.Source == ContentSource.Custom && showCustom)).ToList();
            string query = (searchText ?? string.Empty).Trim();
            if (!string.IsNullOrEmpty(query))
            {
                entries = entries.Where(e =>
                    e.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                    || e.Id.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            }
            // Sorts by the ContentSource enum value (Vanilla, Mod, Custom) and then by name
            // ignoring case, so the order stays stable across rebuilds.
            return entries.OrderBy(e => e.Source).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Counts content for a tab without the search or source filters: displayed factions for
        /// tab 0, merged campaigns otherwise, minus those in the matching disabled set.
        /// </summary>
        private static int GetEnabledContentCount(int tab)
        {
            var db = ContentDatabase.Instance();
            if (db == null) return 0;
            if (tab == 0)
            {
                int count = 0;
                foreach (var faction in db.GetAllFactions())
                {
                    if (faction == null || faction.Entity == null || !faction.m_displayFaction) continue;
                    if (!filterState.DisabledFactionIds.Contains(IdToStringCompat(faction.Entity.GUID))) count++;
                }
                return count;
            }
            else
            {
                int count = 0;
                foreach (var campaign in GetCampaignInfos(db))
                {
                    if (!filterState.DisabledCampaignIds.Contains(IdToStringCompat(campaign.Id))) count++;
                }
                return count;
            }
        }

        /// <summary>
        /// Changes only the in-memory set for the current tab; nothing is written until
        /// SaveFilterState runs on menu close or OnDestroy.
        /// </summary>
        private static void SetEntryDisabled(string id, bool disabled)
        {
            HashSet<string> set = filterTab == 0 ? filterState.DisabledFactionIds : filterState.DisabledCampaignIds;
            if (disabled) set.Add(id); else set.Remove(id);
        }

        /// <summary>
        /// Builds the id set used as the last-resort vanilla test in GetFactionContentSource. Any
        /// exception while enumerating is logged and the ids collected so far are returned.
        /// </summary>
        private static HashSet<DatabaseID> GetVanillaFactionIds(ContentDatabase db)
        {
            var ids = new HashSet<DatabaseID>();
            if (db == null || db.LandfallContentDatabase == null) return ids;
            try
            {
                var factions = db.LandfallContentDatabase.GetFactions();
                if (factions == null) return ids;
                foreach (var faction in factions)
                {
                    if (faction != null && faction.Entity != null) ids.Add(faction.Entity.GUID);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[CustomContentRoguelike] Could not enumerate vanilla factions: " + e.Message);
            }
            return ids;
        }

        /// <summary>
        /// Collects the id of everything GetAllCampaigns returns. GetCampaignContentSource consults
        /// this set only after every other test, so it decides the source only for ids with mod id
        /// 0 and no type hint.
        /// </summary>
        private static HashSet<DatabaseID> GetVanillaCampaignIds(ContentDatabase db)
        {
            var ids = new HashSet<DatabaseID>();
            if (db == null) return ids;

            try
            {
                foreach (object campaignObject in EnumerateDatabaseMethod(db, "GetAllCampaigns"))
                {
                    DatabaseID id;
                    if (TryGetDatabaseId(campaignObject, out id)) ids.Add(id);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[CustomContentRoguelike] Could not enumerate vanilla campaigns: " + e.Message);
            }
            return ids;
        }

        /// <summary>
        /// Three-valued result: true or false only when the member exists and holds a real bool,
        /// otherwise null, so callers can tell "absent" from "false".
        /// </summary>
        private static bool? TryGetBoolMember(object obj, string memberName)
        {
            if (obj == null) return null;
            object value = GetMemberValue(obj, memberName);
            if (value is bool) return (bool)value;
            return null;
        }

        /// <summary>
        /// Tests run in a fixed order and the first match wins. Example: a faction with no
        /// user-content mark and no IsCustom, whose GUID mod id is 5, falls past the -1 and -2
        /// checks; if it has no IsModFaction or content-type member it is tagged Mod by the
        /// non-zero check.
        /// </summary>
        private static ContentSource GetFactionContentSource(Faction faction, bool isUserContent, bool isLandfallContent)
        {
            DatabaseEntity entity = faction != null ? faction.Entity : null;

            // User content, or an IsCustom member that is true, always wins before the mod id is
            // examined.
            if (isUserContent || TryGetBoolMember(faction, "IsCustom") == true) return ContentSource.Custom;

            int modId = entity != null ? entity.GUID.m_modID : 0;
            // A mod id of -1 is always tagged Vanilla and -2 always Mod, before any reflection
            // probe.
            if (modId == -1) return ContentSource.Vanilla;
            if (modId == -2) return ContentSource.Mod;

            bool? isMod = TryGetBoolMember(faction, "IsModFaction");
            // IsModFaction is checked on the faction first; the entity is consulted only when the
            // faction has no such bool member.
            if (isMod == null) isMod = TryGetBoolMember(entity, "IsModFaction");
            if (isMod == true) return ContentSource.Mod;

            ContentSource? entityContent = TryGetEntityContentSource(entity);
            if (entityContent != null) return entityContent.Value;

            if (modId != 0) return ContentSource.Mod;
            // Reached only with a mod id of 0. Membership in the vanilla list gives Vanilla, and
            // anything else falls through to Mod.
            if (isLandfallContent) return ContentSource.Vanilla;

            return ContentSource.Mod;
        }

        /// <summary>
        /// Same decision order as GetFactionContentSource, but every member is probed by reflection
        /// on the raw campaign object and its Entity, because the campaign type is not used
        /// directly here.
        /// </summary>
        private static ContentSource GetCampaignContentSource(CampaignInfo campaign, bool isUserContent, bool isLandfallContent)
        {
            object raw = campaign != null ? campaign.RawObject : null;

            bool? campaignIsCustom = TryGetBoolMember(raw, "IsCustomCampaign");
            if (isUserContent || campaignIsCustom == true) return ContentSource.Custom;

            // A null campaign gets a default id, whose mod id of 0 skips the -1 and -2 checks.
            DatabaseID id = campaign != null ? campaign.Id : new DatabaseID();
            if (id.m_modID == -1) return ContentSource.Vanilla;
            if (id.m_modID == -2) return ContentSource.Mod;

            bool? isMod = TryGetBoolMember(raw, "IsModCampaign");
            if (isMod == null) isMod = TryGetBoolMember(GetMemberValue(raw, "Entity"), "IsModCampaign");
            if (isMod == true) return ContentSource.Mod;

            ContentSource? entityContent = TryGetEntityContentSource(GetMemberValue(raw, "Entity"));
            if (entityContent != null) return entityContent.Value;

            if (id.m_modID != 0) return ContentSource.Mod;
            if (isLandfallContent) return ContentSource.Vanilla;
            return ContentSource.Mod;
        }

        /// <summary>
        /// Tries each member name in turn and uses the first one that holds a non-empty value.
        /// "Mod" is tested before the vanilla words, so a value containing both, such as
        /// "ModDefault", is tagged Mod. A value matching neither moves on to the next member name.
        /// </summary>
        private static ContentSource? TryGetEntityContentSource(object entity)
        {
            if (entity == null) return null;
            string[] memberNames = new string[] { "ContentType", "WorkshopContentType", "m_entityContentType", "m_workshopContentType" };
            foreach (string memberName in memberNames)
            {
                object value = GetMemberValue(entity, memberName);
                if (value == null) continue;
                string text = value.ToString();
                if (string.IsNullOrEmpty(text)) continue;
                if (text.IndexOf("Mod", StringComparison.OrdinalIgnoreCase) >= 0) return ContentSource.Mod;
                if (text.IndexOf("Landfall", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("Vanilla", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("Default", StringComparison.OrdinalIgnoreCase) >= 0) return ContentSource.Vanilla;
            }
            return null;
        }

        /// <summary>
        /// The trailing space lets the tag be prefixed directly to a display name. Any value other
        /// than Mod or Custom gets the Vanilla tag.
        /// </summary>
        private static string GetSourceTag(ContentSource source)
        {
            switch (source)
            {
                case ContentSource.Mod: return "[Mod] ";
                case ContentSource.Custom: return "[Custom] ";
                default: return "[Vanilla] ";
            }
        }

        /// <summary>
        /// Format: the header line, then one line per disabled id, written as a kind letter (F for
        /// faction, C for campaign), a tab, then the id's UTF-8 bytes in Base64. Malformed lines
        /// are skipped one by one; any other exception throws away everything and starts from empty
        /// sets.
        /// </summary>
        private static void LoadFilterState()
        {
            // Reset first, so every early return below leaves empty sets and not state from an
            // earlier load.
            filterState = new FilterState();
            try
            {
                if (!File.Exists(FilterStatePath)) return;
                FileInfo stateInfo = new FileInfo(FilterStatePath);
                // An empty file is rejected along with an oversized one, and the defaults are
                // used.
                if (stateInfo.Length <= 0 || stateInfo.Length > MaxFilterStateBytes)
                {
                    Debug.LogWarning("[CustomContentRoguelike] Filter settings file has an invalid size; using defaults.");
                    return;
                }
                string[] lines = File.ReadAllLines(FilterStatePath);
                if (lines.Length == 0 || !string.Equals(lines[0], FilterStateHeader, StringComparison.Ordinal))
                {
                    Debug.LogWarning("[CustomContentRoguelike] Filter settings use an unsupported format; using defaults. The new settings file will be created when settings are saved.");
                    return;
                }

                int accepted = 0;
                for (int i = 1; i < lines.Length && accepted < MaxFilterEntries; i++)
                {
                    string line = lines[i];
                    if (string.IsNullOrEmpty(line) || line.Length > 2048) continue;
                    int separator = line.IndexOf('\t');
                    // The tab must be at index 1, right after the single kind letter, and cannot
                    // be the last character. "F\t" alone is rejected because it carries no id.
                    if (separator != 1 || separator == line.Length - 1) continue;
                    char kind = line[0];
                    if (kind != 'F' && kind != 'C') continue;

                    string encodedId = line.Substring(separator + 1);
                    string id;
                    try
                    {
                        // Base64 keeps tabs or newlines inside an id from breaking the line
                        // format. Text that is not valid Base64 throws FormatException, and that
                        // line is skipped.
                        id = Encoding.UTF8.GetString(Convert.FromBase64String(encodedId));
                    }
                    catch (FormatException)
                    {
                        continue;
                    }
                    // Same checks as AddStateLines, so a decoded id is accepted only if the save
                    // path could have written it.
                    if (string.IsNullOrWhiteSpace(id) || id.Length > MaxFilterIdLength || id.IndexOf('\r') >= 0 || id.IndexOf('\n') >= 0) continue;
                    if (kind == 'F') filterState.DisabledFactionIds.Add(id);
                    else filterState.DisabledCampaignIds.Add(id);
                    accepted++;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[CustomContentRoguelike] Could not load filter settings: {e.GetType().Name}. Using defaults.");
                // Throws away any ids already added before the failure, so a partly read file
                // never leaves a partial filter.
                filterState = new FilterState();
            }
        }

        /// <summary>
        /// Writes the whole state to a temporary file first and then swaps it into place, so an
        /// interrupted write does not leave a truncated settings file in place.
        /// </summary>
        private static void SaveFilterState()
        {
            string tempPath = FilterStatePath + ".tmp";
            try
            {
                // The config directory may not exist yet on a first run; CreateDirectory does
                // nothing if it is already there.
                Directory.CreateDirectory(Paths.ConfigPath);
                var lines = new List<string>();
                lines.Add(FilterStateHeader);
                AddStateLines(lines, 'F', filterState.DisabledFactionIds);
                AddStateLines(lines, 'C', filterState.DisabledCampaignIds);
                // Lines are joined with "\n" and end with a trailing newline; File.ReadAllLines on
                // load splits on either "\n" or "\r\n".
                byte[] data = Encoding.UTF8.GetBytes(string.Join("\n", lines.ToArray()) + "\n");
                // Checked before anything touches the disk, so an oversized state leaves the
                // existing file as it was.
                if (data.Length > MaxFilterStateBytes)
                {
                    Debug.LogWarning("[CustomContentRoguelike] Filter settings exceed the size limit; changes were not saved.");
                    return;
                }
                File.WriteAllBytes(tempPath, data);
                if (File.Exists(FilterStatePath))
                {
                    try
                    {
                        // Replaces the existing file with the temporary one in a single operation;
                        // no backup file is kept because the third argument is null.
                        File.Replace(tempPath, FilterStatePath, null);
                    }
                    catch (PlatformNotSupportedException)
                    {
                        // When File.Replace is unsupported or fails with an I/O error, the code
                        // falls back to overwriting by copy and then removes the temporary file.
                        File.Copy(tempPath, FilterStatePath, true);
                        File.Delete(tempPath);
                    }
                    catch (IOException)
                    {
                        File.Copy(tempPath, FilterStatePath, true);
                        File.Delete(tempPath);
                    }
                }
                else
                {
                    // With no existing file there is nothing to replace, so the temporary file is
                    // simply renamed.
                    File.Move(tempPath, FilterStatePath);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[CustomContentRoguelike] Could not save filter settings: {e.GetType().Name}");
                // Best-effort removal of a temporary file left by a failed save; errors from this
                // cleanup are ignored so the warning above stays the only outcome.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            }
        }

        /// <summary>
        /// Writes one line per valid id, sorted ordinally so the file content does not depend on
        /// hash set order. Ids failing the load-time checks are left out.
        /// </summary>
        private static void AddStateLines(List<string> lines, char kind, HashSet<string> ids)
        {
            if (ids == null) return;
            foreach (string id in ids.OrderBy(value => value, StringComparer.Ordinal))
            {
                // Counts every line already in the list, including the header and any faction
                // lines, so campaigns share the limit with factions.
                if (lines.Count > MaxFilterEntries) break;
                if (string.IsNullOrWhiteSpace(id) || id.Length > MaxFilterIdLength || id.IndexOf('\r') >= 0 || id.IndexOf('\n') >= 0) continue;
                lines.Add(kind + "\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(id)));
            }
        }

        /// <summary>
        /// Throws when the type or method is missing so that TryPatch logs the failure and Awake
        /// carries on.
        /// </summary>
        private static void PatchPlayableFactions(Harmony harmony)
        {
            Type lookup = AccessTools.TypeByName("RoguelikeMode.Roguelike.FactionLookup");
            if (lookup == null) throw new Exception("Could not find FactionLookup");
            MethodInfo original = AccessTools.Method(lookup, "PlayableFactions");
            if (original == null) throw new Exception("Could not find PlayableFactions");
            MethodInfo prefix = AccessTools.Method(typeof(Plugin), nameof(PlayableFactionsPrefix));
            harmony.Patch(original, prefix: new HarmonyMethod(prefix));
        }

        /// <summary>
        /// Harmony prefix that always returns false, so the original PlayableFactions never runs.
        /// The result is a lazy Where over every faction in the database, evaluated each time the
        /// caller enumerates it; disabled factions are not removed here.
        /// </summary>
        private static bool PlayableFactionsPrefix(ref IEnumerable<Faction> __result)
        {
            var db = ContentDatabase.Instance();
            if (db == null)
            {
                __result = Enumerable.Empty<Faction>();
                return false;
            }

            // Uses GetAllFactions instead of vanilla-only data, so mod and user factions are
            // included when they pass IsPlayableFactionCompat.
            __result = db.GetAllFactions().Where(IsPlayableFactionCompat);
            return false;
        }

        /// <summary>
        /// A faction counts as playable when it is displayed and either its entity name starts with
        /// "FACTION_" or its GUID has a mod id other than 0 and -1.
        /// </summary>
        private static bool IsPlayableFactionCompat(Faction faction)
        {
            if (faction == null || faction.Entity == null || !faction.m_displayFaction) return false;
            string name = faction.Entity.Name;
            return (name != null && name.StartsWith("FACTION_")) || IsModFactionCompat(faction);
        }

        private static bool IsModFactionCompat(Faction faction)
        {
            // Any mod id other than 0 and -1 counts; -1 is vanilla, as in GetFactionContentSource.
            return faction != null && faction.Entity != null &&
                   faction.Entity.GUID.m_modID != 0 && faction.Entity.GUID.m_modID != -1;
        }

        /// <summary>
        /// Compares by the "modID:ID" string, matching how ids are stored in DisabledFactionIds; a
        /// null faction or entity is never disabled.
        /// </summary>
        private static bool IsFactionDisabled(Faction faction)
        {
            return faction != null
                && faction.Entity != null
                && filterState.DisabledFactionIds.Contains(IdToStringCompat(faction.Entity.GUID));
        }

        private static void PatchDominantFactionMethod(Harmony harmony)
        {
            var lookup = AccessTools.TypeByName("RoguelikeMode.Roguelike.FactionLookup");
            if (lookup == null) throw new Exception("Could not find RoguelikeMode.Roguelike.FactionLookup");

            // The parameter type list picks the DominantFaction overload that takes a level asset.
            var original = AccessTools.Method(lookup, "DominantFaction", new Type[] { typeof(TABSCampaignLevelAsset) });
            if (original == null) throw new Exception("Could not find FactionLookup.DominantFaction(TABSCampaignLevelAsset)");

            var prefix = AccessTools.Method(typeof(Plugin), nameof(PatchDominantFaction));
            if (prefix == null) throw new Exception("Could not find PatchDominantFaction prefix");

            harmony.Patch(original, prefix: new HarmonyMethod(prefix));
        }

        /// <summary>
        /// Prefix that always replaces the original; its result is null when the level has no
        /// usable enemy units or no database exists.
        /// </summary>
        private static bool PatchDominantFaction(TABSCampaignLevelAsset level, ref Faction __result)
        {
            __result = FindDominantFactionCompat(level);
            return false;
        }

        /// <summary>
        /// Assigns each blue unit to one faction, adds its cost to that faction's total, and
        /// returns the faction with the largest total, breaking ties by lowest index. Example:
        /// units A (cost 100, faction X index 2), B (cost 150, faction Y index 1) and C (cost 100,
        /// X) give X 200 and Y 150, so X is returned.
        /// </summary>
        private static Faction FindDominantFactionCompat(TABSCampaignLevelAsset level)
        {
            if (level == null || level.Entity == null || level.BlueUnits == null) return null;
            var db = ContentDatabase.Instance();
            if (db == null) return null;

            Dictionary<DatabaseID, long> totals = new Dictionary<DatabaseID, long>();
            Dictionary<DatabaseID, Faction> candidates = new Dictionary<DatabaseID, Faction>();

            foreach (var unitInfo in level.BlueUnits)
            {
                if (unitInfo == null || unitInfo.m_unitBlueprint == null || unitInfo.m_unitBlueprint.Entity == null) continue;

                var factions = db.GetFactionsByUnit(unitInfo.m_unitBlueprint.Entity.GUID);
                if (factions == null) continue;

                // The lowest-index playable, displayed faction is chosen first; only if the unit
                // has none is any displayed faction accepted.
                Faction faction = factions
                    .Where(f => f != null && f.Entity != null && f.m_displayFaction && IsPlayableFactionCompat(f))
                    .OrderBy(f => f.index)
                    .FirstOrDefault();

                if (faction == null)
                {
                    faction = factions
                        .Where(f => f != null && f.Entity != null && f.m_displayFaction)
                        .OrderBy(f => f.index)
                        .FirstOrDefault();
                }

                if (faction == null || faction.Entity == null) continue;

                DatabaseID factionID = faction.Entity.GUID;
                candidates[factionID] = faction;
                long current;
                // TryGetValue leaves current at 0 for a faction not seen yet, so the first unit
                // starts its total.
                totals.TryGetValue(factionID, out current);
                totals[factionID] = current + unitInfo.m_unitBlueprint.GetUnitCost(true);
            }

            // Every entry in candidates has a total, because both dictionaries are written
            // together in the loop; with no eligible units the result is null.
            return candidates.Values
                .OrderByDescending(f => totals[f.Entity.GUID])
                .ThenBy(f => f.index)
                .FirstOrDefault();
        }

        /// <summary>
        /// Falls through to the original method when the unit, its entity or the database is
        /// missing, and replaces it otherwise. Disabled factions are removed first; among the rest,
        /// the lowest-index playable faction is preferred, then the lowest-index displayed one. If
        /// all are disabled the result is null.
        /// </summary>
        private static bool PatchPrimaryFactionForUnit(UnitBlueprint unit, ref Faction __result)
        {
            if (unit == null || unit.Entity == null) return true;
            var db = ContentDatabase.Instance();
            if (db == null) return true;

            var factions = db.GetFactionsByUnit(unit.Entity.GUID);
            if (factions == null)
            {
                __result = null;
                return false;
            }

            var orderedFactions = factions
                .Where(f => f != null && f.Entity != null && f.m_displayFaction && !IsFactionDisabled(f))
                .OrderBy(f => f.index)
                .ToList();

            __result = orderedFactions.FirstOrDefault(IsPlayableFactionCompat) ?? orderedFactions.FirstOrDefault();
            return false;
        }

        /// <summary>
        /// The Faction parameter type selects the IconLoader overload for factions; the level
        /// overload is patched separately through PatchPrefix.
        /// </summary>
        private static void PatchFactionIconLoader(Harmony harmony)
        {
            var cardChoices = AccessTools.TypeByName("RoguelikeMode.Roguelike.CardChoices");
            if (cardChoices == null) throw new Exception("Could not find RoguelikeMode.Roguelike.CardChoices");
            var original = AccessTools.Method(cardChoices, "IconLoader", new Type[] { typeof(Faction) });
            if (original == null) throw new Exception("Could not find CardChoices.IconLoader(Faction)");
            var prefix = AccessTools.Method(typeof(Plugin), nameof(PatchFactionIconLoaderPrefix));
            harmony.Patch(original, prefix: new HarmonyMethod(prefix));
        }

        /// <summary>
        /// Returns a loader delegate instead of a sprite. The delegate gives the callback an
        /// immediate placeholder (small icon, else large icon, else the mode's question sprite) and
        /// then, if the async load succeeds, the loaded icon, so the callback can run twice.
        /// </summary>
        private static bool PatchFactionIconLoaderPrefix(Faction faction, ref Action<Action<Sprite>> __result)
        {
            if (faction == null || faction.Entity == null)
            {
                __result = null;
                return false;
            }

            DatabaseEntity entity = faction.Entity;
            // The entity is captured so the loader still works if called later; a null callback
            // makes the loader do nothing.
            __result = loaded =>
            {
                if (loaded == null) return;

                Sprite synchronous = null;
                // Icon getters are wrapped because any exception from them is ignored here; the
                // code then falls back to the next source.
                try { synchronous = entity.SmallSpriteIcon; } catch { }
                if (synchronous == null)
                {
                    try { synchronous = entity.LargeSpriteIcon; } catch { }
                }
                if (synchronous == null) synchronous = GetQuestionSprite();
                if (synchronous != null) loaded(synchronous);

                try
                {
                    // Only a non-null sprite is delivered, so a failed async load leaves the
                    // synchronous placeholder showing.
                    entity.GetSpriteIconAsync(sprite =>
                    {
                        if (sprite != null) loaded(sprite);
                    });
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning("[CustomContentRoguelike] Could not load faction icon: " + e.Message);
                }
            };
            return false;
        }

        /// <summary>
        /// Returns a loader that gives the level's cell icon right away when it exists and stops
        /// there. Otherwise it sends the question sprite and then starts an async load, so the
        /// callback may run twice.
        /// </summary>
        private static bool PatchLevelIconLoader(TABSCampaignLevelAsset level, ref Action<Action<Sprite>> __result)
        {
            __result = (Action<Sprite> loaded) =>
            {
                if (loaded == null) return;
                Sprite sprite = null;
                if (level != null && level.Entity != null)
                {
                    sprite = level.Entity.LevelCellSpriteIcon;
                }

                if (sprite != null)
                {
                    loaded(sprite);
                    return;
                }

                Sprite question = GetQuestionSprite();
                if (question != null) loaded(question);

                // A null level or entity still gets the question sprite above but no async load.
                if (level == null || level.Entity == null) return;
                try
                {
                    level.Entity.GetSpriteIconAsync(loadedSprite =>
                    {
                        if (loadedSprite != null) loaded(loadedSprite);
                    });
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning("[CustomContentRoguelike] Could not load level icon: " + e.Message);
                }
            };
            return false;
        }

        /// <summary>
        /// Reads a static QuestionSprite property by reflection each time it is called; a missing
        /// type or property, or an exception from the getter, gives null and callers then skip the
        /// placeholder.
        /// </summary>
        private static Sprite GetQuestionSprite()
        {
            var type = AccessTools.TypeByName("RoguelikeMode.Roguelike.UI.GlyphBackdrop");
            if (type == null) return null;
            var property = AccessTools.Property(type, "QuestionSprite");
            if (property == null) return null;
            try { return property.GetValue(null, null) as Sprite; }
            catch { return null; }
        }

        /// <summary>
        /// Throws on a missing type or method so TryPatch reports the feature as failed.
        /// </summary>
        private static void PatchLevelPoolBuildDifficultyIndex(Harmony harmony)
        {
            var levelPool = AccessTools.TypeByName("RoguelikeMode.Roguelike.LevelPool");
            if (levelPool == null) throw new Exception("Could not find RoguelikeMode.Roguelike.LevelPool");

            var original = AccessTools.Method(levelPool, "BuildDifficultyIndex");
            if (original == null) throw new Exception("Could not find LevelPool.BuildDifficultyIndex");

            var prefix = AccessTools.Method(typeof(Plugin), nameof(BuildDifficultyIndexPrefix));
            harmony.Patch(original, prefix: new HarmonyMethod(prefix));
        }

        /// <summary>
        /// Shared helper for prefixes whose target has only one method with the given name; it
        /// throws on a missing type or method so that TryPatch logs the feature.
        /// </summary>
        private static void PatchPrefix(Harmony harmony, string typeName, string methodName, string prefixName)
        {
            var type = AccessTools.TypeByName(typeName);
            if (type == null) throw new Exception("Could not find type: " + typeName);

            var original = AccessTools.Method(type, methodName);
            if (original == null) throw new Exception("Could not find method: " + typeName + "." + methodName);

            var prefix = AccessTools.Method(typeof(Plugin), prefixName);
            harmony.Patch(original, prefix: new HarmonyMethod(prefix));
        }

        /// <summary>
        /// Same lookup as PatchPrefix but installs the named method as a transpiler, which rewrites
        /// the target's IL once when the patch is applied.
        /// </summary>
        private static void PatchTranspiler(Harmony harmony, string typeName, string methodName, string transpilerName)
        {
            var type = AccessTools.TypeByName(typeName);
            if (type == null) throw new Exception("Could not find type: " + typeName);

            var original = AccessTools.Method(type, methodName);
            if (original == null) throw new Exception("Could not find method: " + typeName + "." + methodName);

            var transpiler = AccessTools.Method(typeof(Plugin), transpilerName);
            harmony.Patch(original, transpiler: new HarmonyMethod(transpiler));
        }

        /// <summary>
        /// Redirects the rosters lookup from vanilla-only factions to every faction in the
        /// database; ReplaceInstanceCall throws if the call is not found, and TryPatch then reports
        /// the feature as failed.
        /// </summary>
        private static IEnumerable<CodeInstruction> PatchGetUnitFromRosters(IEnumerable<CodeInstruction> instructions)
        {
            return ReplaceInstanceCall(
                instructions,
                typeof(LandfallContentDatabase),
                "GetFactions",
                typeof(ContentDatabase),
                nameof(ContentDatabase.GetAllFactions));
        }

        /// <summary>
        /// Prefix that always replaces the original; an id that does not parse, or matches no
        /// level, gives null.
        /// </summary>
        private static bool PatchGetLevel(string id, ref TABSCampaignLevelAsset __result)
        {
            __result = FindCampaignLevelCompat(id);
            return false;
        }

        /// <summary>
        /// Looks in vanilla campaign levels first and then in user campaign levels, so a GUID found
        /// in both resolves to the vanilla level.
        /// </summary>
        private static TABSCampaignLevelAsset FindCampaignLevelCompat(string id)
        {
            DatabaseID guid;
            if (!TryParseDatabaseIdCompat(id, out guid)) return null;

            var db = ContentDatabase.Instance();
            if (db == null) return null;

            var level = FindLevelIn(db.GetAllLandfallCampaignLevels(), guid);
            if (level != null) return level;

            return FindLevelIn(db.GetUserCampaignLevels(), guid);
        }

        /// <summary>
        /// Linear search by GUID; the first match wins, and null entries or entities are skipped.
        /// </summary>
        private static TABSCampaignLevelAsset FindLevelIn(IEnumerable<TABSCampaignLevelAsset> levels, DatabaseID guid)
        {
            if (levels == null) return null;
            foreach (var level in levels)
            {
                if (level != null && level.Entity != null && level.Entity.GUID == guid) return level;
            }
            return null;
        }

        /// <summary>
        /// Parses the "modID:ID" form written by IdToStringCompat. "3:12" becomes DatabaseID(3,
        /// 12); "3", "3:12:4" or "a:12" fail and leave result at its default.
        /// </summary>
        private static bool TryParseDatabaseIdCompat(string id, out DatabaseID result)
        {
            result = default(DatabaseID);
            if (string.IsNullOrEmpty(id)) return false;
            var parts = id.Split(':');
            if (parts.Length != 2) return false;

            int mod;
            int local;
            if (!int.TryParse(parts[0], out mod) || !int.TryParse(parts[1], out local)) return false;
            result = new DatabaseID(mod, local);
            return true;
        }

        /// <summary>
        /// Disabled factions offer no units; otherwise the original is replaced by a lazy
        /// enumeration over the full unit database.
        /// </summary>
        private static bool PatchEligibleUnits(Faction faction, HashSet<DatabaseID> seen, ref IEnumerable<UnitBlueprint> __result)
        {
            if (IsFactionDisabled(faction))
            {
                __result = Enumerable.Empty<UnitBlueprint>();
                return false;
            }

            __result = EnumerateFactionUnitsCompat(faction, seen);
            return false;
        }

        /// <summary>
        /// Yields every unit with non-zero cost that lists this faction among its factions. This is
        /// an iterator, so nothing runs and seen is not touched until the caller enumerates the
        /// result.
        /// </summary>
        private static IEnumerable<UnitBlueprint> EnumerateFactionUnitsCompat(Faction faction, HashSet<DatabaseID> seen)
        {
            if (faction == null || faction.Entity == null) yield break;
            var db = DM.ContentDatabase.Instance();
            if (db == null) yield break;
            DatabaseID factionId = faction.Entity.GUID;
            var units = db.GetAllUnitBlueprints();
            if (units == null) yield break;

            foreach (var unit in units)
            {
                if (unit == null || unit.Entity == null) continue;
                DatabaseID unitId = unit.Entity.GUID;
                // Units already in seen are skipped, and each unit yielded is added to it, so
                // callers sharing one set across factions receive each unit once.
                if (seen != null && seen.Contains(unitId)) continue;

                var factions = db.GetFactionsByUnit(unitId);
                if (factions == null) continue;

                bool belongs = false;
                foreach (var unitFaction in factions)
                {
                    if (unitFaction != null && unitFaction.Entity != null && unitFaction.Entity.GUID == factionId)
                    {
                        belongs = true;
                        break;
                    }
                }

                // GetUnitCost(true) is compared against an unsigned zero; units that cost nothing
                // are left out of the pool.
                if (belongs && unit.GetUnitCost(true) != 0u)
                {
                    if (seen != null) seen.Add(unitId);
                    yield return unit;
                }
            }
        }

        /// <summary>
        /// Replaces LevelPool.BuildDifficultyIndex completely. It gathers levels, drops those with
        /// no enemy army or only in disabled campaigns, ranks the rest by budget and army value,
        /// groups them into tiers, and writes the results into LevelPool's static fields by
        /// reflection. With no database it returns early and leaves those fields unchanged.
        /// </summary>
        private static bool BuildDifficultyIndexPrefix()
        {
            var levelPool = AccessTools.TypeByName("RoguelikeMode.Roguelike.LevelPool");
            if (levelPool == null) throw new Exception("Could not find RoguelikeMode.Roguelike.LevelPool");

            var db = ContentDatabase.Instance();
            if (db == null) return false;

            var all = new List<TABSCampaignLevelAsset>();
            var seen = new HashSet<DatabaseID>();
            // Vanilla levels are added before user levels and duplicates are dropped by GUID, so a
            // GUID present in both keeps its vanilla asset.
            AddLevels(db.GetAllLandfallCampaignLevels(), all, seen);
            AddLevels(db.GetUserCampaignLevels(), all, seen);
            // Built once per index build, so the campaign filter below reads the disabled set as
            // it is at this moment.
            var campaignMembership = BuildCampaignMembershipIndex(db);

            var combatLevels = new List<LevelPool.LevelDifficultyEntry>();
            int skippedEmpty = 0;
            int skippedFilteredCampaigns = 0;
            foreach (var level in all)
            {
                if (level == null || level.Entity == null) continue;
                if (!HasEnemyArmy(level))
                {
                    skippedEmpty++;
                    continue;
                }
                // A level is dropped only when every campaign containing it is disabled; levels in
                // no campaign are always kept.
                if (IsLevelExcludedByCampaignFilter(level.Entity.GUID, campaignMembership))
                {
                    skippedFilteredCampaigns++;
                    continue;
                }

                combatLevels.Add(new LevelPool.LevelDifficultyEntry
                {
                    Level = level,
                    Budget = level.m_budget,
                    ArmyValue = ComputeArmyValueCompat(level)
                });
            }

            // Each level gets its average rank for budget and for army value, and its score is the
            // mean of the two. Example: budgets 10, 20, 20, 30 give ranks 1, 2.5, 2.5, 4.
            float[] budgetRanks = AverageRanks(combatLevels.Select(e => e.Budget).ToArray());
            float[] armyRanks = AverageRanks(combatLevels.Select(e => e.ArmyValue).ToArray());
            for (int i = 0; i < combatLevels.Count; i++)
            {
                combatLevels[i].Score = (budgetRanks[i] + armyRanks[i]) / 2f;
            }

            // Scores are scaled by 1000 and rounded to integers so that scores differing by less
            // than 0.0005 tie and share a rank.
            float[] scoreRanks = AverageRanks(combatLevels.Select(e => Mathf.RoundToInt(e.Score * 1000f)).ToArray());
            for (int i = 0; i < combatLevels.Count; i++)
            {
                // Maps rank 1 to 0 and the highest rank to 100. With four levels, score ranks 1,
                // 2.5 and 4 give 0, 50 and 100. A single level gets 0, which also avoids dividing
                // by zero.
                combatLevels[i].DifficultyPercent = combatLevels.Count <= 1
                    ? 0
                    : Mathf.RoundToInt((scoreRanks[i] - 1f) / (combatLevels.Count - 1) * 100f);
            }

            // Ascending score with level name as tie-breaker; this is the order stored in
            // rankedLevels.
            var ranked = combatLevels.OrderBy(e => e.Score).ThenBy(e => e.Level.Entity.Name).ToList();
            var tiers = new List<List<LevelPool.LevelDifficultyEntry>>();
            var byLevel = new Dictionary<DatabaseID, LevelPool.LevelDifficultyEntry>();
            List<LevelPool.LevelDifficultyEntry> currentTier = null;
            foreach (var entry in ranked)
            {
                // A new tier starts when a score differs by more than 0.001 from the first score
                // of the current tier, so tiers group near-equal scores; Tier holds the tier's
                // zero-based index.
                if (currentTier == null || Math.Abs(currentTier[0].Score - entry.Score) > 0.001f)
                {
                    currentTier = new List<LevelPool.LevelDifficultyEntry>();
                    tiers.Add(currentTier);
                }

                entry.Tier = tiers.Count - 1;
                currentTier.Add(entry);
                byLevel[entry.Level.Entity.GUID] = entry;
            }

            // The null-conditional skips any field LevelPool does not declare. The fields are
            // static, so they are set with a null target.
            AccessTools.Field(levelPool, "rankedLevels")?.SetValue(null, ranked);
            AccessTools.Field(levelPool, "difficultyTiers")?.SetValue(null, tiers);
            AccessTools.Field(levelPool, "entryByLevel")?.SetValue(null, byLevel);

            string summary = "Built Roguelike level index: " + ranked.Count +
                " levels (available content), skipped " + skippedEmpty +
                " empty levels and " + skippedFilteredCampaigns +
                " levels from disabled campaigns.";
            // Logged only when it differs from the previous build, so repeated rebuilds with
            // unchanged content log nothing.
            if (!string.Equals(lastLevelIndexSummary, summary, StringComparison.Ordinal))
            {
                LoggerStatic(summary);
                lastLevelIndexSummary = summary;
            }
            return false;
        }

        /// <summary>
        /// Maps each level id to the distinct campaigns that contain it; a level listed by several
        /// campaigns gets every one of them.
        /// </summary>
        private static Dictionary<DatabaseID, List<DatabaseID>> BuildCampaignMembershipIndex(ContentDatabase db)
        {
            Dictionary<DatabaseID, List<DatabaseID>> membership = new Dictionary<DatabaseID, List<DatabaseID>>();
            foreach (CampaignInfo campaign in GetCampaignInfos(db))
            {
                foreach (DatabaseID levelId in campaign.LevelIds)
                {
                    List<DatabaseID> campaigns;
                    if (!membership.TryGetValue(levelId, out campaigns))
                    {
                        campaigns = new List<DatabaseID>();
                        membership[levelId] = campaigns;
                    }
                    if (!campaigns.Contains(campaign.Id)) campaigns.Add(campaign.Id);
                }
            }
            return membership;
        }

        /// <summary>
        /// Returns true only when the level belongs to at least one campaign and all of them are
        /// disabled. Example: a level in campaigns A and B with only A disabled stays available.
        /// </summary>
        private static bool IsLevelExcludedByCampaignFilter(DatabaseID levelId, Dictionary<DatabaseID, List<DatabaseID>> membership)
        {
            List<DatabaseID> campaigns;
            if (!membership.TryGetValue(levelId, out campaigns) || campaigns.Count == 0) return false;
            foreach (DatabaseID campaignId in campaigns)
            {
                if (!filterState.DisabledCampaignIds.Contains(IdToStringCompat(campaignId))) return false;
            }
            return true;
        }

        /// <summary>
        /// Merges GetAllCampaigns and GetUserCampaigns by campaign id: the first occurrence
        /// supplies the name, later ones replace RawObject and add any new level ids.
        /// </summary>
        private static IEnumerable<CampaignInfo> GetCampaignInfos(ContentDatabase db)
        {
            var byId = new Dictionary<DatabaseID, CampaignInfo>();
            foreach (object campaignObject in EnumerateDatabaseMethod(db, "GetAllCampaigns"))
                AddCampaignInfo(byId, campaignObject);
            foreach (object campaignObject in EnumerateDatabaseMethod(db, "GetUserCampaigns"))
                AddCampaignInfo(byId, campaignObject);
            return byId.Values;
        }

        /// <summary>
        /// Calls a parameterless database method by reflection, so a method missing from this
        /// database type yields nothing. As an iterator it runs only when enumerated; invocation
        /// errors are logged and end the sequence, non-enumerable results give nothing, and null
        /// items are skipped.
        /// </summary>
        private static IEnumerable<object> EnumerateDatabaseMethod(ContentDatabase db, string methodName)
        {
            var method = AccessTools.Method(db.GetType(), methodName);
            if (method == null) yield break;

            object returned;
            // The result is captured before the loop because C# does not allow yield return inside
            // a try block that has a catch clause.
            try { returned = method.Invoke(db, null); }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[CustomContentRoguelike] Could not read " + methodName + ": " + e.Message);
                yield break;
            }

            var values = returned as System.Collections.IEnumerable;
            if (values == null) yield break;
            foreach (object value in values)
            {
                if (value != null) yield return value;
            }
        }

        /// <summary>
        /// Adds or updates one campaign record, using Entity.GUID as the key. Objects without that
        /// id are ignored, and level ids read from LevelsInCampaign are added only when absent.
        /// </summary>
        private static void AddCampaignInfo(Dictionary<DatabaseID, CampaignInfo> result, object campaignObject)
        {
            if (campaignObject == null) return;
            DatabaseID id;
            if (!TryGetDatabaseId(campaignObject, out id)) return;

            CampaignInfo info;
            if (!result.TryGetValue(id, out info))
            {
                info = new CampaignInfo { Id = id, Name = GetDisplayName(campaignObject), RawObject = campaignObject };
                result.Add(id, info);
            }

            // Overwritten even for an existing entry, so the last source enumerated, user
            // campaigns, supplies the object probed for content source.
            info.RawObject = campaignObject;

            var levelsObject = GetMemberValue(campaignObject, "LevelsInCampaign");
            var levels = levelsObject as System.Collections.IEnumerable;
            if (levels == null) return;
            foreach (object levelObject in levels)
            {
                DatabaseID levelId;
                if (levelObject != null && TryGetDatabaseId(levelObject, out levelId) && !info.LevelIds.Contains(levelId))
                    info.LevelIds.Add(levelId);
            }
        }

        /// <summary>
        /// Reads value.Entity.GUID by reflection and succeeds only when the result really is a
        /// DatabaseID; a missing Entity simply makes the GUID lookup return null.
        /// </summary>
        private static bool TryGetDatabaseId(object value, out DatabaseID id)
        {
            id = default(DatabaseID);
            if (value == null) return false;

            object entity = GetMemberValue(value, "Entity");
            var idValue = GetMemberValue(entity, "GUID");
            if (idValue is DatabaseID)
            {
                id = (DatabaseID)idValue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Looks up an instance property and then an instance field of that name, public or
        /// non-public. Indexed properties are ignored, and a throwing property getter is logged
        /// before the field is tried. A null value, or no match, returns null.
        /// </summary>
        private static object GetMemberValue(object value, string memberName)
        {
            if (value == null) return null;
            var type = value.GetType();
            try
            {
                var property = type.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null && property.GetIndexParameters().Length == 0) return property.GetValue(value, null);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[CustomContentRoguelike] Could not read property " + type.Name + "." + memberName + ": " + e.GetBaseException().GetType().Name);
            }

            try
            {
                var field = type.GetField(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                return field != null ? field.GetValue(value) : null;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[CustomContentRoguelike] Could not read field " + type.Name + "." + memberName + ": " + e.GetBaseException().GetType().Name);
                return null;
            }
        }

        /// <summary>
        /// Prefers a Unity object's name, then Entity.Name, then the runtime type name, so the
        /// result is never null or empty.
        /// </summary>
        private static string GetDisplayName(object value)
        {
            if (value == null) return "<unknown>";
            UnityEngine.Object unityObject = value as UnityEngine.Object;
            if (unityObject != null && !string.IsNullOrEmpty(unityObject.name)) return unityObject.name;
            object entity = GetMemberValue(value, "Entity");
            string name = GetMemberValue(entity, "Name") as string;
            if (!string.IsNullOrEmpty(name)) return name;
            return value.GetType().Name;
        }

        /// <summary>
        /// Produces "modID:ID", for example "3:12" for mod id 3 and id 12. This is the form stored
        /// in the disabled sets and parsed back by TryParseDatabaseIdCompat.
        /// </summary>
        private static string IdToStringCompat(DatabaseID id)
        {
            return id.m_modID + ":" + id.m_ID;
        }

        /// <summary>
        /// Appends levels whose GUID is new to seen; HashSet.Add returning false is what drops a
        /// duplicate.
        /// </summary>
        private static void AddLevels(
            IEnumerable<TABSCampaignLevelAsset> source,
            List<TABSCampaignLevelAsset> destination,
            HashSet<DatabaseID> seen)
        {
            if (source == null) return;
            foreach (var level in source)
            {
                if (level == null || level.Entity == null || !seen.Add(level.Entity.GUID)) continue;
                destination.Add(level);
            }
        }

        /// <summary>
        /// True as soon as one blue unit entry has a blueprint; levels without any are counted as
        /// empty and left out of the index.
        /// </summary>
        private static bool HasEnemyArmy(TABSCampaignLevelAsset level)
        {
            if (level == null || level.BlueUnits == null) return false;
            foreach (var unit in level.BlueUnits)
            {
                if (unit != null && unit.m_unitBlueprint != null) return true;
            }
            return false;
        }

        /// <summary>
        /// Blue (enemy) cost minus half the red cost, floored at zero; the halving uses integer
        /// division. Example: enemy 1000 and player 301 give 1000 - 150 = 850, while player 3000
        /// gives 0.
        /// </summary>
        private static int ComputeArmyValueCompat(TABSCampaignLevelAsset level)
        {
            return Mathf.Max(0, ArmyCostCompat(level, true) - ArmyCostCompat(level, false) / 2);
        }

        /// <summary>
        /// Sums GetUnitCost(true) over the chosen side's units in a long and returns it as an int;
        /// null units or blueprints add nothing.
        /// </summary>
        private static int ArmyCostCompat(TABSCampaignLevelAsset level, bool enemy)
        {
            var units = enemy ? level.BlueUnits : level.RedUnits;
            if (units == null) return 0;

            long cost = 0;
            foreach (var unit in units)
            {
                if (unit != null && unit.m_unitBlueprint != null)
                    cost += unit.m_unitBlueprint.GetUnitCost(true);
            }
            return (int)cost;
        }

        /// <summary>
        /// Returns 1-based ranks in the original order, giving tied values the average of the
        /// positions they occupy. Example: values 10, 20, 20, 30 yield 1, 2.5, 2.5, 4. An empty
        /// array returns an empty array.
        /// </summary>
        private static float[] AverageRanks(int[] values)
        {
            // OrderBy is a stable sort, so indexes with equal values stay in input order, and each
            // run of ties is contiguous in order.
            var order = Enumerable.Range(0, values.Length).OrderBy(i => values[i]).ToArray();
            var result = new float[values.Length];
            int start = 0;
            while (start < order.Length)
            {
                int end = start;
                while (end + 1 < order.Length && values[order[end + 1]] == values[order[start]]) end++;
                // Positions start and end are zero-based, so their midpoint plus one gives the
                // 1-based average rank; positions 1 and 2 give 2.5.
                float average = ((start + end) / 2f) + 1f;
                for (int i = start; i <= end; i++) result[order[i]] = average;
                start = end + 1;
            }
            return result;
        }

        /// <summary>
        /// Writes through Unity's log with a fixed prefix so static patch code can log without the
        /// instance Logger.
        /// </summary>
        private static void LoggerStatic(string message)
        {
            UnityEngine.Debug.Log("[CustomContentRoguelike] " + message);
        }

        /// <summary>
        /// Rewrites the first call to oldMethod so it calls newMethod instead. If the call just
        /// before it is ContentDatabase.get_LandfallContentDatabase, that call is removed, so the
        /// ContentDatabase reference already on the stack becomes the receiver of the new call. It
        /// throws when either method or the call site is not found.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReplaceInstanceCall(
            IEnumerable<CodeInstruction> source,
            Type oldOwner,
            string oldMethodName,
            Type newOwner,
            string newMethodName)
        {
            var list = source.ToList();
            var oldMethod = AccessTools.Method(oldOwner, oldMethodName);
            var newMethod = AccessTools.Method(newOwner, newMethodName);
            if (oldMethod == null) throw new Exception("Old method not found: " + oldOwner.FullName + "." + oldMethodName);
            if (newMethod == null) throw new Exception("New method not found: " + newOwner.FullName + "." + newMethodName);

            bool replaced = false;
            for (int i = 0; i < list.Count; i++)
            {
                // Only the first matching call is rewritten, because the loop breaks right after
                // the replacement.
                if (list[i].Calls(oldMethod))
                {
                    if (i > 0)
                    {
                        var previousMethod = list[i - 1].operand as MethodInfo;
                        if (previousMethod != null && previousMethod.Name == "get_LandfallContentDatabase" && previousMethod.DeclaringType == typeof(ContentDatabase))
                        {
                            // Removing the getter shifts later instructions down by one, so i is
                            // decremented to keep pointing at the matched call.
                            list.RemoveAt(i - 1);
                            i--;
                        }
                    }
                    // Call is used instead of Callvirt; the receiver is the ContentDatabase
                    // reference left on the stack, so the arguments still line up after the getter
                    // is removed.
                    list[i].opcode = OpCodes.Call;
                    list[i].operand = newMethod;
                    replaced = true;
                    break;
                }
            }

            if (!replaced) throw new Exception("Could not find call " + oldOwner.FullName + "." + oldMethodName + " in target method.");
            return list;
        }
    }
}
