// Stand-in for BepInEx (the mod loader): the plugin attributes, BaseUnityPlugin with its Config,
// Logger and Info, a console log, and config files in BepInEx/config under the working folder.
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
    public class BepInPlugin : Attribute
    {
        public string GUID { get; private set; }
        public string Name { get; private set; }
        /// <summary>
        /// Version is dropped here, while BepInEx keeps it as the plugin's Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are ignored, so no dependency is checked or ordered. BepInEx stores
        /// DependencyGUID and Flags, and its loader acts on them.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Path.Combine("BepInEx", "config"), meta.GUID + ".cfg"));
        }

        public ConfigFile Config { get; private set; }
        public PluginInfo Info { get; private set; }
        protected ManualLogSource Logger { get; private set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + source + "] " + data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning:" + source + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; private set; }
        public string Key { get; private set; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; private set; }
        public SettingChangedEventArgs(ConfigEntryBase changed) { ChangedSetting = changed; }
    }

    /// <summary>
    /// Sections of "Key = Value" lines, each under its "## description". Values stored in the file
    /// are taken at Bind; a value set while SaveOnConfigSet is on is written at once.
    /// </summary>
    public class ConfigFile
    {
        readonly string path;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<string, string> stored = new Dictionary<string, string>();

        public bool SaveOnConfigSet { get; set; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string path)
        {
            this.path = path;
            SaveOnConfigSet = true;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    stored[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, whereas BepInEx returns
        /// the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> e = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            string v;
            if (stored.TryGetValue(section + "/" + key, out v))
            {
                try { e.Value = (T)ConfigEntryBase.Parse(typeof(T), v); } catch (FormatException) { }
            }
            entries.Add(e);
            if (SaveOnConfigSet) Save();
            return e;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (StreamWriter w = new StreamWriter(path))
            {
                foreach (IGrouping<string, ConfigEntryBase> sec in entries.GroupBy(e => e.Definition.Section))
                {
                    w.WriteLine("[" + sec.Key + "]");
                    w.WriteLine();
                    foreach (ConfigEntryBase e in sec)
                    {
                        w.WriteLine("## " + e.Description);
                        w.WriteLine("# Default value: " + ConfigEntryBase.Format(e.DefaultValue));
                        w.WriteLine(e.Definition.Key + " = " + e.GetSerializedValue());
                        w.WriteLine();
                    }
                }
            }
        }

        internal void OnSettingChanged(ConfigEntryBase e)
        {
            // Not yet while Bind takes the stored value.
            if (!entries.Contains(e)) return;
            if (SettingChanged != null) SettingChanged(this, new SettingChangedEventArgs(e));
            if (SaveOnConfigSet) Save();
        }
    }

    public abstract class ConfigEntryBase
    {
        readonly ConfigFile file;

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, object defaultValue, string description)
        {
            this.file = file;
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigDefinition Definition { get; private set; }
        public object DefaultValue { get; private set; }
        public string Description { get; private set; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() { return Format(BoxedValue); }

        /// <summary>Throws FormatException for a value that does not parse.</summary>
        public void SetSerializedValue(string value) { BoxedValue = Parse(DefaultValue.GetType(), value.Trim()); }

        internal static string Format(object v)
        {
            if (v is float) return ((float)v).ToString(CultureInfo.InvariantCulture);
            if (v is bool) return (bool)v ? "true" : "false";
            if (v is Color)
            {
                Color c = (Color)v;
                return string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(f => Mathf.RoundToInt(Mathf.Clamp01(f) * 255f).ToString("X2")));
            }
            return v.ToString();
        }

        /// <summary>
        /// Only these four types convert, while BepInEx's converter handles many more, strings and
        /// integers among them. A failure here throws out of SetSerializedValue; BepInEx catches it
        /// there, logs a warning and keeps the old value.
        /// </summary>
        internal static object Parse(Type t, string s)
        {
            if (t == typeof(float)) return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (t == typeof(bool)) return bool.Parse(s);
            if (t == typeof(Color))
            {
                if (s.Length != 6 && s.Length != 8) throw new FormatException("not a colour: " + s);
                float[] f = new float[4];
                f[3] = 1f;
                for (int i = 0; i < s.Length / 2; i++) f[i] = int.Parse(s.Substring(i * 2, 2), NumberStyles.HexNumber) / 255f;
                return new Color(f[0], f[1], f[2], f[3]);
            }
            if (t == typeof(KeyboardShortcut))
            {
                KeyCode k;
                if (!Enum.TryParse(s, out k)) throw new FormatException("not a key: " + s);
                return new KeyboardShortcut(k);
            }
            throw new FormatException("no converter for " + t);
        }

        internal void Changed() { file.OnSettingChanged(this); }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, defaultValue, description) { value = defaultValue; }

        public event EventHandler SettingChanged;

        /// <summary>A change fires the entry's SettingChanged, then the file's.</summary>
        public T Value
        {
            get { return value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                if (SettingChanged != null) SettingChanged(this, EventArgs.Empty);
                Changed();
            }
        }

        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    /// <summary>
    /// Holds one key with no modifiers. BepInEx's shortcut also takes modifier keys, serialised
    /// joined by " + ", and its IsDown needs them held.
    /// </summary>
    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; private set; }
        public KeyboardShortcut(KeyCode mainKey) : this() { MainKey = mainKey; }

        /// <summary>True in the frame the key went down.</summary>
        public bool IsDown() { return Input.GetKeyDown(MainKey); }
        public override string ToString() { return MainKey.ToString(); }
    }
}
