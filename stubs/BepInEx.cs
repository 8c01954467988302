// Stand-in for the BepInEx plug-in loader (not available here): the plug-in base class, its logger,
// its settings file, the folders, and the loader's own step that loads a plug-in.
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
        // Set by the host part to the game's BepInEx folder.
        public static string BepInExRootPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            // A plug-in class without the attribute fails here with a NullReferenceException in
            // this stub; BepInEx's own base class stops with an error naming the missing
            // attribute.
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
            Logger = new ManualLogSource(meta.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // The loader's step: a GameObject for the plug-in, with the plug-in component added to it.
        public static T Load<T>() where T : BaseUnityPlugin, new()
        {
            // Each call makes its own manager object in this stub; BepInEx's chainloader puts
            // every plug-in it loads on one shared manager object.
            return new GameObject("BepInEx_Manager").AddComponent<T>();
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        /// <summary>
        /// Writes straight to the console in this stub; BepInEx hands log lines to its registered
        /// log listeners instead.
        /// </summary>
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + SourceName + "] " + data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning:" + SourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public ConfigFile ConfigFile { get; }
        internal ConfigEntryBase(ConfigFile file, ConfigDefinition def, string description) { ConfigFile = file; Definition = def; Description = description; }
        internal abstract string Text { get; }
        internal abstract void Parse(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, string description) : base(file, def, description) { value = defaultValue; }

        // A new value saves the file.
        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.Changed();
            }
        }

        internal override string Text => value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : (value is bool b ? (b ? "true" : "false") : value?.ToString() ?? "");

        internal override void Parse(string text)
        {
            try
            {
                object v = typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                Value = (T)v;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                Console.WriteLine("[Warning:BepInEx] " + Definition.Section + "." + Definition.Key + ": cannot read \"" + text + "\"");
            }
        }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Keys in the file that no entry binds; they are written back on save.
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private bool loading;

        public string ConfigFilePath { get; }

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (File.Exists(path)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var def = new ConfigDefinition(section, key);
            ConfigEntryBase found = entries.FirstOrDefault(e => e.Definition.Equals(def));
            if (found != null) return (ConfigEntry<T>)found;
            var entry = new ConfigEntry<T>(this, def, defaultValue, description);
            entries.Add(entry);
            if (orphans.TryGetValue(def, out string text))
            {
                orphans.Remove(def);
                loading = true;
                try { entry.Parse(text); } finally { loading = false; }
            }
            else Save();
            return entry;
        }

        public bool Remove(ConfigDefinition key) => entries.RemoveAll(e => e.Definition.Equals(key)) + (orphans.Remove(key) ? 1 : 0) > 0;

        internal void Changed() { if (!loading) Save(); }

        public void Reload()
        {
            loading = true;
            try
            {
                orphans.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    if (line[0] == '[' && line[line.Length - 1] == ']') { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    ConfigEntryBase entry = entries.FirstOrDefault(e => e.Definition.Equals(def));
                    if (entry != null) entry.Parse(value);
                    else orphans[def] = value;
                }
            }
            finally { loading = false; }
        }

        /// <summary>
        /// Writes only descriptions, keys and values; a file saved by BepInEx also carries a header
        /// and each setting's type and default value.
        /// </summary>
        public void Save()
        {
            var lines = new List<string>();
            var sections = entries.Select(e => e.Definition.Section).Concat(orphans.Keys.Select(k => k.Section)).Distinct();
            foreach (string section in sections)
            {
                lines.Add("[" + section + "]");
                lines.Add("");
                foreach (ConfigEntryBase e in entries.Where(x => x.Definition.Section == section))
                {
                    foreach (string d in (e.Description ?? "").Split('\n')) lines.Add("## " + d);
                    lines.Add(e.Definition.Key + " = " + e.Text);
                    lines.Add("");
                }
                foreach (var o in orphans.Where(x => x.Key.Section == section))
                {
                    lines.Add(o.Key.Key + " = " + o.Value);
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
