// Small working replacement for BepInEx's config file, written from the plugin's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string _path;
        // Read at the start, so an entry bound later still gets its file value.
        private readonly Dictionary<string, string> _fileValues = new();
        private readonly List<(string Section, string Key, string Description, object Entry, Func<string> Text)> _entries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            if (File.Exists(_path))
            {
                string section = string.Empty;
                foreach (string line in File.ReadAllLines(_path).Select(l => l.Trim()))
                {
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]"))
                        section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && equals > 0)
                        _fileValues[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
            else if (saveOnInit)
                Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            object bound = _entries.FirstOrDefault(e => e.Section == section && e.Key == key).Entry;
            if (bound != null)
                return (ConfigEntry<T>)bound;

            T value = defaultValue;
            // A hand-edited value that does not parse leaves the default.
            if (_fileValues.TryGetValue(section + "\n" + key, out string text))
            {
                try { value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch { }
            }
            var entry = new ConfigEntry<T>(this, value);
            _entries.Add((section, key, description, entry, () => Convert.ToString(entry.Value, CultureInfo.InvariantCulture)));
            Save();
            return entry;
        }

        /// <summary>
        /// Writes back only the entries bound so far, so keys read from the file but not yet bound
        /// are dropped from disk; BepInEx instead keeps such orphaned entries and writes them back
        /// on save.
        /// </summary>
        internal void Save()
        {
            var text = new StringBuilder();
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                text.AppendLine("[" + section.Key + "]");
                foreach (var e in section)
                    text.AppendLine("## " + e.Description).AppendLine(e.Key + " = " + e.Text()).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllText(_path, text.ToString());
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            _file = file;
            _value = value;
        }

        // Saved at once, so the plugin's migrations stay on disk.
        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                _file.Save();
            }
        }
    }
}
