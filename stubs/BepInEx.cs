/*
 * Stand-in for the BepInEx mod loader (namespaces BepInEx, BepInEx.Configuration and
 * BepInEx.Logging): the plugin attribute, the plugin base class with its info, logger and config,
 * and a config file that is only read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = Version;
        }
    }

    public class PluginInfo
    {
        // The plugin's assembly file.
        public string Location;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", meta.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) { Console.WriteLine("[Info   :" + SourceName + "] " + data); }

        public void LogWarning(object data) { Console.WriteLine("[Warning:" + SourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// A plain property in this stub; in BepInEx, setting Value raises SettingChanged and, by
        /// default, saves the file.
        /// </summary>
        public T Value { get; set; }
    }

    // Reads `Key = Value` lines under `[Section]` headers; lines starting with # are comments.
    public class ConfigFile
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (eq > 0 && !line.StartsWith("#"))
                    values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// This only reads: a key missing from the file gives the default and nothing is written,
        /// unlike BepInEx, which adds the entry with its default and description and saves the
        /// file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string text;
            T value = defaultValue;
            if (values.TryGetValue(section + "\n" + key, out text))
                value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
            return new ConfigEntry<T> { Value = value };
        }
    }
}
