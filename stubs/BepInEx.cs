// Stand-in for BepInEx, the plug-in loader: the plug-in attributes, BaseUnityPlugin with its config file and log,
// and a small config file that reads, binds and writes "[Section]" / "Key = Value" settings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID, MinimumVersion;
        public BepInDependency(string DependencyGUID, string MinimumVersion) { this.DependencyGUID = DependencyGUID; this.MinimumVersion = MinimumVersion; }
    }

    public static class Paths
    {
        /// <summary>The folder of the plug-ins' config files, set by the host.</summary>
        public static string ConfigPath;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string m_source;
        public ManualLogSource(string source) { m_source = source; }
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + m_source + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + m_source + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly string m_path;
        readonly Dictionary<string, string> m_fileValues = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            m_path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) m_fileValues[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>The setting with the file's value, else the default; the file is written with every bound setting.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(section, key, description, defaultValue);
            // Text that Convert.ChangeType cannot parse throws here, whereas BepInEx logs a
            // warning and keeps the default value.
            if (m_fileValues.TryGetValue(section + "." + key, out string text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            m_entries.Add(entry);
            Save();
            return entry;
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            List<string> lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> group in m_entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (ConfigEntryBase e in group)
                    lines.AddRange(new[] { "", "## " + e.Description, e.Key + " = " + Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture) });
                lines.Add("");
            }
            File.WriteAllLines(m_path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description;
        public abstract object BoxedValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        T m_value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(string section, string key, string description, T value)
        {
            Section = section; Key = key; Description = description; m_value = value;
        }

        public override object BoxedValue => m_value;

        public T Value
        {
            get => m_value;
            set
            {
                // Setting Value raises SettingChanged but does not rewrite the file, unlike
                // BepInEx, which saves on each change while SaveOnConfigSet is on, as it is by
                // default.
                if (EqualityComparer<T>.Default.Equals(m_value, value)) return;
                m_value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
