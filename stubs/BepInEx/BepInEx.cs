// Stand-in for the BepInEx 5 loader: plug-in attributes, BaseUnityPlugin, the chainloader, config
// files, logging and input. Not BepInEx; written from what the plug-ins call.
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the working folder, unless the host points it elsewhere.</summary>
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Bootstrap.Chainloader.PluginInfos[meta.GUID];
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }

    /// <summary>Key and mouse state, as the host set it through the engine.</summary>
    public class UnityInput
    {
        public static UnityInput Current { get; } = new UnityInput();
        public bool GetKey(KeyCode key) => Input.GetKey(key);
        public bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
        public bool GetMouseButton(int button) => Input.GetMouseButton(button);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Finds the plug-in classes of the assemblies and starts each on one manager object,
        /// dependencies that are present first.
        /// </summary>
        public static void Start(params Assembly[] assemblies)
        {
            var pending = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null).ToList();
            var present = new HashSet<string>(pending.Select(t => t.GetCustomAttribute<BepInPlugin>().GUID));
            var manager = new GameObject("BepInEx_Manager");
            while (pending.Count > 0)
            {
                Type next = pending.FirstOrDefault(t => t.GetCustomAttributes<BepInDependency>()
                    .All(d => !present.Contains(d.DependencyGUID) || PluginInfos.ContainsKey(d.DependencyGUID))) ?? pending[0];
                pending.Remove(next);
                var meta = next.GetCustomAttribute<BepInPlugin>();
                var info = new PluginInfo { Metadata = meta, Location = next.Assembly.Location };
                PluginInfos[meta.GUID] = info;
                info.Instance = (BaseUnityPlugin)manager.AddComponent(next);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        public void LogInfo(object data) => System.Console.WriteLine($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => System.Console.WriteLine($"[Warning:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey);
        public override string ToString() => MainKey == KeyCode.None ? "" : MainKey.ToString();
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description;
        internal abstract string Serialized { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile File;
        T _value;

        public T Value
        {
            get => _value;
            set { _value = value; if (File.SaveOnConfigSet) File.Save(); }
        }

        internal void Load(string text)
        {
            try
            {
                object v = typeof(T) == typeof(KeyboardShortcut) ? new KeyboardShortcut(text == "" ? KeyCode.None : (KeyCode)Enum.Parse(typeof(KeyCode), text))
                    : typeof(T).IsEnum ? Enum.Parse(typeof(T), text)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                _value = (T)v;
            }
            catch (Exception) { /* an unreadable value keeps the default */ }
        }

        internal override string Serialized => Convert.ToString(_value, CultureInfo.InvariantCulture);
    }

    /// <summary>A real "[Section]" / "Key = value" file: read when opened, written by Save.</summary>
    public class ConfigFile
    {
        readonly string _path;
        readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string path, bool saveOnInit)
        {
            _path = path;
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _read[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { File = this, Section = section, Key = key, Description = description };
            entry.Load(Convert.ToString(defaultValue, CultureInfo.InvariantCulture));
            if (_read.TryGetValue(section + "/" + key, out string text)) entry.Load(text);
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            using (var w = new StreamWriter(_path))
                foreach (var group in _entries.GroupBy(e => e.Section))
                {
                    w.WriteLine($"[{group.Key}]");
                    w.WriteLine();
                    foreach (var e in group)
                    {
                        w.WriteLine("## " + e.Description);
                        w.WriteLine($"{e.Key} = {e.Serialized}");
                        w.WriteLine();
                    }
                }
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>HarmonyX's UnpatchSelf: removes every patch of this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
