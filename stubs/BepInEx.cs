// Stand-in for BepInEx: a plain stand-in, not BepInEx. It holds the plug-in attributes, the base
// class with its config file and log, the folder the mod loader works in, and the chainloader's part
// of finding the plug-in class and adding it to a game object.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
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
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName)
        {
            this.ProcessName = ProcessName;
        }

        public string ProcessName { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// The BepInEx folder: the setting SHIFTSLIP_BEPINEX when given, else BepInEx under the
        /// working folder.
        /// </summary>
        public static string BepInExRootPath { get; set; } = Path.GetFullPath(
            Environment.GetEnvironmentVariable("SHIFTSLIP_BEPINEX") ?? "BepInEx");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new Configuration.ConfigFile(
                Path.Combine(Paths.BepInExRootPath, "config", info.GUID + ".cfg"));
            Logger = new Logging.ManualLogSource(info.Name);
        }

        public Configuration.ConfigFile Config { get; }
        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string source)
        {
            this.source = source;
        }

        public void LogInfo(object data) => Console.WriteLine("[Info   :" + source + "] " + data);

        public void LogError(object data) => Console.WriteLine("[Error  :" + source + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// Settings kept in a file of [Section] headers and "Key = Value" lines. A value the file holds
    /// wins over the default; the file is written again after each bind, with every bound entry.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        private readonly List<(string Section, string Key, string Description, Func<string> Value)> bound =
            new List<(string, string, string, Func<string>)>();

        public ConfigFile(string path)
        {
            this.path = path;
            var section = "";
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                var text = line.Trim();
                if (text.StartsWith("[") && text.EndsWith("]"))
                {
                    section = text.Substring(1, text.Length - 2);
                }
                else if (!text.StartsWith("#") && text.Contains("="))
                {
                    var split = text.IndexOf('=');
                    stored[section + "." + text.Substring(0, split).Trim()] = text.Substring(split + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var value = defaultValue;
            if (stored.TryGetValue(section + "." + key, out var text))
            {
                try
                {
                    value = typeof(T).IsEnum
                        ? (T)Enum.Parse(typeof(T), text, true)
                        : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception error) when (error is ArgumentException || error is FormatException)
                {
                    // An unreadable value falls back to the default, which the file then shows.
                }
            }

            var entry = new ConfigEntry<T> { Value = value };
            bound.Add((section, key, description, () => Convert.ToString(entry.Value,
                CultureInfo.InvariantCulture)));
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var group in bound.GroupBy(entry => entry.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var entry in group)
                {
                    lines.Add("");
                    lines.Add("## " + entry.Description);
                    lines.Add(entry.Key + " = " + entry.Value());
                }

                lines.Add("");
            }

            File.WriteAllLines(path, lines);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Finds the class marked [BepInPlugin] in the plug-in assembly and adds it to a new game
        /// object, which runs its Awake.
        /// </summary>
        public static BaseUnityPlugin Load(Assembly plugin)
        {
            var type = plugin.GetTypes().First(candidate =>
                typeof(BaseUnityPlugin).IsAssignableFrom(candidate) && candidate.GetCustomAttribute<BepInPlugin>() != null);
            var manager = new GameObject("BepInEx_Manager");
            return (BaseUnityPlugin)manager.AddComponent(type);
        }
    }
}
