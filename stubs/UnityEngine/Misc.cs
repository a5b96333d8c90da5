// Part of the stand-in for the Unity engine: time, screen, logging, PlayerPrefs, Resources, JsonUtility, scenes, plain assets.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Application
    {
        public static int targetFrameRate = -1;
        public static string dataPath => Path.GetDirectoryName(Engine.ResourcesRoot);
    }

    public static class QualitySettings
    {
        public static int vSyncCount = 1;
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1280;
        public static int height { get; internal set; } = 720;
        /// <summary>
        /// Fixed at 96, unlike Unity, which reports the display's DPI, or 0 when it is unknown.
        /// </summary>
        public static float dpi => 96f;
    }

    public static class Time
    {
        internal static float frameDelta, now, fixedNow;
        internal static bool inFixed;
        public static float deltaTime => inFixed ? fixedDeltaTime : frameDelta;
        public static float unscaledDeltaTime => frameDelta;
        /// <summary>
        /// Fixed at 0.02 with no setter, unlike Unity, where 0.02 is only the default and scripts
        /// may set it.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
        public static float time => inFixed ? fixedNow : now;
        public static float unscaledTime => now;
        public static float fixedTime => fixedNow;
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object m) => Engine.Print("LOG: " + m);
        public static void LogWarning(object m) => Engine.Print("WARN: " + m);
        public static void LogError(object m) => Engine.Print("ERROR: " + m);
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, string> map;
        static string FilePath => Path.Combine(Engine.PrefsFolder, "prefs.json");

        static Dictionary<string, string> Map
        {
            get
            {
                if (map == null)
                {
                    map = File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) : new Dictionary<string, string>();
                }
                return map;
            }
        }

        internal static void Forget() => map = null;

        static string Get(string key, char kind) => Map.TryGetValue(key, out var v) && v.Length > 1 && v[0] == kind ? v.Substring(2) : null;

        public static bool HasKey(string key) => Map.ContainsKey(key);
        public static void DeleteKey(string key) => Map.Remove(key);
        public static void SetInt(string key, int v) => Map[key] = "i:" + v.ToString(CultureInfo.InvariantCulture);
        public static void SetFloat(string key, float v) => Map[key] = "f:" + v.ToString("R", CultureInfo.InvariantCulture);
        public static void SetString(string key, string v) => Map[key] = "s:" + v;
        public static int GetInt(string key, int def = 0) => Get(key, 'i') is string s ? int.Parse(s, CultureInfo.InvariantCulture) : def;
        public static float GetFloat(string key, float def = 0f) => Get(key, 'f') is string s ? float.Parse(s, CultureInfo.InvariantCulture) : def;
        public static string GetString(string key, string def = "") => Get(key, 's') ?? def;

        public static void Save()
        {
            if (map == null) return;
            Directory.CreateDirectory(Engine.PrefsFolder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(map));
        }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object
        {
            string key = typeof(T).Name + ":" + path;
            if (loaded.TryGetValue(key, out var had)) return had as T;
            Object made = null;
            string dir = Path.Combine(Engine.ResourcesRoot, Path.GetDirectoryName(path) ?? "");
            string stem = Path.GetFileName(path);
            if (Directory.Exists(dir))
            {
                foreach (var f in Directory.GetFiles(dir, stem + ".*"))
                {
                    if (f.EndsWith(".meta")) continue;
                    made = Make(typeof(T), f, stem);
                    if (made != null) break;
                }
            }
            loaded[key] = made;
            return made as T;
        }

        static Object Make(Type t, string file, string stem)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (t.IsAssignableFrom(typeof(TextAsset)) && (ext == ".json" || ext == ".txt" || ext == ".bytes")) return new TextAsset(File.ReadAllText(file)) { name = stem };
            // The image file is not read, so every texture loads as 1×1, unlike Unity, which gives
            // the image's own width and height.
            if (t.IsAssignableFrom(typeof(Texture2D)) && (ext == ".png" || ext == ".jpg")) return new Texture2D(1, 1) { name = stem };
            if (t.IsAssignableFrom(typeof(Shader)) && ext == ".shader") return new Shader { name = stem };
            if (t.IsAssignableFrom(typeof(Font)) && (ext == ".ttf" || ext == ".otf")) return new Font { name = stem };
            if (t.IsAssignableFrom(typeof(GameObject)) && ext == ".prefab")
            {
                // Заглушка модели: коробка единичного размера, вне сцены.
                var go = Engine.Prefab(stem);
                GameObject.AddBox(go);
                return go;
            }
            return null;
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Font)) return null;
            return (T)(Object)new Font { name = Path.GetFileNameWithoutExtension(path) };
        }
    }

    public static class JsonUtility
    {
        static readonly JsonSerializerOptions opts = new JsonSerializerOptions { IncludeFields = true };
        // Не JSON — ArgumentException, как у Unity.
        public static T FromJson<T>(string json)
        {
            try { return JsonSerializer.Deserialize<T>(json, opts); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
    }

    public class TextAsset : Object
    {
        public string text { get; }
        public TextAsset(string text) { this.text = text; }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always returns a new Shader with the given name, unlike Unity, which returns null when
        /// no shader has that name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        static Texture2D white;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        // Экран стенда пишет текстуру прямоугольником и оттенком: точки её не хранятся.
        public void SetPixel(int x, int y, Color c) { }
        public void Apply() { }
        public static Texture2D whiteTexture => white ??= new Texture2D(4, 4) { name = "white" };
    }

    public class Material : Object
    {
        public Shader shader;
        public Color color = Color.white;
        public Texture mainTexture;
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? "Default"; }
        public Material(Material m)
        {
            name = m.name; shader = m.shader; color = m.color; mainTexture = m.mainTexture;
        }
        // Свойства шейдера читает только отрисовка, а её у стенда нет.
        public void SetFloat(string key, float v) { }
        public void SetVector(string key, Vector4 v) { }
    }

    public class Font : Object
    {
        public Material material = new Material((Shader)null);
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }
    public enum TextClipping { Overflow, Clip }

    public class TextMesh : Component
    {
        public string text;
        public Font font;
        public int fontSize;
        public float characterSize = 1f;
        public Color color = Color.white;
        public TextAlignment alignment;
        public TextAnchor anchor;
    }

    public enum KeyCode { None = 0, Return = 13, B = 98, C = 99, K = 107, L = 108, N = 110, O = 111, P = 112, KeypadEnter = 271, F1 = 282 }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        /// <summary>
        /// Always 0, whatever scene was loaded.
        /// </summary>
        public int buildIndex => 0;
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene();
        /// <summary>
        /// The index is ignored and Engine.RequestLoad takes no scene, unlike Unity, which loads
        /// the scene at that build index.
        /// </summary>
        public static void LoadScene(int index) => Engine.RequestLoad();
    }
}
