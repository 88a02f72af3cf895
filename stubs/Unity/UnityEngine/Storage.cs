// Stand-in for the Unity engine: PlayerPrefs (kept in a file under persistentDataPath),
// JsonUtility (public and [SerializeField] fields, over System.Text.Json) and Resources (views
// read from Assets/Resources; nothing else is there, so other loads are null).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private sealed class Store
        {
            public Dictionary<string, int> ints = new Dictionary<string, int>();
            public Dictionary<string, float> floats = new Dictionary<string, float>();
            public Dictionary<string, string> strings = new Dictionary<string, string>();
        }

        private static readonly JsonSerializerOptions s_options = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };
        private static Store s_store;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        /// Loaded from the file on first use.
        private static Store Values
        {
            get
            {
                if (s_store != null) return s_store;
                s_store = new Store();
                if (File.Exists(FilePath))
                {
                    try
                    {
                        s_store = JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath), s_options) ?? new Store();
                    }
                    catch (JsonException e)
                    {
                        Debug.LogWarning($"PlayerPrefs file {FilePath} could not be read: {e.Message}");
                    }
                }
                return s_store;
            }
        }

        /// Drops the values held in memory, so the next use reads the file again (a new run).
        internal static void Forget() { s_store = null; }

        public static int GetInt(string key, int defaultValue = 0) =>
            Values.ints.TryGetValue(key, out int value) ? value : defaultValue;

        public static float GetFloat(string key, float defaultValue = 0f) =>
            Values.floats.TryGetValue(key, out float value) ? value : defaultValue;

        public static string GetString(string key, string defaultValue = "") =>
            Values.strings.TryGetValue(key, out string value) ? value : defaultValue;

        public static void SetInt(string key, int value)
        {
            DeleteKey(key);
            Values.ints[key] = value;
        }

        public static void SetFloat(string key, float value)
        {
            DeleteKey(key);
            Values.floats[key] = value;
        }

        public static void SetString(string key, string value)
        {
            DeleteKey(key);
            Values.strings[key] = value ?? string.Empty;
        }

        public static bool HasKey(string key) =>
            Values.ints.ContainsKey(key) || Values.floats.ContainsKey(key) || Values.strings.ContainsKey(key);

        public static void DeleteKey(string key)
        {
            Values.ints.Remove(key);
            Values.floats.Remove(key);
            Values.strings.Remove(key);
        }

        /// <summary>
        /// Writes only when called; Unity also writes preferences to disk when the application
        /// quits, which this stub does not.
        /// </summary>
        public static void Save()
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Values, s_options));
        }
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions s_options = Options();

        private static JsonSerializerOptions Options()
        {
            var resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(SerializedFieldsOnly);
            return new JsonSerializerOptions { IncludeFields = true, TypeInfoResolver = resolver };
        }

        /// Unity serialises fields only: public ones and [SerializeField] ones, not static, readonly or [NonSerialized].
        internal static bool IsSerialized(FieldInfo f) =>
            !f.IsStatic && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || f.IsDefined(typeof(SerializeField), true));

        private static void SerializedFieldsOnly(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            info.Properties.Clear();
            var chain = new List<Type>();
            for (Type t = info.Type; t != null && t != typeof(object); t = t.BaseType) chain.Insert(0, t);
            foreach (Type t in chain)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Fields are kept whatever their type, so System.Text.Json also handles
                    // dictionaries and classes without [Serializable], which Unity's JsonUtility
                    // skips.
                    if (!IsSerialized(field)) continue;
                    JsonPropertyInfo property = info.CreateJsonPropertyInfo(field.FieldType, field.Name);
                    FieldInfo f = field;
                    property.Get = o => f.GetValue(o);
                    property.Set = (o, v) => f.SetValue(o, v);
                    info.Properties.Add(property);
                }
            }
        }

        public static string ToJson(object obj)
        {
            if (obj == null) return string.Empty;
            return JsonSerializer.Serialize(obj, obj.GetType(), s_options);
        }

        /// Null for a null or empty text; malformed text throws ArgumentException, as in Unity.
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            try
            {
                return JsonSerializer.Deserialize<T>(json, s_options);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, UIElements.VisualTreeAsset> s_loaded = new Dictionary<string, UIElements.VisualTreeAsset>();

        public static T Load<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(UIElements.VisualTreeAsset)) return null;
            if (s_loaded.TryGetValue(path, out UIElements.VisualTreeAsset cached)) return cached as T;
            string file = Path.Combine(Application.dataPath, "Resources", path + ".uxml");
            if (!File.Exists(file)) return null;
            UIElements.VisualTreeAsset asset = UIElements.VisualTreeAsset.LoadFromFile(file);
            asset.name = Path.GetFileName(path);
            s_loaded[path] = asset;
            return asset as T;
        }

        /// <summary>
        /// Ignores its path and always gives an empty array, whereas Unity returns every asset of
        /// type T found in that folder.
        /// </summary>
        public static T[] LoadAll<T>(string path) where T : Object => Array.Empty<T>();
    }
}
