// Stand-in for the mod loader's configuration (BepInEx 6): a .cfg file of [Section] headers, "## description"
// comments and "Key = value" lines, really read and written. The lines of keys nobody has bound stay across saves.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public record ConfigDefinition(string Section, string Key);

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object? Clamp(object? value);
    }

    /// A value off the list becomes the list's first.
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] _values;

        public AcceptableValueList(params T[] acceptableValues) => _values = acceptableValues;

        internal override object? Clamp(object? value) => value is T v && Array.IndexOf(_values, v) >= 0 ? v : _values[0];
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }

        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, description) => _value = Accept(defaultValue);

        public T Value
        {
            get => _value;
            set
            {
                value = Accept(value);
                if (Equals(_value, value))
                    return;
                _value = value;
                ConfigFile.Changed(this);
            }
        }

        private T Accept(T value) => Description.AcceptableValues is { } values ? (T)values.Clamp(value)! : value;

        public override string GetSerializedValue() => Convert.ToString(_value, CultureInfo.InvariantCulture) ?? "";

        /// <summary>
        /// Text that does not convert makes Convert.ChangeType throw here, while BepInEx catches
        /// the failure, logs a warning and keeps the old value.
        /// </summary>
        public override void SetSerializedValue(string value) => Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<ConfigEntryBase> _entries = new();
        // The values of the file's lines that no entry is bound to.
        private readonly Dictionary<ConfigDefinition, string> _unbound = new();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(_path))
                return;
            var section = "";
            foreach (var line in File.ReadAllLines(_path).Select(l => l.Trim()))
            {
                if (line.StartsWith('[') && line.EndsWith(']'))
                    section = line[1..^1];
                else if (!line.StartsWith('#') && line.IndexOf('=') is var equals and > 0)
                    _unbound[new ConfigDefinition(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
            }
        }

        /// Whether every change of a value writes the file.
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>
        /// Handlers get EventArgs.Empty in this stub, where BepInEx passes SettingChangedEventArgs
        /// naming the changed entry.
        /// </summary>
        public event EventHandler? SettingChanged;

        /// <summary>
        /// A section and key never bound throw InvalidOperationException from First here, unlike
        /// BepInEx, whose dictionary lookup throws KeyNotFoundException.
        /// </summary>
        public ConfigEntryBase this[string section, string key] => _entries.First(e => e.Definition == new ConfigDefinition(section, key));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            // The file's line, where there is one, gives the value; not bound yet, the entry raises no change.
            if (_unbound.Remove(entry.Definition, out var text))
                entry.SetSerializedValue(text);
            _entries.Add(entry);
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        public bool Remove(ConfigDefinition key) => _unbound.Remove(key) | _entries.RemoveAll(e => e.Definition == key) > 0;

        public void Save()
        {
            var text = new StringBuilder();
            var lines = _entries.Select(e => (e.Definition, Value: e.GetSerializedValue(), e.Description.Description))
                .Concat(_unbound.Select(u => (Definition: u.Key, u.Value, Description: "")));
            foreach (var section in lines.GroupBy(l => l.Definition.Section))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (var (definition, value, description) in section)
                {
                    if (description.Length > 0)
                        text.Append("## ").AppendLine(description);
                    text.Append(definition.Key).Append(" = ").AppendLine(value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, text.ToString());
        }

        internal void Changed(ConfigEntryBase entry)
        {
            if (!_entries.Contains(entry))
                return;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            if (SaveOnConfigSet)
                Save();
        }
    }
}
