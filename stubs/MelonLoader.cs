/*
 * Stand-in for the mod loader (MelonLoader): the mod's base class and registration, coroutines run
 * by the engine's frame step, and preferences kept as `key = value` lines in a file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public virtual void OnLateInitializeMelon() { }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public readonly Type SystemType;
        public readonly string Name, Version, Author;

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }
    }

    public static class MelonCoroutines
    {
        public static object Start(IEnumerator routine)
        {
            Engine.StartCoroutine(routine);
            return routine;
        }
    }

    public static class MelonPreferences
    {
        static readonly Dictionary<string, MelonPreferences_Category> categories = new Dictionary<string, MelonPreferences_Category>();

        public static MelonPreferences_Category CreateCategory(string identifier) => categories[identifier] = new MelonPreferences_Category(identifier);

        /// <summary>
        /// A missing category or entry throws here, where MelonLoader's GetEntry gives null.
        /// </summary>
        public static MelonPreferences_Entry<T> GetEntry<T>(string category_identifier, string identifier) => (MelonPreferences_Entry<T>)categories[category_identifier].created[identifier];
    }

    public class MelonPreferences_Category
    {
        readonly string identifier;
        string filePath;
        readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        readonly List<Func<string>> entries = new List<Func<string>>();
        internal readonly Dictionary<string, object> created = new Dictionary<string, object>();

        internal MelonPreferences_Category(string identifier) { this.identifier = identifier; }

        public void SetFilePath(string filePath)
        {
            this.filePath = filePath;
            if (!File.Exists(filePath)) return;
            foreach (string[] pair in File.ReadAllLines(filePath).Select(l => l.Split('=')).Where(p => p.Length == 2))
            {
                saved[pair[0].Trim()] = pair[1].Trim();
            }
        }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
        {
            // Saved values are read as JSON, whereas MelonLoader's preference files are TOML.
            var entry = new MelonPreferences_Entry<T> { Value = saved.TryGetValue(identifier, out string value) ? JsonSerializer.Deserialize<T>(value) : default_value };
            entries.Add(() => $"{identifier} = {JsonSerializer.Serialize(entry.Value)}");
            created[identifier] = entry;
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            File.WriteAllLines(filePath, entries.Select(e => e()).Prepend($"[{this.identifier}]"));
            return entry;
        }
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value;
    }
}
