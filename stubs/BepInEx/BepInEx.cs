// Small working replacement for the BepInEx mod loader's API (plugin base, attributes, config file, logging).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is ignored here; BepInEx parses it and keeps it as the plugin's version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// The GUID is discarded, so this stub neither checks nor orders dependencies. BepInEx
        /// loads the named plugin first and skips this one if it is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
            Logger = new ManualLogSource(meta.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public record ConfigDefinition(string Section, string Key);

    public class ConfigDescription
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
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }

        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {ConfigEntryBase.Write(MinValue)} to {ConfigEntryBase.Write(MaxValue)}";
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, object defaultValue, ConfigDescription description)
        {
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Write(BoxedValue);
        /// <summary>
        /// A value that cannot be converted throws out of Bind here, while BepInEx logs a warning
        /// and keeps the default.
        /// </summary>
        public void SetSerializedValue(string value) => BoxedValue = value;

        internal static string Write(object v) => v switch
        {
            bool b => b ? "true" : "false",
            Enum e => e.ToString(),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v?.ToString() ?? ""
        };

        internal static object Read(object v, Type t) => v is string s
            ? t.IsEnum ? Enum.Parse(t, s, true) : Convert.ChangeType(s, t, CultureInfo.InvariantCulture)
            : t.IsEnum ? Enum.ToObject(t, v) : Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, defaultValue, description)
        {
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                // Setting a value here only raises SettingChanged, and the file is written only by
                // Bind or Save. BepInEx, by default, also saves the file on each change.
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override Type SettingType => typeof(T);

        public override object BoxedValue
        {
            get => Value;
            set => Value = value is T t ? t : (T)Read(value, typeof(T));
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
        private readonly Dictionary<ConfigDefinition, string> _saved = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                    else if (!line.StartsWith('#') && eq > 0) _saved[new(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
                }
            }
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntryBase this[string section, string key] => _entries[new(section, key)];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(def, defaultValue, configDescription ?? new ConfigDescription(""));
            if (_saved.Remove(def, out string saved)) entry.SetSerializedValue(saved);
            _entries[def] = entry;
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            // Only bound entries are written, so keys read from an existing file but never bound
            // are lost on the next save. BepInEx writes such orphaned entries back.
            foreach (var group in _entries.Values.GroupBy(e => e.Definition.Section))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description.Description))
                        sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigEntryBase.Write(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
