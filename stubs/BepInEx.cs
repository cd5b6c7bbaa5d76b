// Stand-in for BepInEx 6 (IL2CPP), the mod loader that hosts the plugin: its attribute, base class, log and cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped here, while BepInEx keeps it on the attribute as its
        /// Version property.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Log = new ManualLogSource(info.Name);
            // Relative to the folder the program runs in, as BepInEx keeps it beside the game.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_name;

        public ManualLogSource(string name) { m_name = name; }

        public void LogInfo(object data) { Write("Info   ", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error  ", data); }

        private void Write(string level, object data) { Console.WriteLine("[" + level + ":" + m_name + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal string Description;

        internal abstract string Text { get; set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here neither saves the file nor raises a change event, as BepInEx does by
        /// default.
        /// </summary>
        public T Value { get; set; }

        // Bools are written lower-case as cfg files have them; a value that does not parse throws.
        internal override string Text
        {
            get { return Convert.ToString(Value, CultureInfo.InvariantCulture).ToLowerInvariant(); }
            // A value that does not parse throws here, while BepInEx logs a warning and ignores
            // that value.
            set { Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture); }
        }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private Dictionary<string, string> m_fileValues;

        public ConfigFile(string path)
        {
            ConfigFilePath = Path.GetFullPath(path);
            m_fileValues = ReadFile();
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// Binding does not write the file here, so defaults reach disk only through Save, while
        /// BepInEx saves on bind by default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            m_entries.Add(entry);
            SetFromFile(entry);
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            string section = null;
            foreach (var entry in m_entries)
            {
                if (entry.Section != section) { section = entry.Section; lines.Add("[" + section + "]"); lines.Add(""); }
                lines.Add("## " + entry.Description);
                lines.Add(entry.Key + " = " + entry.Text);
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }

        public void Reload()
        {
            m_fileValues = ReadFile();
            foreach (var entry in m_entries) SetFromFile(entry);
        }

        private void SetFromFile(ConfigEntryBase entry)
        {
            if (m_fileValues.TryGetValue(entry.Section + "." + entry.Key, out var text)) entry.Text = text;
        }

        // Maps "Section.Key" to the value text of each "Key = value" line; # lines are comments.
        private Dictionary<string, string> ReadFile()
        {
            var values = new Dictionary<string, string>();
            if (!File.Exists(ConfigFilePath)) return values;
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                var eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) values[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return values;
        }
    }
}
