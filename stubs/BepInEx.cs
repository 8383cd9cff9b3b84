// Stand-in for the BepInEx mod loader: plugin attributes, BaseUnityPlugin with its Logger and Config,
// the plugin list, a .cfg configuration file and console logging. Not the loader itself.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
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
        /// <summary>
        /// The Version argument is dropped in this stub; BepInEx keeps it as the plugin's version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// Both arguments are ignored here and nothing is checked. The BepInEx loader uses
        /// dependencies to order plugin loading and skips a plugin whose dependency is missing or
        /// too old.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the working folder; a host may point it elsewhere.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    /// <summary>Made from the class's [BepInPlugin] and listed in the plugin list, as the loader does.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
            Bootstrap.Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Instance = this };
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
    public class ManualLogSource
    {
        readonly string sourceName;
        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// This stub accepts a minimum that is not below the maximum; BepInEx throws
        /// ArgumentException for that.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        internal override object Clamp(object value)
        {
            // NaN lies neither below nor above the range.
            if (value is float number && float.IsNaN(number)) return value;
            if (MinValue.CompareTo(value) > 0) return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        internal override string Describe() => FormattableString.Invariant($"Acceptable value range: From {MinValue} to {MaxValue}");
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public Type SettingType { get; }
        internal ConfigEntryBase(ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        { Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = description; }
        public abstract object BoxedValue { get; set; }

        internal string Serialize(object value) => value is bool flag ? (flag ? "true" : "false") : TypeDescriptor.GetConverter(SettingType).ConvertToInvariantString(value);
        internal void SetSerializedValue(string text)
        {
            // A value that fails to convert is dropped silently in this stub, whereas BepInEx logs
            // a warning for it.
            try { BoxedValue = TypeDescriptor.GetConverter(SettingType).ConvertFromInvariantString(text); }
            catch (Exception) { } // unreadable text keeps the default
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, typeof(T), defaultValue, description)
        {
            this.file = file;
            value = Clamp(defaultValue);
        }

        /// <summary>Raised after the value changes.</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                value = Clamp(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        T Clamp(T candidate) => Description.AcceptableValues == null ? candidate : (T)Description.AcceptableValues.Clamp(candidate);
    }

    /// <summary>A .cfg file: "[section]" headers and "key = value" lines, comments starting with '#'.</summary>
    public class ConfigFile
    {
        readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (var raw in File.ReadAllLines(configPath))
                {
                    var line = raw.Trim();
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && equals > 0) saved[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Takes the saved value where the file has one, then writes the file.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var existing = entries.Find(entry => entry.Definition.Section == section && entry.Definition.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            var created = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription ?? new ConfigDescription(""));
            entries.Add(created);
            if (saved.TryGetValue((section, key), out var text)) created.SetSerializedValue(text);
            Save();
            return created;
        }

        /// <summary>
        /// Only entries bound so far are written, so keys read from the file but not yet bound are
        /// lost on save. BepInEx writes such unbound keys back.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            foreach (var section in entries.GroupBy(entry => entry.Definition.Section))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (var entry in section)
                {
                    if (!string.IsNullOrEmpty(entry.Description.Description)) text.AppendLine("## " + entry.Description.Description);
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    text.AppendLine("# Default value: " + entry.Serialize(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null) text.AppendLine("# " + entry.Description.AcceptableValues.Describe());
                    text.AppendLine(entry.Definition.Key + " = " + entry.Serialize(entry.BoxedValue)).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
