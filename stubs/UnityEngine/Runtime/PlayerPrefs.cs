// Stand-in for the Unity engine: PlayerPrefs, small saved settings. They live in PlayerPrefs.json under
// Application.persistentDataPath, written by Save() and when the player quits.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Loads every pref from the JSON file into a dictionary on first access; setters change only
    /// memory, and Save writes the whole dictionary to a temporary file, then moves it over the old
    /// one. Unlike Unity, which also stores floats, only ints and strings are kept here.
    /// </summary>
    public class PlayerPrefs
    {
        static Dictionary<string, object> s_Values;

        static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); } }

        static Dictionary<string, object> Values
        {
            get
            {
                if (s_Values == null) s_Values = Read();
                return s_Values;
            }
        }

        static Dictionary<string, object> Read()
        {
            var values = new Dictionary<string, object>();
            if (!File.Exists(FilePath)) return values;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(FilePath));
                foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                {
                    if (p.Value.ValueKind == JsonValueKind.Number && p.Value.TryGetInt32(out int i)) values[p.Name] = i;
                    else if (p.Value.ValueKind == JsonValueKind.String) values[p.Name] = p.Value.GetString();
                }
            }
            catch (JsonException e)
            {
                Debug.LogWarning("PlayerPrefs: unreadable " + FilePath + ": " + e.Message);
            }
            return values;
        }

        public static void SetInt(string key, int value) { Values[key] = value; }
        public static void SetString(string key, string value) { Values[key] = value ?? ""; }

        public static int GetInt(string key, int defaultValue)
        {
            return Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        }

        public static string GetString(string key, string defaultValue)
        {
            return Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        }

        public static void DeleteKey(string key) { Values.Remove(key); }

        public static void Save()
        {
            if (s_Values == null) return;
            string path = FilePath;
            string temp = path + ".tmp";
            using (var stream = File.Create(temp))
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
            {
                writer.WriteStartObject();
                foreach (var pair in s_Values)
                {
                    if (pair.Value is int i) writer.WriteNumber(pair.Key, i);
                    else writer.WriteString(pair.Key, (string)pair.Value);
                }
                writer.WriteEndObject();
            }
            File.Move(temp, path, true);
        }
    }
}
