// Stand-in for the BepInEx 5 mod loader (a host, not served): plugin base, console log and in-memory settings.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// GUID and Version are dropped here; the real BepInPlugin keeps all three as properties.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        protected ManualLogSource Logger { get; }

        /// <summary>
        /// Settings live only in memory here and are lost on exit; the loader's real Config is
        /// saved to a .cfg file named after the plugin's GUID.
        /// </summary>
        public ConfigFile Config { get; } = new ConfigFile();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_sourceName;

        public ManualLogSource(string sourceName)
        {
            m_sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Log("Info", data);
        }

        public void LogWarning(object data)
        {
            Log("Warning", data);
        }

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level + ": " + m_sourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), object> m_entries = new Dictionary<(string, string), object>();

        /// <summary>
        /// Handlers get EventArgs.Empty here, not the real SettingChangedEventArgs that names the
        /// changed entry.
        /// </summary>
        public event EventHandler SettingChanged;

        // Binding a section and key that is already bound returns that entry, as the config menu relies on.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!m_entries.TryGetValue((section, key), out object entry))
                m_entries[(section, key)] = entry = new ConfigEntry<T>(this, defaultValue, configDescription);
            return (ConfigEntry<T>)entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        internal void OnSettingChanged()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigFile m_file;
        private readonly ConfigDescription m_description;
        private T m_value;

        internal ConfigEntry(ConfigFile file, T defaultValue, ConfigDescription description)
        {
            m_file = file;
            m_description = description;
            m_value = defaultValue;
        }

        public T Value
        {
            get { return m_value; }
            set
            {
                if (m_description?.AcceptableValues != null)
                    value = (T)m_description.AcceptableValues.Clamp(value);
                if (EqualityComparer<T>.Default.Equals(value, m_value)) return;
                m_value = value;
                m_file.OnSettingChanged();
            }
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            AcceptableValues = acceptableValues;
        }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T m_min;
        private readonly T m_max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            m_min = minValue;
            m_max = maxValue;
        }

        public override object Clamp(object value)
        {
            if (m_min.CompareTo(value) > 0) return m_min;
            if (m_max.CompareTo(value) < 0) return m_max;
            return value;
        }
    }
}
