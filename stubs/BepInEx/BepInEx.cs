/*
 * Stand-in for the BepInEx mod loader: the plug-in attributes, the base class a plug-in derives
 * from, its log and its .cfg configuration file, and the folder that holds config files. It holds
 * only what the plug-in calls. The host loads the plug-in's dependencies and adds the plug-in to a
 * GameObject, as the loader does.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        /// <summary>The folder for config files: BepInEx/config under the game's folder, here the current one.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>The config file and the log are named after the plug-in's BepInPlugin attribute.</summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes to standard output, the game's log.</summary>
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogWarning(object data)
        {
            Console.WriteLine("[Warning:" + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A .cfg file: "[Section]" lines, then for each setting its "## description" and
    /// "Key = Value". Values in the file win over the defaults; a setting missing from the file is
    /// written to it with its default.
    /// </summary>
    public sealed class ConfigFile
    {
        private sealed class Setting
        {
            public string Section;
            public string Key;
            public string Description;
            public string Value;
        }

        private readonly string path;
        private readonly List<Setting> settings = new List<Setting>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = string.Empty;
            string description = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.StartsWith("## ")) description = line.Substring(3);
                else if (!line.StartsWith("#") && equals > 0)
                {
                    settings.Add(new Setting { Section = section, Key = line.Substring(0, equals).Trim(), Description = description, Value = line.Substring(equals + 1).Trim() });
                    description = null;
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            Setting setting = settings.FirstOrDefault(s => s.Section == section && s.Key == key);
            if (setting != null)
            {
                setting.Description = description;
                T value;
                if (TryParse(setting.Value, out value)) return new ConfigEntry<T>(value);
                setting.Value = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            }
            else
            {
                settings.Add(new Setting { Section = section, Key = key, Description = description, Value = Convert.ToString(defaultValue, CultureInfo.InvariantCulture) });
            }
            Save();
            return new ConfigEntry<T>(defaultValue);
        }

        /// <summary>Enums are read by name, ignoring case; other values in the invariant culture.</summary>
        private static bool TryParse<T>(string text, out T value)
        {
            value = default(T);
            try
            {
                value = typeof(T).IsEnum
                    ? (T)Enum.Parse(typeof(T), text, true)
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is OverflowException || e is InvalidCastException)
            {
                return false;
            }
        }

        private void Save()
        {
            List<string> lines = new List<string>();
            foreach (IGrouping<string, Setting> group in settings.GroupBy(s => s.Section))
            {
                if (lines.Count > 0) lines.Add(string.Empty);
                lines.Add("[" + group.Key + "]");
                foreach (Setting setting in group)
                {
                    lines.Add(string.Empty);
                    if (!string.IsNullOrEmpty(setting.Description)) lines.Add("## " + setting.Description);
                    lines.Add(setting.Key + " = " + setting.Value);
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }

    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
