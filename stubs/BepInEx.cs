// Stand-in for BepInEx, the mod loader: plugin base, config, logger, paths.
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => this.Name = Name;
        public string Name { get; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() => Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        public ConfigFile Config { get; } = new();
        protected ManualLogSource Logger { get; }
    }

    public static class Paths { public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config"); }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        /// <summary>
        /// Bind here ignores section, key and description and keeps no file, while BepInEx reads
        /// and saves entries in a config file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => new() { Value = defaultValue };
    }

    public class ConfigEntry<T> { public T Value { get; set; } }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
        public void LogError(object data) => Console.Error.WriteLine($"[Error  :{sourceName}] {data}");
    }
}
