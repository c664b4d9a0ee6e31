/*
 * Stand-in for BepInEx 6 (IL2CPP): the plug-in attributes, its folders, the config file with its
 * entries, log sources that write to the console, the base plug-in class and the chainloader's
 * list of loaded plug-ins and added components.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID { get; } = guid;
        public string Name { get; } = name;
        public string Version { get; } = version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// The GUID and flags are dropped in this stub; BepInEx keeps them on the attribute as
        /// DependencyGUID and Flags.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }

        public BepInDependency(string guid, string minimumVersion) { }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.GetFullPath("BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        /// <summary>Where BepInEx's folder is; the host sets it before any plug-in is made.</summary>
        public static void SetRoot(string root)
        {
            BepInExRootPath = Path.GetFullPath(root);
            Directory.CreateDirectory(ConfigPath);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        /// <summary>
        /// This prints straight to the console. BepInEx instead raises the source's LogEvent for
        /// its registered listeners.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }

    public static class Logger
    {
        /// <summary>
        /// The new source is not added to Logger.Sources, unlike BepInEx.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>
    /// Equal or reversed bounds are accepted here, while BepInEx throws an ArgumentException unless
    /// the minimum is below the maximum.
    /// </summary>
    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase? AcceptableValues { get; } = acceptableValues;
    }

    public sealed class SettingChangedEventArgs(ConfigEntryBase changedSetting) : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; } = changedSetting;
    }

    public abstract class ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description, Type type)
    {
        public ConfigFile ConfigFile { get; } = file;
        public string Section { get; } = section;
        public string Key { get; } = key;
        public ConfigDescription Description { get; } = description;
        public Type SettingType { get; } = type;
        public abstract object BoxedValue { get; set; }
        public abstract object DefaultValue { get; }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture)!;

        /// <summary>Reads the value from its text; text that is not a value of the type is ignored.</summary>
        public void SetSerializedValue(string text)
        {
            // Text goes through Convert.ChangeType, so an enum setting never parses and keeps its
            // value. A failure is dropped silently, whereas BepInEx uses its TOML type converter
            // and logs a warning.
            try
            {
                BoxedValue = Convert.ChangeType(text.Trim(), SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
            {
            }
        }
    }

    public sealed class ConfigEntry<T>(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        : ConfigEntryBase(file, section, key, description, typeof(T))
    {
        private T _value = defaultValue;

        public event EventHandler? SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                var kept = Description.AcceptableValues is { } range ? (T)range.Clamp(value!) : value;
                if (Equals(kept, _value)) return;
                _value = kept;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnChanged(this);
            }
        }

        public override object BoxedValue { get => Value!; set => Value = (T)value; }
        public override object DefaultValue { get; } = defaultValue!;
    }

    /// <summary>A plug-in's .cfg file: [Section] headers and Key = value lines.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), string> _read = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public event EventHandler<SettingChangedEventArgs>? SettingChanged;

        /// <summary>
        /// An unknown section and key give null in this stub, unlike BepInEx, which throws
        /// KeyNotFoundException.
        /// </summary>
        public ConfigEntryBase? this[string section, string key] =>
            _entries.FirstOrDefault(entry => entry.Section == section && entry.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // A key already bound with another type gets a second entry here, which the indexer
            // never returns; BepInEx fails on the cast instead.
            if (this[section, key] is ConfigEntry<T> known) return known;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_read.TryGetValue((section, key), out var text)) entry.SetSerializedValue(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void OnChanged(ConfigEntryBase entry)
        {
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        private void Read()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and var at)
                    _read[(section, line[..at].Trim())] = line[(at + 1)..].Trim();
            }
        }

        /// <summary>Writes every bound entry with its description and default, and keeps values read for entries not bound yet.</summary>
        public void Save()
        {
            var text = new StringBuilder();
            var sections = _entries.Select(entry => entry.Section).Concat(_read.Keys.Select(key => key.Section)).Distinct();
            foreach (var section in sections)
            {
                text.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (var entry in _entries.Where(entry => entry.Section == section))
                {
                    foreach (var line in entry.Description.Description.Split('\n')) text.Append("## ").AppendLine(line);
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    text.AppendLine("# Default value: " + Convert.ToString(entry.DefaultValue, CultureInfo.InvariantCulture));
                    if (entry.Description.AcceptableValues is { } range) text.AppendLine(range.ToDescriptionString());
                    text.Append(entry.Key).Append(" = ").AppendLine(entry.GetSerializedValue()).AppendLine();
                }
                foreach (var (key, value) in _read.Where(pair => pair.Key.Section == section && this[section, pair.Key.Key] == null))
                    text.Append(key.Key).Append(" = ").AppendLine(value).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>A loaded plug-in; here only whether one is loaded is asked.</summary>
    public sealed class PluginInfo;

    /// <summary>The loader: the plug-ins it loaded by GUID, and the components they added to Unity.</summary>
    public sealed class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new();
        public Dictionary<string, PluginInfo> Plugins { get; } = new();
        public static List<Il2CppObjectBase> Components { get; } = new();

        public static T AddUnityComponent<T>() where T : Il2CppObjectBase
        {
            // Unity makes the native object; the wrapper is built from its address.
            var component = (T)Activator.CreateInstance(typeof(T), (nint)Components.Count + 0x7f000000)!;
            // Unlike BepInEx, no native object is made and nothing is added to a GameObject; the
            // address only keeps wrappers apart. The Components list, which Host.Frames walks to
            // call Update, exists only here.
            Components.Add(component);
            return component;
        }
    }

    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute");
            Log = Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        public T AddComponent<T>() where T : Il2CppObjectBase => IL2CPPChainloader.AddUnityComponent<T>();
    }
}
