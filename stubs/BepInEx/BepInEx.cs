// Stand-in for BepInEx, the plug-in loader: BaseUnityPlugin, BepInPlugin, Paths, a log source that
// writes to standard output, and a ConfigFile that really reads and writes its .cfg file.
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths
    {
        // The game's folder is the one the game was started in.
        public static string GameRootPath => Environment.CurrentDirectory;
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location, Metadata = meta };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// This log source has only LogInfo, LogWarning and LogError, while BepInEx's ManualLogSource
    /// also has LogDebug, LogMessage and LogFatal.
    /// </summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string section, key, description, defaultText;
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;
        internal ConfigEntry(ConfigFile file, T value) { this.file = file; this.value = value; }
        public T Value
        {
            get => value;
            // This setter saves even when the new value equals the old one, and it raises no
            // SettingChanged event, unlike BepInEx, which returns early on an equal value and
            // raises that event before saving.
            set { this.value = value; if (file.SaveOnConfigSet) file.Save(); }
        }
        internal override string Text
        {
            get => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
            set => this.value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public class ConfigFile
    {
        readonly string path;
        // Values read from the file, bound or not; unbound ones are written back as they were.
        readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (File.Exists(path))
            {
                string section = "";
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Contains("="))
                    {
                        int eq = line.IndexOf('=');
                        read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                    }
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Each call makes a new entry, even for a section and key that are already bound,
            // whereas BepInEx hands back the entry already bound for them.
            var e = new ConfigEntry<T>(this, defaultValue) { section = section, key = key, description = description };
            e.defaultText = e.Text;
            // A value that does not parse keeps the default, as BepInEx does.
            if (read.TryGetValue((section, key), out var text)) try { e.Text = text; } catch (FormatException) { }
            entries.Add(e);
            if (SaveOnConfigSet) Save();
            return e;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = read.ToDictionary(kv => kv.Key, kv => kv.Key.Item2 + " = " + kv.Value);
            // The file written here has no header and no "# Setting type:" line for each entry,
            // both of which BepInEx writes.
            foreach (var e in entries)
                lines[(e.section, e.key)] = "## " + e.description + "\n# Default value: " + e.defaultText + "\n" + e.key + " = " + e.Text;
            using (var w = new StreamWriter(path))
                foreach (var group in lines.GroupBy(kv => kv.Key.Item1))
                {
                    w.WriteLine("[" + group.Key + "]\n");
                    foreach (var kv in group) w.WriteLine(kv.Value + "\n");
                }
        }
    }
}
