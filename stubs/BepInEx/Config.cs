// Stand-in for the BepInEx loader's config file (not the loader itself): reads and writes
// "[Section]" / "Key = value" files, binds typed entries and keeps unclaimed values as orphans.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) { return other != null && other.Section == Section && other.Key == Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
    }

    public abstract class AcceptableValueBase
    {
        public abstract string Describe();
    }

    public class AcceptableValueList<T> : AcceptableValueBase
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        public override string Describe() { return string.Join(", ", AcceptableValues); }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract Type SettingType { get; }
        internal abstract string Serialized { get; }
        internal abstract string DefaultSerialized { get; }

        internal static string Serialize(object v) { return v is bool b ? (b ? "true" : "false") : Convert.ToString(v); }

        /// <summary>
        /// Only string, bool and enum values are parsed here, so a stored int or float is left at
        /// its default; BepInEx's own converter also reads the numeric types.
        /// </summary>
        internal static bool TryParse(Type t, string s, out object v)
        {
            v = null;
            s = s.Trim();
            if (t == typeof(string)) v = s;
            else if (t == typeof(bool) && bool.TryParse(s, out bool b)) v = b;
            else if (t.IsEnum && Enum.GetNames(t).Any(n => n.Equals(s, StringComparison.OrdinalIgnoreCase))) v = Enum.Parse(t, s, true);
            return v != null;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, T defaultValue) { this.file = file; DefaultValue = defaultValue; value = defaultValue; }

        public T DefaultValue { get; }
        public override Type SettingType { get { return typeof(T); } }
        internal override string Serialized { get { return Serialize(value); } }
        internal override string DefaultSerialized { get { return Serialize(DefaultValue); } }
        public event EventHandler SettingChanged;

        // A change is announced and saved.
        public T Value
        {
            get { return value; }
            set
            {
                // The value is stored as given, with no clamping to AcceptableValues, unlike
                // BepInEx, which clamps a new value to its acceptable values before comparing it.
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                file.Save();
            }
        }

        internal void Load(string s) { if (TryParse(typeof(T), s, out object v)) value = (T)v; }
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file that no Bind has claimed.
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq > 0) OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var def = new ConfigDefinition(section, key);
            var found = entries.FirstOrDefault(e => e.Definition.Equals(def));
            if (found != null) return (ConfigEntry<T>)found;
            var entry = new ConfigEntry<T>(this, defaultValue) { Definition = def, Description = configDescription };
            if (OrphanedEntries.TryGetValue(def, out string stored))
            {
                OrphanedEntries.Remove(def);
                entry.Load(stored);
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        // Each bound entry with its description, type and default, then the orphans, by section.
        public void Save()
        {
            var text = new StringBuilder();
            // Sections are written in the order in which they first appear, bound ones before
            // orphan-only ones; BepInEx writes them sorted by name.
            var sections = entries.Select(e => e.Definition.Section).Concat(OrphanedEntries.Keys.Select(k => k.Section)).Distinct();
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n");
                foreach (ConfigEntryBase e in entries.Where(e => e.Definition.Section == section))
                {
                    text.Append("\n## ").Append(e.Description.Description).Append('\n');
                    text.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(e.DefaultSerialized).Append('\n');
                    if (e.Description.AcceptableValues != null)
                        text.Append("# Acceptable values: ").Append(e.Description.AcceptableValues.Describe()).Append('\n');
                    else if (e.SettingType.IsEnum)
                        text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.SettingType))).Append('\n');
                    text.Append(e.Definition.Key).Append(" = ").Append(e.Serialized).Append('\n');
                }
                foreach (KeyValuePair<ConfigDefinition, string> o in OrphanedEntries.Where(o => o.Key.Section == section))
                    text.Append('\n').Append(o.Key.Key).Append(" = ").Append(o.Value).Append('\n');
                text.Append('\n');
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
