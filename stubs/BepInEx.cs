// Stand-in for BepInEx 5 (BepInEx.dll): the plugin base class, its attribute, paths, the config file in the
// real .cfg format, the log and the chainloader that creates the plugins of an assembly.
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; } = null!;
        public BaseUnityPlugin Instance { get; internal set; } = null!;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.GetFullPath("BepInEx");
        public static string ConfigPath { get; private set; } = Path.Combine(BepInExRootPath, "config");

        public static void SetExecutablePath(string executablePath, string? bepinRootPath = null)
        {
            BepInExRootPath = Path.GetFullPath(bepinRootPath ?? Path.Combine(Path.GetDirectoryName(executablePath)!, "BepInEx"));
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            Directory.CreateDirectory(ConfigPath);
        }
    }

    public static class ThreadingHelper
    {
        public static ISynchronizeInvoke SynchronizingObject { get; } = new FrameInvoker();

        // Hands each call to the next frame of the engine loop.
        sealed class FrameInvoker : ISynchronizeInvoke
        {
            /// <summary>
            /// InvokeRequired is always true here, and Invoke runs the delegate at once on the
            /// calling thread. In BepInEx, InvokeRequired depends on the current thread.
            /// BeginInvoke queues the call for the next EngineLoop.Step and returns null instead of
            /// an IAsyncResult.
            /// </summary>
            public bool InvokeRequired => true;
            public IAsyncResult BeginInvoke(Delegate method, object[] args)
            {
                EngineLoop.Post(() => method.DynamicInvoke(args));
                return null!;
            }
            public object EndInvoke(IAsyncResult result) => null!;
            public object Invoke(Delegate method, object[] args) => method.DynamicInvoke(args)!;
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();

        // Creates each [BepInPlugin] type of the assembly on its own GameObject; its Awake runs.
        public static void LoadPlugins(Assembly assembly)
        {
            // Plugins are created in whatever order GetTypes yields them. The dependency and
            // process attributes that BepInEx sorts and filters plugins by are never read.
            foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                System.Console.WriteLine($"[Info   :   BepInEx] Loading [{metadata.Name} {metadata.Version}]");
                var plugin = (BaseUnityPlugin)new GameObject(metadata.GUID).AddComponent(type);
                PluginInfos[metadata.GUID] = plugin.Info;
            }
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }
        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error  ", data);
        void Log(string level, object data) => System.Console.WriteLine($"[{level}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The acceptableValues and tags arguments are dropped, so no range or list of allowed
        /// values limits what an entry can hold, as it does in BepInEx.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null, params object[] tags) => Description = description;

        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        internal static string Serialize(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";

        /// <summary>
        /// Only a FormatException is swallowed here. BepInEx converts through its own TOML
        /// converter and logs any failure as a warning.
        /// </summary>
        internal void SetSerializedValue(string text)
        {
            try { BoxedValue = Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue!, description) => m_value = defaultValue;

        public T Value
        {
            get => m_value;
            set
            {
                if (Equals(m_value, value)) return;
                m_value = value;
                // This stub raises no SettingChanged event, while BepInEx raises one on both the
                // entry and its file.
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue { get => m_value!; set => Value = (T)value; }
    }

    public sealed class ConfigFile
    {
        readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        readonly Dictionary<string, string> m_orphaned = new Dictionary<string, string>();
        readonly BepInPlugin? m_owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin? ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            m_owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            // Binding the same section and key again adds a second entry here, whereas BepInEx
            // returns the entry already bound.
            m_entries.Add(entry);
            if (m_orphaned.TryGetValue(section + "\n" + key, out var text)) entry.SetSerializedValue(text);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }

        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.IndexOf('=') is int eq && eq > 0)
                    m_orphaned[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            foreach (var entry in m_entries)
                if (m_orphaned.TryGetValue(entry.Section + "\n" + entry.Key, out var text)) entry.SetSerializedValue(text);
            SaveOnConfigSet = save;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            using var writer = new StreamWriter(ConfigFilePath);
            if (m_owner != null)
            {
                writer.WriteLine($"## Settings file was created by plugin {m_owner.Name} v{m_owner.Version}");
                writer.WriteLine($"## Plugin GUID: {m_owner.GUID}");
                writer.WriteLine();
            }
            // Keys read from the file that no Bind has claimed are not written back. BepInEx keeps
            // such orphaned entries in the saved file.
            foreach (var section in m_entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                writer.WriteLine($"[{section.Key}]");
                writer.WriteLine();
                foreach (var entry in section)
                {
                    foreach (var line in entry.Description.Description.Split('\n')) writer.WriteLine("## " + line);
                    writer.WriteLine("# Setting type: " + entry.SettingType.Name);
                    writer.WriteLine("# Default value: " + ConfigEntryBase.Serialize(entry.DefaultValue));
                    writer.WriteLine($"{entry.Key} = {ConfigEntryBase.Serialize(entry.BoxedValue)}");
                    writer.WriteLine();
                }
            }
        }
    }
}
