/*
 * Stand-in for the plug-in loader's settings (BepInEx.Configuration): typed entries bound to a
 * plain .cfg file that a user can edit. The file holds "[Section]" headers and "Key = value" lines;
 * lines starting with '#' are comments. Values read from the file, or set at runtime, that the
 * entry's acceptable values refuse are replaced by the first acceptable value, with a warning.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key)
    {
        public override string ToString() => $"[{Section}] {Key}";
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract bool IsValid(object value);
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        /// <summary>
        /// BepInEx's AcceptableValueList throws on a null or empty list. This stub accepts one, and
        /// Clamp on an empty list would then fail on the first index.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;

        public T[] AcceptableValues { get; }
        public override bool IsValid(object value) => value is T typed && AcceptableValues.Contains(typed);
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public abstract class ConfigEntryBase
    {
        internal static readonly ManualLogSource Log = new("BepInEx");

        /// <summary>
        /// BepInEx throws an ArgumentException when the acceptable values are of a type other than
        /// the setting's type. This stub does no such check.
        /// </summary>
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        public event EventHandler SettingChanged;

        public string GetSerializedValue() => Serialize(BoxedValue);

        internal static string Serialize(object value) =>
            value is bool flag ? flag ? "true" : "false" : Convert.ToString(value, CultureInfo.InvariantCulture);

        public void SetSerializedValue(string value)
        {
            object parsed;
            try
            {
                parsed = TypeDescriptor.GetConverter(SettingType).ConvertFromInvariantString(value.Trim());
            }
            catch (Exception e)
            {
                Log.LogWarning($"Value '{value}' of {Definition} cannot be read as {SettingType.Name} and is ignored: {e.Message}");
                return;
            }
            BoxedValue = parsed;
        }

        protected object ClampValue(object value)
        {
            AcceptableValueBase acceptable = Description.AcceptableValues;
            if (acceptable == null || acceptable.IsValid(value))
                return value;
            object clamped = acceptable.Clamp(value);
            Log.LogWarning($"Value '{value}' of {Definition} is not acceptable; '{clamped}' is used instead.");
            return clamped;
        }

        protected void OnSettingChanged()
        {
            if (ConfigFile.SaveOnConfigSet)
                ConfigFile.Save();
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _typedValue = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => _typedValue;
            set
            {
                T clamped = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(clamped, _typedValue))
                    return;
                _typedValue = clamped;
                OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public sealed class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
        /// <summary>Values read from the file for settings not bound yet.</summary>
        readonly Dictionary<ConfigDefinition, string> _unbound = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
                Reload();
            if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntryBase this[string section, string key] => _entries[new ConfigDefinition(section, key)];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition definition = new(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
                return (ConfigEntry<T>)existing;
            ConfigEntry<T> entry = new(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (_unbound.Remove(definition, out string stored))
                entry.SetSerializedValue(stored);
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith('#') || line.Length == 0)
                    continue;
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1];
                    continue;
                }
                int split = line.IndexOf('=');
                if (split > 0)
                    _unbound[new ConfigDefinition(section, line[..split].Trim())] = line[(split + 1)..].Trim();
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
            using StreamWriter writer = new(ConfigFilePath);
            IEnumerable<string> sections = _entries.Keys.Concat(_unbound.Keys).Select(d => d.Section).Distinct().Order();
            foreach (string section in sections)
            {
                writer.WriteLine($"[{section}]");
                writer.WriteLine();
                foreach (ConfigEntryBase entry in _entries.Values.Where(e => e.Definition.Section == section))
                {
                    writer.WriteLine("## " + entry.Description.Description);
                    writer.WriteLine("# Setting type: " + entry.SettingType.Name);
                    writer.WriteLine("# Default value: " + Serialize(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null)
                        writer.WriteLine(entry.Description.AcceptableValues.ToDescriptionString());
                    writer.WriteLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}");
                    writer.WriteLine();
                }
                foreach (KeyValuePair<ConfigDefinition, string> item in _unbound.Where(i => i.Key.Section == section))
                    writer.WriteLine($"{item.Key.Key} = {item.Value}");
            }
        }

        static string Serialize(object value) => ConfigEntryBase.Serialize(value);
    }
}
