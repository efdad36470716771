// Stand-in for the BepInEx plug-in loader (BepInEx.dll): the plug-in attribute, the base class with
// its config file, and a loader that finds the [BepInPlugin] class in an assembly and adds it to a
// scene object, as BepInEx's chainloader does. Only reading the user's .cfg is done; nothing is written.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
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

    public static class Paths
    {
        /// <summary>BepInEx/config under the working folder.</summary>
        public static string ConfigPath { get { return Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"); } }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
    }

}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }

        public T Value { get; set; }
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Reads "[Section]" headers and "Key = Value" lines; '#' starts a comment line.</summary>
        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int equals = line.IndexOf('=');
                if (equals > 0) m_values[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>The user's value when the file has one that parses, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string text;
            T value = defaultValue;
            if (m_values.TryGetValue(section + "\n" + key, out text))
            {
                try
                {
                    value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
                {
                    Debug.LogWarning("Config " + section + "." + key + ": '" + text + "' is not valid, using " + defaultValue);
                }
            }
            return new ConfigEntry<T>(value);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Loads the plug-in assembly and adds each [BepInPlugin] class to a new manager object,
        /// which wakes it (its Awake runs) and lets it receive Update every frame.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(string assemblyPath)
        {
            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            List<BaseUnityPlugin> plugins = new List<BaseUnityPlugin>();
            MethodInfo add = typeof(GameObject).GetMethod("AddComponent");
            foreach (Type type in assembly.GetTypes())
            {
                if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.GetCustomAttribute<BepInPlugin>() == null) continue;
                GameObject manager = new GameObject("BepInEx_Manager");
                plugins.Add((BaseUnityPlugin)add.MakeGenericMethod(type).Invoke(manager, null));
            }
            return plugins;
        }
    }
}
