/*
 * Stand-in for Unity's immediate-mode GUI (UnityEngine.IMGUIModule): GUI, GUILayout, GUIStyle,
 * GUIContent and GUISkin. Nothing is drawn; each frame's labels and buttons are recorded in
 * GUI.Drawn, and a host presses a button by its label with GUI.Click, which makes the first
 * button drawn with that label (or containing it) return true on the next frame.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public sealed class GUIStyleState { public Texture2D background; public Color textColor; }
    public sealed class RectOffset { public int left, right, top, bottom; public RectOffset() { } public RectOffset(int l, int r, int t, int b) { left = l; right = r; top = t; bottom = b; } }
    public sealed class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState(), onNormal = new GUIStyleState(), onHover = new GUIStyleState();
        public int fontSize; public FontStyle fontStyle; public TextAnchor alignment; public bool wordWrap, richText; public TextClipping clipping;
        public float fixedHeight, fixedWidth; public RectOffset padding = new RectOffset(), margin = new RectOffset();
        public GUIStyle() { }
        /// <summary>
        /// This copy takes only the listed fields and shares the other style's normal state object,
        /// so a later change to either style's normal colour or background shows in both; hover,
        /// active, focused, onNormal, onHover, padding and margin start fresh. Unity's copy
        /// constructor gives an independent copy of the whole style.
        /// </summary>
        public GUIStyle(GUIStyle other) { normal = other.normal; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; clipping = other.clipping; fixedHeight = other.fixedHeight; fixedWidth = other.fixedWidth; richText = other.richText; }
    }
    public sealed class GUISkin { public GUIStyle box = new GUIStyle(), label = new GUIStyle(), button = new GUIStyle(), toggle = new GUIStyle(), window = new GUIStyle(), scrollView = new GUIStyle(); }
    public sealed class GUIContent
    {
        public string text; public Texture image;
        /// <summary>
        /// Each read makes a new empty content here, whereas Unity's GUIContent.none is one shared
        /// instance.
        /// </summary>
        public static GUIContent none => new GUIContent("");
        public GUIContent(string text) { this.text = text; }
    }
    public sealed class GUILayoutOption { }

    public static class GUI
    {
        /// <summary>What the last frame's OnGUI calls showed: "label: text" and "button: text".</summary>
        public static List<string> Drawn = new List<string>();
        static List<string> drawing = new List<string>();
        static string pending;
        static bool inFrame;
        public static void Click(string label) { pending = label; }
        internal static void BeginFrame() { drawing = new List<string>(); inFrame = true; }
        internal static void EndFrame() { Drawn = drawing; inFrame = false; if (pending != null && Drawn.Exists(d => d.StartsWith("button:"))) pending = null; }
        internal static void Record(string kind, string text) { drawing.Add(kind + ": " + text); }
        internal static bool Pressed(string text)
        {
            Record("button", text);
            if (pending == null || text == null || !(text == pending || text.Contains(pending))) return false;
            pending = null;
            return true;
        }

        public static GUISkin skin { get; set; } = new GUISkin();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static void DrawTexture(Rect r, Texture t) { Record("texture", t != null ? t.name : ""); }
        public static void DrawTexture(Rect r, Texture t, ScaleMode m) { DrawTexture(r, t); }
        public static void Box(Rect r, GUIContent c, GUIStyle s) { }
        public static void Box(Rect r, string text) { }
        public static void Label(Rect r, string text) { Record("label", text); }
        public static void Label(Rect r, string text, GUIStyle s) { Record("label", text); }
        public static bool Button(Rect r, string text) { return Pressed(text); }
        public static bool Button(Rect r, string text, GUIStyle s) { return Pressed(text); }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float w) { return new GUILayoutOption(); }
        public static GUILayoutOption Height(float h) { return new GUILayoutOption(); }
        public static void BeginArea(Rect r) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] o) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] o) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 p, params GUILayoutOption[] o) { return p; }
        public static void EndScrollView() { }
        public static void FlexibleSpace() { }
        public static void Space(float s) { }
        public static void Label(string text, params GUILayoutOption[] o) { GUI.Record("label", text); }
        public static void Label(string text, GUIStyle s, params GUILayoutOption[] o) { GUI.Record("label", text); }
        public static void Label(Texture t, params GUILayoutOption[] o) { GUI.Record("texture", t != null ? t.name : ""); }
        public static void Label(Texture t, GUIStyle s, params GUILayoutOption[] o) { GUI.Record("texture", t != null ? t.name : ""); }
        public static bool Button(string text, params GUILayoutOption[] o) { return GUI.Pressed(text); }
        public static bool Button(string text, GUIStyle s, params GUILayoutOption[] o) { return GUI.Pressed(text); }
        public static bool Toggle(bool v, string text, params GUILayoutOption[] o) { return GUI.Pressed(text) ? !v : v; }
    }
}
