// Stand-in for Unity's API (UnityEditor: windows, callbacks, preferences, dialogs), written from
// the plug-in's calls: not Unity rebuilt. Dialogs and panels print themselves and read their
// answer as the next line of standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using UnityEngine;

namespace UnityEditor
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class InitializeOnLoadAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class InitializeOnLoadMethodAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MenuItem : Attribute
    {
        public MenuItem(string itemName) { menuItem = itemName; }

        public string menuItem { get; }
    }

    public static class EditorApplication
    {
        public delegate void CallbackFunction();

        public static CallbackFunction delayCall;
        public static CallbackFunction update;

        /// <summary>The plug-in assemblies the editor has loaded.</summary>
        internal static readonly List<Assembly> Loaded = new List<Assembly>();

        /// <summary>Runs the [MenuItem] method of a loaded assembly with that path.</summary>
        public static bool ExecuteMenuItem(string menuItemPath)
        {
            MethodInfo method = Loaded.SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .FirstOrDefault(m => m.GetCustomAttribute<MenuItem>()?.menuItem == menuItemPath);
            if (method == null) return false;
            EditorDriver.Run(() => method.Invoke(null, null));
            return true;
        }

        /// <summary>
        /// Only prints a line, and the project stays open with the arguments ignored, unlike Unity,
        /// which closes the editor and reopens it on that project.
        /// </summary>
        public static void OpenProject(string projectPath, params string[] args) =>
            Console.WriteLine($"[OpenProject] the editor would now reopen the project {projectPath}");
    }

    /// <summary>Kept in one file in the user's home, so they last from one start to the next.</summary>
    public static class EditorPrefs
    {
        /// <summary>
        /// Prefs are one JSON file under the user's home, unlike Unity, which keeps them in a store
        /// of the platform, such as the registry on Windows.
        /// </summary>
        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify), ".unity-stand-in", "EditorPrefs.json");

        private static Dictionary<string, JsonElement> Load() => File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath))
            : new Dictionary<string, JsonElement>();

        private static void Store(string key, object value)
        {
            Dictionary<string, JsonElement> prefs = Load();
            if (value == null) prefs.Remove(key);
            else prefs[key] = JsonSerializer.SerializeToElement(value);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonSerializer.Serialize(prefs));
        }

        private static bool TryGet(string key, JsonValueKind kind, out JsonElement value) =>
            Load().TryGetValue(key, out value) && (value.ValueKind == kind
                || kind == JsonValueKind.True && value.ValueKind == JsonValueKind.False);

        public static bool HasKey(string key) => Load().ContainsKey(key);
        public static void DeleteKey(string key) => Store(key, null);

        public static bool GetBool(string key, bool defaultValue = false) =>
            TryGet(key, JsonValueKind.True, out JsonElement v) ? v.GetBoolean() : defaultValue;
        public static int GetInt(string key, int defaultValue = 0) =>
            TryGet(key, JsonValueKind.Number, out JsonElement v) ? v.GetInt32() : defaultValue;
        public static string GetString(string key, string defaultValue = "") =>
            TryGet(key, JsonValueKind.String, out JsonElement v) ? v.GetString() : defaultValue;

        public static void SetBool(string key, bool value) => Store(key, value);
        public static void SetInt(string key, int value) => Store(key, value);
        public static void SetString(string key, string value) => Store(key, value ?? "");
    }

    public static class EditorUtility
    {
        /// <summary>"ok", "y", "yes" or the ok button's text answer true; anything else, or no more input, false.</summary>
        public static bool DisplayDialog(string title, string message, string ok, string cancel = "")
        {
            Console.WriteLine($"[Dialog] {title}\n    {message.Replace("\n", "\n    ")}\n    [{ok}] [{cancel}]");
            string answer = Console.ReadLine()?.Trim();
            bool accepted = answer != null && (new[] { "ok", "y", "yes" }.Contains(answer.ToLowerInvariant()) || answer == ok);
            Console.WriteLine($"[Dialog] -> {(accepted ? ok : cancel)}");
            return accepted;
        }

        /// <summary>
        /// Only the typed line is returned: the starting directory is ignored and no dialog opens,
        /// unlike Unity's native file panel.
        /// </summary>
        public static string OpenFilePanel(string title, string directory, string extension) => ReadPath($"{title} ({extension})");

        public static string OpenFolderPanel(string title, string folder, string defaultName) => ReadPath(title);

        /// <summary>
        /// Only prints the path, unlike Unity, which opens the system file browser at it.
        /// </summary>
        public static void RevealInFinder(string path) => Console.WriteLine($"[RevealInFinder] {path}");

        /// <summary>An empty line cancels.</summary>
        private static string ReadPath(string title)
        {
            Console.WriteLine($"[Panel] {title}");
            return Console.ReadLine()?.Trim() ?? "";
        }
    }

    public static class AssetDatabase
    {
        /// <summary>Objects made in code have no asset file.</summary>
        public static string GetAssetPath(UnityEngine.Object assetObject) => "";
        /// <summary>
        /// Both do nothing here, unlike Unity, which reimports changed assets and writes unsaved
        /// ones to disk.
        /// </summary>
        public static void Refresh() { }
        public static void SaveAssets() { }
    }

    /// <summary>A window is created once; OnEnable runs then, OnDisable when it closes, OnGUI when the host draws it.</summary>
    public class EditorWindow : ScriptableObject
    {
        internal static readonly List<EditorWindow> Open = new List<EditorWindow>();

        public static EditorWindow focusedWindow { get; private set; }

        public GUIContent titleContent { get; set; } = new GUIContent("");
        public Vector2 minSize { get; set; }
        public Rect position { get; set; } = new Rect(0, 0, 640, 480);

        public static T GetWindow<T>(string title) where T : EditorWindow => (T)GetWindow(typeof(T), title);

        public static EditorWindow GetWindow(Type t) => GetWindow(t, t.Name);

        private static EditorWindow GetWindow(Type t, string title)
        {
            EditorWindow window = Open.FirstOrDefault(w => w.GetType() == t);
            if (window == null)
            {
                window = (EditorWindow)Activator.CreateInstance(t, true);
                window.titleContent = new GUIContent(title);
                Open.Add(window);
                window.Call("OnEnable");
            }
            window.Focus();
            return window;
        }

        /// <summary>
        /// Show and Repaint do nothing: a window is drawn only when the driver draws the focused
        /// one, while Unity draws and repaints it itself.
        /// </summary>
        public void Show() { }
        public void Repaint() { }
        public void Focus() => focusedWindow = this;

        public void Close()
        {
            Open.Remove(this);
            if (focusedWindow == this) focusedWindow = Open.LastOrDefault();
            Call("OnDisable");
        }

        internal void Call(string method)
        {
            MethodInfo info = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (info != null) EditorDriver.Run(() => info.Invoke(this, null));
        }
    }

    /// <summary>The Game view, which the plug-in finds by name; the renderer is a stand-in, so it draws nothing.</summary>
    internal sealed class GameView : EditorWindow { }
}
