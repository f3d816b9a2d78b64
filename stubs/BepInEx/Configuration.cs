// Stand-in for BepInEx's configuration: entries bound by section and key, ranges that clamp,
// change events, and the .cfg text file they are saved in and read back from.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override string ToString() => Section + "." + Key;
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// This stub drops the tags, while BepInEx keeps them in the description's Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// Any bounds are accepted here, even equal or reversed ones. BepInEx throws
        /// ArgumentException unless the minimum is below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
        public override string ToDescriptionString() => $"# Acceptable value range: From {Text.Write(MinValue)} to {Text.Write(MaxValue)}";
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue; Description = description;
        }

        /// <summary>
        /// SetSerializedValue below throws on text that does not parse, whereas BepInEx logs a
        /// warning and keeps the old value.
        /// </summary>
        public string GetSerializedValue() => Text.Write(BoxedValue);
        /// <summary>Sets the value from its text, as the config manager does.</summary>
        public void SetSerializedValue(string value) => BoxedValue = Text.Read(value, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription description)
            : base(file, def, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                var v = Clamp(value);
                if (Equals(v, _value)) return;
                _value = v;
                // Every change saves the file here, with no SaveOnConfigSet switch to turn that
                // off. The entry has no SettingChanged event of its own, as it has in BepInEx.
                ConfigFile.Changed(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        T Clamp(T v) => Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;

        internal void Load(T v) => _value = Clamp(v);
    }

    public sealed class ConfigFile
    {
        readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>();
        readonly Dictionary<string, string> _stored = new Dictionary<string, string>();
        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>
        /// An unbound section and key give null here, where BepInEx's indexer throws
        /// KeyNotFoundException.
        /// </summary>
        public ConfigEntryBase this[string section, string key] => _entries.TryGetValue(section + "\n" + key, out var e) ? e : null;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            string id = section + "\n" + key;
            if (_entries.TryGetValue(id, out var known)) return (ConfigEntry<T>)known;
            var e = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            if (_stored.TryGetValue(id, out var text))
            {
                try { e.Load((T)Text.Read(text, typeof(T))); } catch (Exception) { }
            }
            _entries[id] = e;
            Save();
            return e;
        }

        internal void Changed(ConfigEntryBase e)
        {
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(e));
        }

        /// <summary>Reads the file's values; entries bound already take them at once.</summary>
        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                _stored[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            foreach (var kv in _entries)
                if (_stored.TryGetValue(kv.Key, out var text)) kv.Value.SetSerializedValue(text);
        }

        public void Save()
        {
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            // Only bound entries are written, so values read from the file for settings not yet
            // bound drop out of it. BepInEx writes those back too.
            foreach (var group in _entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group)
                {
                    if (e.Description.Description.Length > 0) sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(Text.Write(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    else if (e.SettingType.IsEnum) sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.SettingType))).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    /// <summary>Values as the .cfg file writes them: invariant numbers, lower-case booleans, enum names.</summary>
    internal static class Text
    {
        public static string Write(object v) => v switch
        {
            null => "",
            bool b => b ? "true" : "false",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            IFormattable x => x.ToString(null, CultureInfo.InvariantCulture),
            _ => v.ToString(),
        };

        public static object Read(string s, Type t)
        {
            if (t == typeof(string)) return s;
            if (t.IsEnum) return Enum.Parse(t, s.Trim(), true);
            if (t == typeof(bool)) return bool.Parse(s.Trim());
            return Convert.ChangeType(s.Trim(), t, CultureInfo.InvariantCulture);
        }
    }
}
