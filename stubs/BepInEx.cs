// Stand-in for the BepInEx 5 loader's plug-in API: BepInPlugin, BaseUnityPlugin with its Config
// and Logger, ConfigFile.Bind and ConfigEntry<T>. Settings are kept in Paths.ConfigPath/GUID.cfg,
// read when the plug-in is created and written whenever a value changes; log lines go to stderr.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths { public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config"); }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        void Log(string level, object data) { Console.Error.WriteLine("[" + level + ":" + source + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.IndexOf('=') is var equals && equals > 0 && !line.StartsWith("#")) stored[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>
        /// In BepInEx, binding a section and key that are already bound returns the existing entry;
        /// this stub makes and saves a second entry for them.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (stored.TryGetValue(section + "." + key, out var text)) entry.Load(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            // BepInEx also writes a header and, for each setting, comment lines giving its type
            // and default value; this stub writes only each section, a "## " description line and
            // key = value.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var entry in group) { lines.Add("## " + entry.Description); lines.Add(entry.Key + " = " + entry.Text); }
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T value, string description) { this.file = file; Section = section; Key = key; this.value = value; Description = description; }
        public T Value { get { return value; } set { this.value = value; file.Save(); } }
        internal override string Text { get { return Convert.ToString(value, CultureInfo.InvariantCulture); } }
        internal void Load(string text) { value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
    }
}
