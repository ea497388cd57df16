// Stand-in for BepInEx, the plug-in loader: only what the plug-in and the start call. Settings live in memory.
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
        public string Name;

        /// <summary>
        /// Only the name is kept and guid and version are dropped, unlike BepInEx, whose attribute
        /// keeps all three.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            Name = name;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID;

        public BepInDependency(string dependencyGUID)
        {
            DependencyGUID = dependencyGUID;
        }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; } = new ConfigFile();
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, object> _entries = new Dictionary<string, object>();

        // Binding a key that is already bound gives back the entry that holds it.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            if (!_entries.TryGetValue(section + "." + key, out object entry))
            {
                entry = new ConfigEntry<T>(defaultValue, description);
                _entries[section + "." + key] = entry;
            }
            return (ConfigEntry<T>)entry;
        }
    }

    public class ConfigEntry<T>
    {
        private T _value;
        public ConfigDescription Description { get; }

        public ConfigEntry(T defaultValue, ConfigDescription description)
        {
            Description = description;
            Value = defaultValue;
        }

        public T Value
        {
            get => _value;
            // Setting a value raises no SettingChanged event here, unlike BepInEx, where
            // ConfigEntry raises one when the value changes.
            set => _value = Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }
    }

    public class ConfigDescription
    {
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues, params object[] tags)
        {
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + _sourceName + "] " + data);
        }
    }
}
