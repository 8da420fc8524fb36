/*
 * Stand-in for the BepInEx loader: BaseUnityPlugin with its Config and Logger, the plugin
 * attributes, ConfigFile that binds entries to a .cfg file (read when bound, saved on each bind and
 * change, read again by Reload), ConfigEntry with SettingChanged, KeyboardShortcut, a
 * ManualLogSource that writes to the console, Paths that a host sets, and Chainloader's plugin list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility : Attribute { public string IncompatibilityGUID { get; } public BepInIncompatibility(string guid) { IncompatibilityGUID = guid; } }

    public static class Paths
    {
        public static string GameRootPath { get; set; } = "";
        public static string BepInExRootPath { get; set; } = "";
        public static string PluginPath { get; set; } = "";
        public static string ConfigPath { get; set; } = "";
        public static string CachePath { get; set; } = "";
    }

    public sealed class PluginInfo { public BaseUnityPlugin Instance; public BepInPlugin Metadata; }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
            Logger = new ManualLogSource(meta.Name);
            Bootstrap.Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Instance = this, Metadata = meta };
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        /// <summary>
        /// Writes straight to the console, whereas BepInEx hands each entry to its registered log
        /// listeners.
        /// </summary>
        public void Log(LogLevel level, object data) { Console.WriteLine("[" + level + ":" + SourceName.PadLeft(10) + "] " + data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { internal abstract object Clamp(object v); internal abstract string Describe(); }
    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } public T MaxValue { get; }
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        internal override object Clamp(object v) { var x = (T)v; return x.CompareTo(MinValue) < 0 ? MinValue : x.CompareTo(MaxValue) > 0 ? MaxValue : x; }
        internal override string Describe() { return "# Acceptable value range: From " + MinValue + " to " + MaxValue; }
    }
    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] values) { AcceptableValues = values; }
        internal override object Clamp(object v) { return AcceptableValues.Contains((T)v) ? v : AcceptableValues[0]; }
        internal override string Describe() { return "# Acceptable values: " + string.Join(", ", AcceptableValues); }
    }

    public sealed class ConfigDescription
    {
        public string Description { get; } public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The tags are dropped, unlike BepInEx, which keeps them in a Tags property for settings
        /// managers to read.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description; AcceptableValues = acceptableValues; }
    }

    /// <summary>
    /// Only a main key is held: the BepInEx shortcut also carries modifier keys, checks them in
    /// IsDown and writes them when serialised, so a saved text such as "F1 + LeftControl" fails to
    /// parse here and gives KeyCode.None.
    /// </summary>
    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyboardShortcut(KeyCode main) { MainKey = main; }
        public bool IsDown() { return MainKey != KeyCode.None && Input.GetKeyDown(MainKey); }
        public override string ToString() { return MainKey.ToString(); }
        public static KeyboardShortcut Deserialize(string s) { return Enum.TryParse(s.Trim(), out KeyCode k) ? new KeyboardShortcut(k) : new KeyboardShortcut(KeyCode.None); }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; } public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
        internal ConfigFile File;
        /// <summary>Sets the value from its text in the .cfg file, as a settings manager does.</summary>
        public void SetSerializedValue(string text) { Parse(text, DefaultValue.GetType()); }
        internal string Serialize() { return BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture); }
        /// <summary>
        /// A text that does not parse leaves the value unchanged with no message, where BepInEx
        /// logs a warning that the value is ignored.
        /// </summary>
        internal void Parse(string text, Type t)
        {
            try
            {
                if (t == typeof(KeyboardShortcut)) BoxedValue = KeyboardShortcut.Deserialize(text);
                else if (t.IsEnum) BoxedValue = Enum.Parse(t, text, true);
                else BoxedValue = Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
            }
            catch (Exception) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                T v = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(v, this.value)) return;
                this.value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                File?.Changed(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>Entries bound to a .cfg file of [Section] blocks and Key = Value lines.</summary>
    public sealed class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<string, string> orphans = new Dictionary<string, string>();
        public string ConfigFilePath { get; }

        /// <summary>
        /// saveOnInit is ignored and the file is only read here; BepInEx writes the file at
        /// construction when it is true, while this stub first writes it on the first Bind.
        /// </summary>
        public ConfigFile(string path, bool saveOnInit) { ConfigFilePath = path; Reload(); }
        public ConfigEntryBase this[string section, string key] => entries.First(e => e.Section == section && e.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) { return Bind(section, key, defaultValue, new ConfigDescription(description)); }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            var found = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (found != null) return found;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue };
            entry.BoxedValue = defaultValue;
            if (orphans.TryGetValue(section + "\n" + key, out string text)) { entry.Parse(text, typeof(T)); orphans.Remove(section + "\n" + key); }
            entry.File = this;
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Reads the file again and sets every bound entry found in it.</summary>
        public void Reload()
        {
            if (!System.IO.File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                ConfigEntryBase e = entries.FirstOrDefault(x => x.Section == section && x.Key == key);
                if (e != null) e.Parse(value, e.DefaultValue.GetType());
                else orphans[section + "\n" + key] = value;
            }
        }

        internal void Changed(ConfigEntryBase e) { if (entries.Contains(e)) Save(); }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (ConfigEntryBase e in group)
                {
                    if (e.Description != null) sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Setting type: ").Append(e.DefaultValue.GetType().Name).Append('\n');
                    sb.Append("# Default value: ").Append(Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture)).Append('\n');
                    if (e.Description?.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.Describe()).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.Serialize()).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            System.IO.File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
