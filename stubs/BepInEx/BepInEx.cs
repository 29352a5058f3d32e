// Stand-in for BepInEx, the mod loader that hosts the plug-in, not BepInEx itself: the plug-in base, its
// config file and its log, with only the members that LivePOV, its example and its tests call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }

        public string Name { get; }
    }

    /// <summary>Gives the plug-in a log named after it and its config file, BepInEx/config/GUID.cfg.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Reads the file once; Bind takes the file's value when it has one, and every bound entry is
    /// written back under its [section], with its description as a comment, as Key = value.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            string section = string.Empty;
            foreach (string raw in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    _read[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        /// <summary>The bound settings, as a configuration manager lists them.</summary>
        public IEnumerable<ConfigEntryBase> Entries => _entries;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = _read.TryGetValue(section + "." + key, out string text) ? (T)ConfigEntryBase.Parse(typeof(T), text) : defaultValue;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, value, description);
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            List<string> lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(entry => entry.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section)
                {
                    lines.Add(string.Empty);
                    lines.Add("## " + entry.Description);
                    lines.Add(entry.Key + " = " + entry.GetSerializedValue());
                }
                lines.Add(string.Empty);
            }
            File.WriteAllLines(_path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, string description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }

        public string Section { get; }

        public string Key { get; }

        public string Description { get; }

        public abstract Type SettingType { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        /// <summary>Reads bool, int, float (invariant culture), string and enum values; setting saves the file.</summary>
        public void SetSerializedValue(string text) => BoxedValue = Parse(SettingType, text);

        internal static object Parse(Type type, string text) => type.IsEnum
            ? Enum.Parse(type, text, true)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T value, string description)
            : base(configFile, section, key, description)
        {
            _value = value;
        }

        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                ConfigFile.Save();
            }
        }

        public override Type SettingType => typeof(T);

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each message as one console line with its level and source.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);

        public void LogDebug(object data) => Log("Debug", data);

        private void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
    }
}
