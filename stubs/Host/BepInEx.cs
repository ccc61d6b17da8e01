// Stand-in for BepInEx (its IL2CPP build): the plug-in attributes, a chainloader that loads
// plug-ins by their attributes, the plug-in base class with its log and settings file, and the
// paths under the game folder.
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// BepInEx also has a constructor that takes a minimum version; this stub has only the flag
        /// form, so no dependency version is ever checked.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    /// <summary>Folders under the game folder; SetGameRoot picks the folder and makes BepInEx/config.</summary>
    public static class Paths
    {
        public static string GameRootPath { get; private set; } = Environment.CurrentDirectory;
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        public static void SetGameRoot(string folder)
        {
            GameRootPath = Path.GetFullPath(folder);
            Directory.CreateDirectory(ConfigPath);
        }
    }

    /// <summary>
    /// Loads plug-ins: each class with [BepInPlugin] that derives from BasePlugin, after the
    /// plug-ins it depends on; one whose hard dependency is missing is refused.
    /// </summary>
    public static class Chainloader
    {
        public static readonly Dictionary<string, BasePlugin> Plugins = new();
        private static readonly ManualLogSource Log = new("BepInEx");

        /// <summary>
        /// BepInEx finds plug-ins by reading the DLL files in its plugins folder. This stub instead
        /// scans the types of the assemblies passed in, and it ignores process filters and
        /// incompatibility attributes.
        /// </summary>
        public static List<BasePlugin> Load(params Assembly[] assemblies)
        {
            var waiting = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BasePlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToList();
            var loaded = new List<BasePlugin>();
            for (bool progress = true; progress;)
            {
                progress = false;
                foreach (var type in waiting.ToList())
                {
                    var deps = type.GetCustomAttributes<BepInDependency>().ToList();
                    // Wait while something it depends on is still to be loaded.
                    if (deps.Any(d => waiting.Any(w => w.GetCustomAttribute<BepInPlugin>().GUID == d.DependencyGUID))) continue;
                    waiting.Remove(type);
                    progress = true;
                    var info = type.GetCustomAttribute<BepInPlugin>();
                    var missing = deps.FirstOrDefault(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !Plugins.ContainsKey(d.DependencyGUID));
                    if (missing != null)
                    {
                        Log.LogError($"Could not load [{info.Name} {info.Version}] because it has missing dependencies: {missing.DependencyGUID}");
                        continue;
                    }
                    Log.LogInfo($"Loading [{info.Name} {info.Version}]");
                    try
                    {
                        var plugin = (BasePlugin)Activator.CreateInstance(type);
                        plugin.Load();
                        Plugins[info.GUID] = plugin;
                        loaded.Add(plugin);
                    }
                    catch (Exception e) { Log.LogError($"Error loading [{info.Name} {info.Version}]: {e}"); }
                }
            }
            return loaded;
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>A named log that prints to the console.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }
        /// <summary>
        /// The stub writes straight to the console and has only Info and Error levels. In BepInEx,
        /// a log source hands its entries to the registered log listeners instead.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName,10}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedDefault { get; }
        public abstract object BoxedValue { get; }
    }

    /// <summary>A setting; giving it a new value saves the file.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            _value = defaultValue;
        }

        public T DefaultValue { get; }
        public override Type SettingType => typeof(T);
        public override object BoxedDefault => DefaultValue;
        public override object BoxedValue => _value;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                // The stub saves on every change. BepInEx saves here only while SaveOnConfigSet is
                // on, and it also raises SettingChanged, which this stub does not have.
                ConfigFile.Save();
            }
        }

        internal void Load(string text) => _value = (T)ConfigFile.Parse(text, typeof(T));
    }

    /// <summary>
    /// A settings file of [Section] headers and "Key = value" lines, each setting under its
    /// description. Values found in the file that nothing has bound yet are kept and written back.
    /// </summary>
    public class ConfigFile
    {
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new();
        private readonly Dictionary<(string, string), string> _stored = new();

        public ConfigFile(string configPath, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            Reload();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A second Bind of the same section and key makes a new entry here, whereas BepInEx
            // returns the entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_stored.TryGetValue((section, key), out var text))
            {
                try { entry.Load(text); }
                catch (Exception) { }               // unreadable: the default stands
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Reload()
        {
            _stored.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _stored[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        public void Save()
        {
            foreach (var e in _entries) _stored[(e.Section, e.Key)] = Write(e.BoxedValue);
            var w = new System.Text.StringBuilder();
            if (_owner != null)
                w.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}").AppendLine($"## Plugin GUID: {_owner.GUID}").AppendLine();
            foreach (var section in _stored.Keys.Select(k => k.Item1).Distinct())
            {
                w.AppendLine($"[{section}]").AppendLine();
                foreach (var ((s, key), value) in _stored.Where(kv => kv.Key.Item1 == section))
                {
                    var e = _entries.FirstOrDefault(x => x.Section == s && x.Key == key);
                    if (e != null)
                    {
                        foreach (var d in (e.Description ?? "").Split('\n')) w.AppendLine("## " + d.TrimEnd());
                        w.AppendLine($"# Setting type: {e.SettingType.Name}");
                        w.AppendLine($"# Default value: {Write(e.BoxedDefault)}");
                        if (e.SettingType.IsEnum) w.AppendLine($"# Acceptable values: {string.Join(", ", Enum.GetNames(e.SettingType))}");
                    }
                    w.AppendLine($"{key} = {value}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, w.ToString());
        }

        internal static string Write(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        internal static object Parse(string text, Type type) =>
            type == typeof(string) ? text
            : type.IsEnum ? Enum.Parse(type, text, true)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>
    /// The base of an IL2CPP plug-in: a log named after it and its settings in
    /// BepInEx/config/&lt;GUID&gt;.cfg.
    /// </summary>
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (info?.GUID ?? GetType().Name) + ".cfg"), info);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>Registers the type and adds it to a kept game object of its own, so its Update runs every frame.</summary>
        public T AddComponent<T>() where T : MonoBehaviour
        {
            ClassInjector.Registered.Add(typeof(T));
            var holder = new GameObject(typeof(T).FullName) { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(holder);
            return holder.AddComponent<T>();
        }
    }
}
