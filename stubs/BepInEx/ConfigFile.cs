// Stand-in for BepInEx 5 (namespace BepInEx.Configuration): the config file with its definitions and
// descriptions. The file is BepInEx's plain text form: [Section] headers, and per entry its
// "## description", "# Setting type", "# Default value" and acceptable-values comment lines, then
// "Key = value". Values found in the file are read back when their entry is bound.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly List<ConfigEntryBase> _order = new List<ConfigEntryBase>();
        // Values read from the file whose entries are not bound (yet); written back on Save.
        readonly Dictionary<ConfigDefinition, string> _unbound = new Dictionary<ConfigDefinition, string>();
        readonly object _lock = new object();

        public string ConfigFilePath { get; }

        // Save after every change of a value (and after binding an entry the file lacks).
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            if (File.Exists(ConfigFilePath)) Load();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            ConfigEntry<T> entry;
            bool inFile;
            lock (_lock)
            {
                if (_entries.TryGetValue(def, out var bound))
                {
                    if (bound is ConfigEntry<T> same) return same;
                    throw new ArgumentException($"{def} is already bound as {bound.SettingType.Name}.");
                }
                entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
                inFile = _unbound.Remove(def, out var text);
                if (inFile) entry.Load(text);
                _entries.Add(def, entry);
                _order.Add(entry);
            }
            // An entry the file lacks is written out at once, so the file lists every setting.
            if (!inFile && SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            var sections = new List<string>();
            var bodies = new Dictionary<string, StringBuilder>();
            StringBuilder Body(string section)
            {
                if (!bodies.TryGetValue(section, out var sb))
                {
                    sections.Add(section);
                    bodies[section] = sb = new StringBuilder();
                }
                return sb;
            }

            lock (_lock)
            {
                foreach (var e in _order)
                {
                    var sb = Body(e.Definition.Section);
                    if (e.Description.Description.Length > 0)
                        foreach (var line in e.Description.Description.Split('\n'))
                            sb.Append("## ").AppendLine(line.TrimEnd('\r'));
                    sb.Append("# Setting type: ").AppendLine(e.SettingType.Name);
                    sb.Append("# Default value: ").AppendLine(ConfigText.Write(e.DefaultValue));
                    if (e.Description.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    sb.AppendLine();
                    sb.Append(e.Definition.Key).Append(" = ").AppendLine(e.GetSerializedValue());
                    sb.AppendLine();
                }
                foreach (var u in _unbound)
                    Body(u.Key.Section).Append(u.Key.Key).Append(" = ").AppendLine(u.Value).AppendLine();

                var text = new StringBuilder();
                // Sections come out in the order their first entry was bound, then the order of
                // sections first seen among unbound values; BepInEx instead writes its sections
                // sorted by name.
                foreach (var s in sections) text.Append('[').Append(s).AppendLine("]").AppendLine().Append(bodies[s]);
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        void Load()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _unbound[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }
    }

    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            // Only null is rejected here; BepInEx also throws ArgumentException for a section or
            // key with leading or trailing whitespace or characters such as '=', '[', ']' or a
            // newline.
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        // Tags are for configuration managers; nothing here reads them.
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // The tags argument is dropped, and there is no Tags property to read them back,
            // unlike BepInEx's ConfigDescription, which keeps them in its Tags property.
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
        }

        internal static readonly ConfigDescription Empty = new ConfigDescription("");
    }
}
