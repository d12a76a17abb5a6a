// Stand-in for BepInEx's settings: a ConfigFile that reads the values a user wrote, binds each
// setting and writes the file back with every bound setting; ConfigEntry; KeyboardShortcut.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<string, string> m_fileValues = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            m_path = Path.GetFullPath(path);
            if (!File.Exists(m_path))
            {
                return;
            }

            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(m_path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int split = line.IndexOf('=');
                    m_fileValues[section + "." + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Returns the entry for section and key: its value comes from the file when the file holds
        /// the key, else the default. The file is then written with every bound entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntryBase existing = m_entries.Find(e => e.Section == section && e.Key == key);
            if (existing != null)
            {
                return (ConfigEntry<T>)existing;
            }

            ConfigEntry<T> entry = new ConfigEntry<T>(section, key, description, defaultValue);
            if (m_fileValues.TryGetValue(section + "." + key, out string text))
            {
                entry.Value = (T)Parse(typeof(T), text);
            }
            m_entries.Add(entry);
            Save();
            return entry;
        }

        private void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in m_entries.GroupBy(e => e.Section))
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    text.AppendLine($"## {entry.Description}").AppendLine($"{entry.Key} = {entry.ValueText}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            File.WriteAllText(m_path, text.ToString());
        }

        private static object Parse(Type type, string text)
        {
            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }
            if (type == typeof(float))
            {
                return float.Parse(text, CultureInfo.InvariantCulture);
            }
            if (type == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.Deserialize(text);
            }
            // Only bool, float and KeyboardShortcut settings parse in this stub; BepInEx also
            // converts other types such as int, string and enums.
            throw new NotSupportedException($"Settings of type {type.Name} are not supported.");
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public string Description { get; }

        internal abstract string ValueText { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, string description, T value)
            : base(section, key, description)
        {
            Value = value;
        }

        /// <summary>
        /// Setting Value here neither raises a change event nor saves the file, unlike BepInEx,
        /// whose entries save on set by default.
        /// </summary>
        public T Value { get; set; }

        internal override string ValueText
        {
            get
            {
                object value = Value;
                switch (value)
                {
                    case bool flag:
                        return flag ? "true" : "false";
                    case float number:
                        return number.ToString(CultureInfo.InvariantCulture);
                    default:
                        return value.ToString();
                }
            }
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] m_modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            m_modifiers = modifiers;
        }

        public KeyCode MainKey { get; }

        /// <summary>
        /// The main key went down this frame with every modifier held.
        /// </summary>
        public bool IsDown()
        {
            // BepInEx also returns false while other modifier keys are held; this stub ignores
            // extra keys.
            return Input.GetKeyDown(MainKey) && ModifiersHeld();
        }

        /// <summary>
        /// The main key and every modifier are held.
        /// </summary>
        public bool IsPressed()
        {
            return Input.GetKey(MainKey) && ModifiersHeld();
        }

        private bool ModifiersHeld()
        {
            return (m_modifiers ?? new KeyCode[0]).All(Input.GetKey);
        }

        public override string ToString()
        {
            return string.Join(" + ", new[] { MainKey }.Concat(m_modifiers ?? new KeyCode[0]));
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            // A key name that does not parse throws here, while BepInEx logs the error and returns
            // an empty shortcut.
            KeyCode[] keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
