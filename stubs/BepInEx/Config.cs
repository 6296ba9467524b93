// Stands in for BepInEx 5's configuration: ConfigFile keeps a real .cfg file (sections, keys, descriptions,
// accepted ranges), Bind reads a stored value or the default, setting a value saves the file, and ContainsKey
// also sees keys the file holds that nothing has bound yet.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section + "\u0001" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be larger than minValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription desc)
        {
            ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue; Description = desc ?? ConfigDescription.Empty;
        }
        protected object ClampValue(object v) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(v) : v;
        public string GetSerializedValue() => ConfigFile.Write(BoxedValue);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = ConfigFile.Read(value, SettingType); }
            catch (Exception e) { Logging.Logger.Write(Logging.LogLevel.Warning, "Config", $"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc)
            : base(file, def, typeof(T), defaultValue, desc)
        {
            _value = (T)ClampValue(defaultValue);
        }
        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                // Unlike BepInEx, a changed value raises no SettingChanged event on the entry or
                // the file; it only saves.
                ConfigFile.OnSettingChanged();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        private readonly object _gate = new object();
        private string ConfigFilePath { get; }
        /// <summary>
        /// Fixed to true in this stub; in BepInEx SaveOnConfigSet is a public settable property
        /// defaulting to true, so saving on every bind and change can be turned off there.
        /// </summary>
        private bool SaveOnConfigSet => true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>True for a bound key and for one the file holds that nothing has bound yet.</summary>
        public bool ContainsKey(ConfigDefinition key) { lock (_gate) return _entries.ContainsKey(key) || _orphans.ContainsKey(key); }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(ConfigDefinition def, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (_gate)
            {
                if (_entries.TryGetValue(def, out var existing))
                    return existing as ConfigEntry<T> ?? throw new InvalidOperationException($"{def} is bound as {existing.SettingType.Name}");
                var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
                _entries[def] = entry;
                if (_orphans.TryGetValue(def, out var stored)) { entry.SetSerializedValue(stored); _orphans.Remove(def); }
            }
            if (SaveOnConfigSet) Save();
            return _entries[def] as ConfigEntry<T>;
        }

        internal void OnSettingChanged() { if (SaveOnConfigSet) Save(); }

        private void Reload()
        {
            lock (_gate)
            {
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue(def, out var e)) e.SetSerializedValue(value);
                    else _orphans[def] = value;
                }
            }
        }

        public void Save()
        {
            lock (_gate)
            {
                var sb = new StringBuilder();
                if (_owner != null)
                    sb.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n\n");
                var all = _entries.Keys.Select(d => (d, (ConfigEntryBase)_entries[d], (string)null))
                    .Concat(_orphans.Select(o => (o.Key, (ConfigEntryBase)null, o.Value)));
                foreach (var sec in all.GroupBy(x => x.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.Append('[').Append(sec.Key).Append("]\n\n");
                    foreach (var (def, e, stored) in sec.OrderBy(x => x.Item1.Key, StringComparer.Ordinal))
                    {
                        if (e != null)
                        {
                            foreach (var l in e.Description.Description.Split('\n')) if (l.Length > 0) sb.Append("## ").Append(l.TrimEnd('\r')).Append('\n');
                            sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                            sb.Append("# Default value: ").Append(Write(e.DefaultValue)).Append('\n');
                            if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                            else if (e.SettingType.IsEnum) sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.SettingType))).Append('\n');
                        }
                        sb.Append(def.Key).Append(" = ").Append(e != null ? e.GetSerializedValue() : stored).Append("\n\n");
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(true));
            }
        }

        internal static string Write(object v)
        {
            switch (v)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return v.ToString();
            }
        }

        internal static object Read(string s, Type t)
        {
            if (t == typeof(string))
            {
                var sb = new StringBuilder();
                for (int i = 0; i < s.Length; i++)
                {
                    if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                    char c = s[++i];
                    sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
                }
                return sb.ToString();
            }
            if (t == typeof(bool)) return bool.Parse(s);
            if (t.IsEnum) return Enum.Parse(t, s, true);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }
}
