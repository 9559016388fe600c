// Stand-in for Unity's API (EditorGUILayout, EditorGUI, editor styles), written from the plug-in's
// calls: not Unity rebuilt. No pixels: each control is recorded as one line (see GUIRecorder).
using UnityEngine;

namespace UnityEditor
{
    public enum MessageType { None, Info, Warning, Error }

    public static class EditorStyles
    {
        public static GUIStyle boldLabel => new GUIStyle();
        public static GUIStyle helpBox => new GUIStyle();
        public static GUIStyle miniButton => new GUIStyle();
        public static GUIStyle wordWrappedLabel => new GUIStyle();
    }

    public static class EditorGUIUtility
    {
        /// <summary>
        /// Always false, unlike Unity, which gives true under the dark editor skin.
        /// </summary>
        public static bool isProSkin => false;
    }

    public static class EditorGUILayout
    {
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        /// <summary>
        /// Both overloads give back the position they got, so nothing scrolls, unlike Unity, which
        /// returns the position the user scrolled to.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }

        public static void HelpBox(string message, MessageType type) =>
            GUIRecorder.Record(type == MessageType.None ? "help" : "help " + type, message);

        public static void LabelField(string label, string label2, params GUILayoutOption[] options) => GUIRecorder.Record("field", label, label2);
        public static void LabelField(string label, GUIStyle style, params GUILayoutOption[] options) => GUIRecorder.Record("label", label);

        public static string TextField(string label, string text, params GUILayoutOption[] options) => GUIRecorder.Field("text", label, text);
        public static string TextField(string text, params GUILayoutOption[] options) => GUIRecorder.Field("text", null, text);
        public static string PasswordField(string label, string password, params GUILayoutOption[] options) => GUIRecorder.Field("password", label, password);
        public static string TextArea(string text, params GUILayoutOption[] options) => GUIRecorder.Field("textarea", null, text);

        public static bool Toggle(string label, bool value, params GUILayoutOption[] options) => GUIRecorder.Toggle(value, label);
        public static bool ToggleLeft(string label, bool value, params GUILayoutOption[] options) => GUIRecorder.Toggle(value, label);
    }

    public static class EditorGUI
    {
        public static void ProgressBar(Rect position, float value, string text) => GUIRecorder.Record("progress", text);

        public static void DrawPreviewTexture(Rect position, Texture image, Material mat, ScaleMode scaleMode) =>
            GUIRecorder.Record("texture", $"{image.width}x{image.height}");

        public static void DrawRect(Rect rect, Color color) { }
    }
}
