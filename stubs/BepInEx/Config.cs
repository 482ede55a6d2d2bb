// Stand-in for BepInEx's configuration: a .cfg file of [Section] / Key = Value lines; Bind reads
// the saved value, and every bound entry (and any saved line not bound yet) is written back.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// There is no check here that MinValue is below MaxValue, unlike BepInEx, which throws an
        /// ArgumentException for such a range.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDescription description)
        {
            ConfigFile = file;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDescription Description { get; }
        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, T defaultValue, ConfigDescription description)
            : base(file, description)
        {
            _value = Clamp(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                _value = Clamp(value);
                // This stub saves on every assignment. BepInEx saves only when SaveOnConfigSet is
                // true, and it also raises SettingChanged events, which this stub lacks.
                ConfigFile.Save();
            }
        }

        private T Clamp(T value) => Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        public override string GetSerializedValue()
            => _value is bool b ? (b ? "true" : "false") : Convert.ToString(_value, CultureInfo.InvariantCulture) ?? "";

        public override void SetSerializedValue(string value)
        {
            // A value that cannot be parsed is dropped silently here; BepInEx logs a warning and
            // keeps the current value.
            try { _value = Clamp((T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value.Trim())); }
            catch (Exception) { }
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();
        private readonly bool _saveOnInit;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            _saveOnInit = saveOnInit;
            ReadSaved();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Binding a key again returns the entry bound first.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, defaultValue, configDescription);
            if (_orphans.TryGetValue((section, key), out var saved))
            {
                entry.SetSerializedValue(saved);
                _orphans.Remove((section, key));
            }
            _entries[(section, key)] = entry;
            if (_saveOnInit) Save();
            return entry;
        }

        /// <summary>Saved values wait here until their key is bound.</summary>
        private void ReadSaved()
        {
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                _orphans[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// Writes only the description lines. A BepInEx file also carries a plug-in header and each
        /// setting's type and default value.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            var rows = _entries.Select(kv => (kv.Key.Item1, kv.Key.Item2, kv.Value.GetSerializedValue(), kv.Value.Description?.Description ?? ""))
                .Concat(_orphans.Select(kv => (kv.Key.Item1, kv.Key.Item2, kv.Value, "")));
            foreach (var group in rows.GroupBy(r => r.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var (_, key, value, description) in group)
                {
                    if (description.Length > 0) sb.Append("## ").Append(description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append(key).Append(" = ").Append(value).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
