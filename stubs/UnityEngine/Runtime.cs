// Stand-in for the Unity engine (written from the project's callers, not from Unity's source):
// time, input, screen, application paths, player prefs, logging, JSON and screenshots.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Escape = 27, Space = 32,
        A = 97, D = 100, F = 102, K = 107, L = 108, M = 109, S = 115, W = 119, Z = 122,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F9 = 290, F12 = 293,
        LeftShift = 304, LeftControl = 306,
    }

    public static class Time
    {
        static float _frameDelta;

        public static float deltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }

        /// <summary>
        /// Every clock moves by the simulated step, so realtimeSinceStartup is not wall-clock time
        /// as in Unity, and scaled and unscaled time never differ.
        /// </summary>
        internal static void Advance(float dt)
        {
            deltaTime = unscaledDeltaTime = _frameDelta = dt;
            time += dt;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
        }

        internal static void BeginFixed() => deltaTime = fixedDeltaTime;
        internal static void EndFixed() => deltaTime = _frameDelta;
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>(), _down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> pressNext = new HashSet<KeyCode>(), releaseNext = new HashSet<KeyCode>();
        internal static Vector2 mouseDeltaNext, mouseDelta;

        public static Vector3 mousePosition { get; internal set; }

        public static bool GetKey(KeyCode key) => _held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);

        /// <summary>"Mouse X" and "Mouse Y": the mouse movement of this frame, a tenth of its pixels.</summary>
        public static float GetAxis(string axisName) =>
            axisName == "Mouse X" ? mouseDelta.x * 0.1f : axisName == "Mouse Y" ? mouseDelta.y * 0.1f : 0f;

        internal static void BeginFrame()
        {
            _down.Clear();
            foreach (var k in pressNext) { _held.Add(k); _down.Add(k); }
            foreach (var k in releaseNext) _held.Remove(k);
            pressNext.Clear();
            releaseNext.Clear();
            mouseDelta = mouseDeltaNext;
            mouseDeltaNext = Vector2.zero;
        }

        internal static void Clear()
        {
            _held.Clear();
            _down.Clear();
            pressNext.Clear();
            releaseNext.Clear();
            mouseDelta = mouseDeltaNext = Vector2.zero;
        }
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1600;
        public static int height { get; internal set; } = 900;
    }

    public static class Application
    {
        static string _persistent;

        /// <summary>
        /// Always true here; in the Unity editor it is false outside play mode.
        /// </summary>
        public static bool isPlaying => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Fixed names here, where Unity reads them from the player settings.
        /// </summary>
        public static string companyName => "DefaultCompany";
        public static string productName => "Light";

        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Assets");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        /// <summary>unity3d/DefaultCompany/&lt;product&gt; under the user's config folder, unless the host set another.
        /// The folder is there, as Unity makes it at start.</summary>
        public static string persistentDataPath
        {
            // The same config-folder path is used on every system, whereas Unity on Windows and
            // macOS uses other folders.
            get
            {
                string path = _persistent;
                if (path == null)
                {
                    string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                    if (string.IsNullOrEmpty(config))
                        config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                    path = Path.Combine(config, "unity3d", companyName, productName);
                }
                Directory.CreateDirectory(path);
                return path;
            }
            internal set => _persistent = value;
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; }
    }

    /// <summary>Kept in PlayerPrefs.json in the persistent data folder.</summary>
    public static class PlayerPrefs
    {
        static string File => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        /// <summary>
        /// Reads and parses the file on every call, and SetFloat rewrites it at once; Unity keeps
        /// preferences in memory and writes them on Save or quit.
        /// </summary>
        static JsonObject Read()
        {
            try { return System.IO.File.Exists(File) ? JsonNode.Parse(System.IO.File.ReadAllText(File)) as JsonObject ?? new JsonObject() : new JsonObject(); }
            catch (JsonException) { return new JsonObject(); }
        }

        public static bool HasKey(string key) => Read().ContainsKey(key);

        public static float GetFloat(string key, float defaultValue = 0f)
        {
            var node = Read()[key];
            return node != null ? node.GetValue<float>() : defaultValue;
        }

        public static void SetFloat(string key, float value)
        {
            var prefs = Read();
            prefs[key] = value;
            System.IO.File.WriteAllText(File, prefs.ToJsonString());
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to standard error here, not to the Unity console.
        /// </summary>
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception e) => Console.Error.WriteLine("Exception: " + e);
        /// <summary>
        /// Draws nothing here, where Unity draws the ray in the Scene view.
        /// </summary>
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
    }

    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }

    /// <summary>Public and [SerializeField] fields, through System.Text.Json.</summary>
    public static class JsonUtility
    {
        public static string ToJson(object obj, bool prettyPrint = false) =>
            Write(obj).ToJsonString(new JsonSerializerOptions { WriteIndented = prettyPrint });

        public static T FromJson<T>(string json)
        {
            var obj = (T)Activator.CreateInstance(typeof(T), true);
            FromJsonOverwrite(json, obj);
            return obj;
        }

        public static void FromJsonOverwrite(string json, object target) => ReadInto(JsonNode.Parse(json) as JsonObject, target);

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if ((f.IsPublic || f.GetCustomAttribute<SerializeField>() != null) && !f.IsDefined(typeof(NonSerializedAttribute), false))
                    yield return f;
        }

        static JsonNode Write(object value)
        {
            switch (value)
            {
                case null: return null;
                case string s: return JsonValue.Create(s);
                case bool b: return JsonValue.Create(b);
                case float f: return JsonValue.Create(f);
                case int i: return JsonValue.Create(i);
                case IList list:
                    var arr = new JsonArray();
                    foreach (var item in list) arr.Add(Write(item));
                    return arr;
            }
            var o = new JsonObject();
            foreach (var f in Fields(value.GetType())) o[f.Name] = Write(f.GetValue(value));
            return o;
        }

        static void ReadInto(JsonObject json, object target)
        {
            if (json == null) return;
            foreach (var f in Fields(target.GetType()))
                if (json.TryGetPropertyValue(f.Name, out var node))
                    f.SetValue(target, Read(node, f.FieldType, f.GetValue(target)));
        }

        static object Read(JsonNode node, Type type, object current)
        {
            if (node == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(string)) return node.GetValue<string>();
            if (type == typeof(bool)) return node.GetValue<bool>();
            if (type.IsPrimitive) return Convert.ChangeType(node.GetValue<double>(), type, CultureInfo.InvariantCulture);
            if (typeof(IList).IsAssignableFrom(type))
            {
                Type item = type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(item));
                foreach (var n in node.AsArray()) list.Add(Read(n, item, null));
                return list;
            }
            object obj = current ?? Activator.CreateInstance(type, true);
            ReadInto(node as JsonObject, obj);
            return obj;
        }
    }

    /// <summary>There is no renderer: a screenshot is a blank PNG of the screen's size times superSize.</summary>
    public static class ScreenCapture
    {
        /// <summary>
        /// Writes the file during the call, while Unity captures at the end of the frame; every
        /// pixel of this PNG is black.
        /// </summary>
        public static void CaptureScreenshot(string filename, int superSize)
        {
            int w = Screen.width * Math.Max(1, superSize), h = Screen.height * Math.Max(1, superSize);
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
            {
                var row = new byte[1 + w * 3];
                for (int y = 0; y < h; y++) z.Write(row, 0, row.Length);
            }
            var ihdr = new MemoryStream();
            WriteInt(ihdr, w);
            WriteInt(ihdr, h);
            ihdr.Write(new byte[] { 8, 2, 0, 0, 0 }, 0, 5);   // 8 bit RGB

            using var file = System.IO.File.Create(filename);
            file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            Chunk(file, "IHDR", ihdr.ToArray());
            Chunk(file, "IDAT", raw.ToArray());
            Chunk(file, "IEND", new byte[0]);
        }

        static void WriteInt(Stream s, int v)
        {
            s.WriteByte((byte)(v >> 24));
            s.WriteByte((byte)(v >> 16));
            s.WriteByte((byte)(v >> 8));
            s.WriteByte((byte)v);
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            WriteInt(s, data.Length);
            var body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            Array.Copy(data, 0, body, 4, data.Length);
            s.Write(body, 0, body.Length);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in body)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            WriteInt(s, (int)~crc);
        }
    }
}
