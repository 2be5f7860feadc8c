// Stand-in for the mod loader, which can't be had here: the plugin attribute, the plugin base class,
// its console logger and its config file.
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
        /// <summary>
        /// The Version argument is dropped here, while BepInEx keeps it as the plugin's version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public sealed class PluginInfo
    {
        /// <summary>
        /// The plugin's DLL.
        /// </summary>
        public string Location { get; internal set; }
    }

    /// <summary>
    /// Sets up what the mod loader hands a plugin before its Awake runs.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;

        public ManualLogSource(string source) => this.source = source;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);

        /// <summary>
        /// Writes straight to standard output, so a test can capture it with Console.SetOut;
        /// BepInEx instead passes messages to its registered log listeners.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine("[" + level + " : " + source + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Settings kept as "Key = value" lines under "[Section]" headers, which a user may edit.
    /// </summary>
    public sealed class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = Path.GetFullPath(path);
            if (!File.Exists(this.path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(this.path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && equals > 0)
                    stored[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding a key again returns the entry already bound; a new one takes its value from the
        /// file when the file holds one that reads as T.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            ConfigEntryBase bound = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (bound != null) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(section, key, description) { Value = defaultValue };
            string text;
            if (stored.TryGetValue(section + "\n" + key, out text))
            {
                try
                {
                    entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    // A value that doesn't read as T leaves the default, which the save writes back.
                }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section)
                {
                    lines.Add("");
                    // Only the description is written above each key; BepInEx also writes comment
                    // lines with the setting's type and default value.
                    lines.Add("## " + entry.Description.Description);
                    lines.Add(entry.Key + " = " + Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture));
                }
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(string section, string key, ConfigDescription description)
            : base(section, key, description)
        {
        }

        /// <summary>
        /// Clamped to the entry's acceptable range, if it has one.
        /// </summary>
        public T Value
        {
            get { return value; }
            // Setting Value here only clamps and stores; BepInEx also raises SettingChanged and
            // can save the file.
            set { this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value); }
        }

        public override object BoxedValue => value;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        public override object Clamp(object value) =>
            min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }
}
