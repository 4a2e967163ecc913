// Stand-in for UnityEngine.PlayerPrefs (Unity engine): keys kept in a JSON file, written from src's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public partial class PlayerPrefs
    {
        private static string s_Path;
        private static Dictionary<string, object> s_Values;

        // The file: UNITY_PLAYERPREFS if set, else playerprefs.json in the working folder. Setting it (tests do)
        // drops what was loaded, so the next call reads the new file.
        public static string FilePath
        {
            get
            {
                if (s_Path != null) return s_Path;
                string env = Environment.GetEnvironmentVariable("UNITY_PLAYERPREFS");
                return string.IsNullOrEmpty(env) ? Path.Combine(Directory.GetCurrentDirectory(), "playerprefs.json") : env;
            }
            set
            {
                lock (typeof(PlayerPrefs))
                {
                    s_Path = value;
                    s_Values = null;
                }
            }
        }

        private static Dictionary<string, object> Values
        {
            get
            {
                if (s_Values != null) return s_Values;
                s_Values = new Dictionary<string, object>();
                string path = FilePath;
                if (!File.Exists(path)) return s_Values;
                try
                {
                    using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path)))
                    {
                        foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                        {
                            // Each value keeps its kind: {"type":"int|float|string","value":...}.
                            string kind = p.Value.GetProperty("type").GetString();
                            JsonElement v = p.Value.GetProperty("value");
                            if (kind == "int") s_Values[p.Name] = v.GetInt32();
                            else if (kind == "float") s_Values[p.Name] = v.GetSingle();
                            else s_Values[p.Name] = v.GetString();
                        }
                    }
                }
                catch (Exception e) when (e is JsonException || e is IOException || e is InvalidOperationException || e is KeyNotFoundException || e is FormatException)
                {
                    Debug.LogWarning("PlayerPrefs: could not read " + path + ": " + e.Message);
                }
                return s_Values;
            }
        }

        /// <summary>
        /// Float values survive a load and a Save. This stub has no SetFloat, GetFloat, HasKey or
        /// DeleteAll, all of which Unity's PlayerPrefs offers.
        /// </summary>
        public static void SetInt(string key, int value) { lock (typeof(PlayerPrefs)) { Values[key] = value; } }
        public static void SetString(string key, string value) { lock (typeof(PlayerPrefs)) { Values[key] = value ?? ""; } }

        // A key of another kind reads as the default, as in Unity.
        public static int GetInt(string key, int defaultValue = 0)
        {
            lock (typeof(PlayerPrefs)) { return Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue; }
        }

        public static string GetString(string key, string defaultValue = "")
        {
            lock (typeof(PlayerPrefs)) { return Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue; }
        }

        public static void DeleteKey(string key) { lock (typeof(PlayerPrefs)) { Values.Remove(key); } }

        // Writes every key to the file; Unity also saves on quit, which the host does by calling this.
        public static void Save()
        {
            lock (typeof(PlayerPrefs))
            {
                string path = FilePath;
                string dir = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                using (var stream = new MemoryStream())
                {
                    using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
                    {
                        w.WriteStartObject();
                        foreach (KeyValuePair<string, object> kv in Values)
                        {
                            w.WriteStartObject(kv.Key);
                            if (kv.Value is int i) { w.WriteString("type", "int"); w.WriteNumber("value", i); }
                            else if (kv.Value is float f) { w.WriteString("type", "float"); w.WriteNumber("value", f); }
                            else { w.WriteString("type", "string"); w.WriteString("value", (string)kv.Value); }
                            w.WriteEndObject();
                        }
                        w.WriteEndObject();
                    }
                    File.WriteAllBytes(path, stream.ToArray());
                }
            }
        }
    }
}
