// Stand-in for BepInEx, the mod loader: plugin attributes, the plugin base class, its console log and
// its config file, BepInEx/config/<GUID>.cfg in the working folder.
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags) : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; } = DependencyGUID;
        public DependencyFlags Flags { get; } = Flags;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string SourceName)
    {
        public string SourceName { get; } = SourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), string> _values = new();

        /// <summary>Reads "Key = Value" lines under [Section] headers; a missing file holds no values.</summary>
        public ConfigFile(string configPath)
        {
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string line in File.ReadLines(configPath).Select(line => line.Trim()))
            {
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && line.Split('=', 2) is [string key, string value])
                    _values[(section, key.Trim())] = value.Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Unlike BepInEx, which returns an already bound entry, saves the file and clamps to
        /// acceptable values, this Bind makes a new entry on each call, writes nothing and ignores
        /// acceptable values. It parses stored text with Convert.ChangeType rather than BepInEx's
        /// converters.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription) => new()
        {
            Value = _values.TryGetValue((section, key), out string value)
                ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue,
        };
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it; BepInEx also raises a change event.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigDescription(string description, object acceptableValues = null)
    {
        public string Description { get; } = description;
        public object AcceptableValues { get; } = acceptableValues;
    }

    public class AcceptableValueRange<T>(T minValue, T maxValue) where T : IComparable
    {
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;
    }
}
