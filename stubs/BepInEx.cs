/*
 * Stand-in for the BepInEx plug-in loader (BepInEx, BepInEx.Configuration, BepInEx.Logging), which
 * is not on these machines. Only the members the plug-in calls: the plug-in attributes,
 * BaseUnityPlugin with Config and Logger, a ConfigFile that loads and saves "<GUID>.cfg" in
 * Paths.ConfigPath and keeps entries not yet bound as orphaned, and a console log source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility : Attribute
    {
        public string IncompatibilityGUID { get; }
        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
    }

    /// <summary>The loader's folders; the host may point ConfigPath elsewhere before loading.</summary>
    public static class Paths
    {
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Writes straight to the console; BepInEx's ManualLogSource hands the message to its
        /// registered log listeners instead.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + SourceName + "] " + data);
        public void LogError(object data) => Console.WriteLine("[Error  :" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; } public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public abstract class AcceptableValueBase { }
    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
    }

    public sealed class ConfigDescription
    {
        public string Description { get; } public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        protected ConfigEntryBase(ConfigDefinition definition, ConfigDescription description) { Definition = definition; Description = description; }
        public abstract string GetSerializedValue();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// A plain property here: setting it neither clamps to an AcceptableValueRange, raises
        /// SettingChanged nor saves the file, all of which BepInEx's ConfigEntry does.
        /// </summary>
        public T Value { get; set; }
        internal ConfigEntry(ConfigDefinition definition, T value, ConfigDescription description) : base(definition, description) { Value = value; }
        public override string GetSerializedValue() => Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>Values read from the file whose setting has not been bound yet.</summary>
        Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>Reads "[Section]" headers and "Key = Value" lines; '#' starts a comment.</summary>
        public void Reload()
        {
            string section = "";
            // Only fills the orphaned entries, so a setting already bound keeps its value, whereas
            // BepInEx's Reload writes the file's value into bound entries.
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int split = line.IndexOf('=');
                if (split <= 0) continue;
                OrphanedEntries[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>A value read from the file for the same section and key replaces the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Nothing is saved here, whereas BepInEx's Bind saves the file after adding an entry
            // when SaveOnConfigSet is on.
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;
            T value = defaultValue;
            if (OrphanedEntries.TryGetValue(definition, out string text))
            {
                value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                OrphanedEntries.Remove(definition);
            }
            var entry = new ConfigEntry<T>(definition, value, configDescription);
            entries[definition] = entry;
            return entry;
        }

        public bool Remove(ConfigDefinition key) => entries.Remove(key);

        /// <summary>Writes bound and orphaned entries, grouped by section in name order.</summary>
        public void Save()
        {
            var sections = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            void Put(ConfigDefinition definition, string value, string description)
            {
                if (!sections.TryGetValue(definition.Section, out List<string> lines)) sections[definition.Section] = lines = new List<string>();
                if (!string.IsNullOrEmpty(description)) foreach (string line in description.Split('\n')) lines.Add("## " + line);
                lines.Add(definition.Key + " = " + value);
                lines.Add("");
            }
            foreach (var entry in entries.Values) Put(entry.Definition, entry.GetSerializedValue(), entry.Description?.Description);
            foreach (var orphan in OrphanedEntries) Put(orphan.Key, orphan.Value, null);
            var text = new StringBuilder();
            foreach (var section in sections) { text.Append('[').Append(section.Key).Append("]\n\n"); foreach (string line in section.Value) text.Append(line).Append('\n'); }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
