// Stand-in for Unity's API (UnityEngine core types), written from the plug-in's calls: not Unity
// rebuilt. Only the members that the plug-in, the editor host and the tests call are here.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    /// <summary>Console: one line a message, marked with its level.</summary>
    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);

        private static void Write(LogType type, object message) => Console.WriteLine($"[{type}] {message}");
    }

    public static class Application
    {
        /// <summary>
        /// A fixed string, unlike Unity, which reports the version of the running editor.
        /// </summary>
        public static string unityVersion => "2022.3.62f1";

        /// <summary>The open project is the current directory, as in the editor.</summary>
        public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), "Assets");

        public static string temporaryCachePath
        {
            get
            {
                string project = Directory.GetCurrentDirectory().Trim('/').Replace('/', '_');
                string path = Path.Combine(Path.GetTempPath(), "unity-stand-in", project);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static void OpenURL(string url) => Console.WriteLine($"[OpenURL] {url}");
    }

    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier =>
            File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
        public static string operatingSystem => RuntimeInformation.OSDescription;
        public static string processorType => RuntimeInformation.ProcessArchitecture.ToString();
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1, 1, 1);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class Object
    {
        private static int lastInstanceId;
        private readonly int instanceId = Interlocked.Increment(ref lastInstanceId);

        public string name { get; set; } = "";

        public int GetInstanceID() => instanceId;

        /// <summary>Memory is the garbage collector's here, so nothing is left to free.</summary>
        public static void DestroyImmediate(Object obj) { }
    }

    public class ScriptableObject : Object { }

    /// <summary>Public fields of the object, as Unity serializes them; missing fields keep their initial values.</summary>
    public static class JsonUtility
    {
        /// <summary>
        /// These options also write and read public properties, unlike Unity's JsonUtility, which
        /// takes only public fields and fields marked for serialization.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
        private static readonly JsonSerializerOptions PrettyOptions = new JsonSerializerOptions(Options) { WriteIndented = true };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint) =>
            obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? PrettyOptions : Options);

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
    }

    public class AsyncOperation
    {
        private volatile bool done;

        public bool isDone => done;
        /// <summary>
        /// Progress jumps from 0 to 1 when the request ends, unlike Unity, which reports values in
        /// between.
        /// </summary>
        public float progress => done ? 1f : 0f;

        internal void Finish() => done = true;
    }

    /// <summary>The editor's coroutines wait one frame for it.</summary>
    public class WaitForSeconds
    {
        /// <summary>
        /// The seconds are not kept, unlike Unity's runtime coroutines, which wait that many scaled
        /// seconds.
        /// </summary>
        public WaitForSeconds(float seconds) { }
    }
}
