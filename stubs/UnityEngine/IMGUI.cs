// Stand-in for Unity's API (IMGUI: GUI, GUILayout, styles), written from the plug-in's calls: not
// Unity rebuilt. No pixels: each control drawn is recorded as one line for the editor host, and
// queued clicks and text reach the code the IMGUI way, as return values during OnGUI.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Unity's FontStyle also has Italic and BoldAndItalic; this stub has only these two.
    /// </summary>
    public enum FontStyle { Normal, Bold }

    public enum TextAnchor { MiddleCenter = 4, MiddleRight = 5 }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Copies nothing from the other style in this stub, unlike Unity, whose copy constructor
        /// takes over its settings.
        /// </summary>
        public GUIStyle(GUIStyle other) { }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public RectOffset padding { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();

        /// <summary>
        /// Gives a new default style for any name in this stub, unlike Unity, which looks the name
        /// up in the current skin.
        /// </summary>
        public static implicit operator GUIStyle(string styleName) => new GUIStyle();
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public class GUIContent
    {
        public GUIContent(string text) { this.text = text; }

        public string text { get; set; }
    }

    public sealed class GUILayoutOption { }

    /// <summary>The controls of the OnGUI being drawn, and the input queued for them.</summary>
    internal static class GUIRecorder
    {
        /// <summary>A control is known by its label and how many drawn before it bear the same label.</summary>
        internal sealed class Control
        {
            public string Kind, Label, Value;
            public int Occurrence;
            public bool Enabled;
        }

        internal static readonly List<Control> Controls = new List<Control>();
        internal static readonly Dictionary<(string, int), string> TypedText = new Dictionary<(string, int), string>();
        internal static (string, int) ClickedControl;
        private static string lastLabel = "";

        internal static void Begin()
        {
            Controls.Clear();
            lastLabel = "";
            GUI.enabled = true;
        }

        internal static int Record(string kind, string label, string value = null)
        {
            if (kind == "label") lastLabel = label;
            label = label ?? "";
            Controls.Add(new Control { Kind = kind, Label = label, Value = value, Enabled = GUI.enabled, Occurrence = Controls.Count(c => c.Label == label) });
            return Controls.Count - 1;
        }

        private static bool Clicked(int index) => GUI.enabled && (Controls[index].Label, Controls[index].Occurrence) == ClickedControl;

        internal static bool Button(string label) => Clicked(Record("button", label));

        /// <summary>The line shows the value the toggle returns in this draw.</summary>
        internal static bool Toggle(bool value, string label)
        {
            int index = Record("toggle", label);
            bool result = Clicked(index) != value;
            Controls[index].Kind = result ? "toggle on" : "toggle off";
            return result;
        }

        /// <summary>A field without a label takes the text of the label drawn just before it.</summary>
        internal static string Field(string kind, string label, string text)
        {
            string shown = kind == "password" && !string.IsNullOrEmpty(text) ? "***" : text;
            int index = Record(kind, label ?? lastLabel, shown);
            return GUI.enabled && TypedText.TryGetValue((Controls[index].Label, Controls[index].Occurrence), out string typed) ? typed : text;
        }

        internal static string Line(Control c) =>
            $"[{c.Kind}{(c.Enabled ? "" : ", disabled")}] {c.Label}{(c.Value == null ? "" : " = " + c.Value)}".Replace("\n", "\n    ");
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static bool enabled { get; set; } = true;
        public static Color backgroundColor { get; set; }

        public static void Box(Rect position, string text)
        {
            if (!string.IsNullOrEmpty(text)) GUIRecorder.Record("label", text);
        }

        public static void Label(Rect position, string text, GUIStyle style) => GUIRecorder.Record("label", text);
    }

    public static class GUILayout
    {
        /// <summary>
        /// Spacing and horizontal groups do nothing in this stub, since no layout is computed.
        /// </summary>
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }

        public static void Label(string text, params GUILayoutOption[] options) => GUIRecorder.Record("label", text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUIRecorder.Record("label", text);
        public static bool Button(string text, params GUILayoutOption[] options) => GUIRecorder.Button(text);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUIRecorder.Toggle(value, text);

        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption MaxHeight(float maxHeight) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption();
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// Always at 0,0 with the asked size in this stub, unlike Unity, which places the rect by
        /// layout.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0, 0, width, height);
    }
}
