// Stand-in for part of the Unity engine: PlayerPrefs, kept in a JSON file in a folder the host can set.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Small settings by key, each an int, a float or a string (setting one kind removes the other
    /// kinds under that key; reading a key of another kind gives the default). They live in
    /// "PlayerPrefs.json" in <see cref="Folder"/> (default: Application.persistentDataPath), read
    /// when first used and written on every change.
    /// </summary>
    public static class PlayerPrefs
    {
        const string k_FileName = "PlayerPrefs.json";

        static readonly object k_Lock = new object();
        static string s_Folder;
        static string s_LoadedFrom;
        static Dictionary<string, JToken> s_Values = new Dictionary<string, JToken>(StringComparer.Ordinal);

        /// <summary>Host: the folder holding the settings file; changing it reads that folder's file next time.</summary>
        public static string Folder
        {
            get => s_Folder ?? Application.persistentDataPath;
            set
            {
                lock (k_Lock)
                {
                    s_Folder = value;
                }
            }
        }

        static string FilePath => Path.Combine(Folder, k_FileName);

        public static void SetInt(string key, int value) => Set(key, new JObject { ["int"] = value });

        public static void SetFloat(string key, float value) => Set(key, new JObject { ["float"] = value });

        public static void SetString(string key, string value) => Set(key, new JObject { ["string"] = value ?? string.Empty });

        public static int GetInt(string key, int defaultValue = 0) => Get(key, "int") is JToken v ? (int)v : defaultValue;

        public static float GetFloat(string key, float defaultValue = 0f) => Get(key, "float") is JToken v ? (float)v : defaultValue;

        public static string GetString(string key, string defaultValue = "") => Get(key, "string") is JToken v ? (string)v : defaultValue;

        public static bool HasKey(string key)
        {
            lock (k_Lock)
            {
                return Values().ContainsKey(key);
            }
        }

        public static void DeleteKey(string key)
        {
            lock (k_Lock)
            {
                if (Values().Remove(key))
                {
                    Write();
                }
            }
        }

        public static void DeleteAll()
        {
            lock (k_Lock)
            {
                Values().Clear();
                Write();
            }
        }

        /// <summary>Writes the file (it is already written on every change).</summary>
        public static void Save()
        {
            lock (k_Lock)
            {
                Values();
                Write();
            }
        }

        static void Set(string key, JObject entry)
        {
            lock (k_Lock)
            {
                Values()[key] = entry;
                Write();
            }
        }

        static JToken Get(string key, string kind)
        {
            lock (k_Lock)
            {
                return Values().TryGetValue(key, out var entry) ? entry[kind] : null;
            }
        }

        static Dictionary<string, JToken> Values()
        {
            var path = FilePath;
            if (s_LoadedFrom != path)
            {
                s_Values = new Dictionary<string, JToken>(StringComparer.Ordinal);
                if (File.Exists(path))
                {
                    try
                    {
                        foreach (var property in JObject.Parse(File.ReadAllText(path)).Properties())
                        {
                            s_Values[property.Name] = property.Value;
                        }
                    }
                    catch (Newtonsoft.Json.JsonException e)
                    {
                        Debug.LogWarning($"PlayerPrefs: ignoring unreadable {path}: {e.Message}");
                    }
                }

                s_LoadedFrom = path;
            }

            return s_Values;
        }

        static void Write()
        {
            var json = new JObject();
            foreach (var pair in s_Values)
            {
                json[pair.Key] = pair.Value;
            }

            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, json.ToString());
        }
    }
}
