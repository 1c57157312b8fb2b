// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIContent, GUISkin) (see README):
// nothing is drawn; each control is recorded in GUI.Recorded (kind, text, rect) so the host can print the
// screen, and stub-only GUI.PressButton(label) makes the next Button with that label return true once.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight
    }

    public enum FontStyle
    {
        Normal, Bold, Italic, BoldAndItalic
    }

    public enum TextClipping
    {
        Overflow, Clip
    }

    /// <summary>Stub-only: one control drawn during OnGUI.</summary>
    public sealed class GUIRecord
    {
        public string Kind;
        public string Text;
        public Rect Rect;

        public GUIRecord(string kind, string text, Rect rect)
        {
            Kind = kind;
            Text = text;
            Rect = rect;
        }

        public override string ToString()
        {
            return Kind + ": " + Text;
        }
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public string text;
        public string tooltip;

        public GUIContent()
        {
            text = "";
            tooltip = "";
        }

        public GUIContent(string text) : this(text, "")
        {
        }

        public GUIContent(string text, string tooltip)
        {
            this.text = text ?? "";
            this.tooltip = tooltip ?? "";
        }

        public GUIContent(GUIContent src) : this(src?.text, src?.tooltip)
        {
        }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int horizontal => left + right;
        public int vertical => top + bottom;

        public Rect Add(Rect rect)
        {
            return new Rect(rect.x - left, rect.y - top, rect.width + horizontal, rect.height + vertical);
        }

        public Rect Remove(Rect rect)
        {
            return new Rect(rect.x + left, rect.y + top, rect.width - horizontal, rect.height - vertical);
        }
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;

        internal GUIStyleState Copy()
        {
            return new GUIStyleState { textColor = textColor };
        }
    }

    public class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public string name = "";
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText = true;
        public bool stretchWidth = true;
        public bool stretchHeight;
        public TextClipping clipping;
        public float fixedWidth;
        public float fixedHeight;
        public Vector2 contentOffset;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();
        public GUIStyleState focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState();
        public RectOffset padding = new RectOffset();
        public RectOffset margin = new RectOffset();
        public RectOffset border = new RectOffset();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null)
            {
                return;
            }
            name = other.name;
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            stretchWidth = other.stretchWidth;
            stretchHeight = other.stretchHeight;
            clipping = other.clipping;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            contentOffset = other.contentOffset;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            onNormal = other.onNormal.Copy();
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
        }

        /// <summary>Rough size: 7 px per character at size 13, one line per newline.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string text = content?.text ?? "";
            int size = fontSize > 0 ? fontSize : 13;
            int longest = 0;
            string[] lines = text.Split('\n');
            foreach (string line in lines)
            {
                longest = Math.Max(longest, line.Length);
            }
            return new Vector2(longest * size * 0.55f + padding.horizontal, lines.Length * size * 1.5f + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            return CalcSize(content).y;
        }

        public static implicit operator GUIStyle(string styleName)
        {
            return GUI.skin.FindStyle(styleName) ?? new GUIStyle { name = styleName };
        }
    }

    public class GUISkin : ScriptableObject
    {
        public Font font;
        public GUIStyle box = new GUIStyle { name = "box" };
        public GUIStyle label = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle button = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle toggle = new GUIStyle { name = "toggle" };
        public GUIStyle textField = new GUIStyle { name = "textfield" };
        public GUIStyle textArea = new GUIStyle { name = "textarea" };
        public GUIStyle window = new GUIStyle { name = "window" };
        public GUIStyle horizontalSlider = new GUIStyle { name = "horizontalslider" };

        public GUIStyle FindStyle(string styleName)
        {
            foreach (GUIStyle s in new[] { box, label, button, toggle, textField, textArea, window, horizontalSlider })
            {
                if (string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase))
                {
                    return s;
                }
            }
            return null;
        }

        public GUIStyle GetStyle(string styleName)
        {
            return FindStyle(styleName) ?? new GUIStyle { name = styleName };
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        static GUISkin s_Skin;
        static int s_RecordFrame = int.MinValue;
        static readonly List<GUIRecord> s_Recorded = new List<GUIRecord>();
        static readonly List<string> s_PendingPresses = new List<string>();
        static readonly Stack<Vector2> s_Groups = new Stack<Vector2>();
        static Vector2 s_GroupOffset;

        public static Color color = Color.white;
        public static Color backgroundColor = Color.white;
        public static Color contentColor = Color.white;
        public static bool enabled = true;
        public static bool changed;
        public static int depth;
        public static string tooltip = "";

        public static GUISkin skin
        {
            get => s_Skin ??= ScriptableObject.CreateInstance<GUISkin>();
            set => s_Skin = value;
        }

        /// <summary>Stub-only: controls drawn by the OnGUI calls of the current frame (empty when none drew).</summary>
        public static List<GUIRecord> Recorded
        {
            get
            {
                if (s_RecordFrame != Time.frameCount)
                {
                    s_Recorded.Clear();
                }
                return s_Recorded;
            }
        }

        /// <summary>Stub-only: the next Button (GUI or GUILayout) with exactly this label returns true once.</summary>
        public static void PressButton(string label)
        {
            s_PendingPresses.Add(label);
        }

        /// <summary>Stub-only: drops the recording, pending presses, groups and layout state.</summary>
        public static void ResetState()
        {
            s_Recorded.Clear();
            s_RecordFrame = int.MinValue;
            s_PendingPresses.Clear();
            s_Groups.Clear();
            s_GroupOffset = Vector2.zero;
            GUILayout.ResetState();
            color = backgroundColor = contentColor = Color.white;
            enabled = true;
            depth = 0;
        }

        /// <summary>The first GUI call of a frame drops the previous frame's recording and layout state.</summary>
        internal static void EnsureFrame()
        {
            if (s_RecordFrame != Time.frameCount)
            {
                s_Recorded.Clear();
                s_RecordFrame = Time.frameCount;
                s_Groups.Clear();
                s_GroupOffset = Vector2.zero;
                GUILayout.ResetState();
            }
        }

        internal static void Record(string kind, string text, Rect rect)
        {
            EnsureFrame();
            var r = new Rect(rect.x + s_GroupOffset.x, rect.y + s_GroupOffset.y, rect.width, rect.height);
            s_Recorded.Add(new GUIRecord(kind, text ?? "", r));
        }

        internal static bool TakePress(string label)
        {
            int i = s_PendingPresses.IndexOf(label ?? "");
            if (i < 0 || !enabled)
            {
                return false;
            }
            s_PendingPresses.RemoveAt(i);
            changed = true;
            return true;
        }

        public static void Label(Rect position, string text) { Record("Label", text, position); }
        public static void Label(Rect position, string text, GUIStyle style) { Record("Label", text, position); }
        public static void Label(Rect position, GUIContent content) { Record("Label", content?.text, position); }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { Record("Label", content?.text, position); }

        public static void Box(Rect position, string text) { Record("Box", text, position); }
        public static void Box(Rect position, string text, GUIStyle style) { Record("Box", text, position); }
        public static void Box(Rect position, GUIContent content) { Record("Box", content?.text, position); }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { Record("Box", content?.text, position); }

        public static bool Button(Rect position, string text) { return ButtonCore(position, text); }
        public static bool Button(Rect position, string text, GUIStyle style) { return ButtonCore(position, text); }
        public static bool Button(Rect position, GUIContent content) { return ButtonCore(position, content?.text); }
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { return ButtonCore(position, content?.text); }

        static bool ButtonCore(Rect position, string text)
        {
            Record("Button", text, position);
            return TakePress(text ?? "");
        }

        public static bool Toggle(Rect position, bool value, string text) { return ToggleCore(position, value, text); }
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) { return ToggleCore(position, value, text); }
        public static bool Toggle(Rect position, bool value, GUIContent content) { return ToggleCore(position, value, content?.text); }

        internal static bool ToggleCore(Rect position, bool value, string text)
        {
            Record("Toggle", (value ? "[x] " : "[ ] ") + text, position);
            return TakePress(text ?? "") ? !value : value;
        }

        public static string TextField(Rect position, string text) { Record("TextField", text, position); return text; }
        public static string TextField(Rect position, string text, int maxLength) { Record("TextField", text, position); return text; }
        public static string TextField(Rect position, string text, GUIStyle style) { Record("TextField", text, position); return text; }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            Record("Slider", value.ToString(System.Globalization.CultureInfo.InvariantCulture), position);
            return Mathf.Clamp(value, Mathf.Min(leftValue, rightValue), Mathf.Max(leftValue, rightValue));
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Record("Window", text, clientRect);
            BeginGroup(clientRect);
            try
            {
                func?.Invoke(id);
            }
            finally
            {
                EndGroup();
            }
            return clientRect;
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            return Window(id, clientRect, func, text);
        }

        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }

        public static void BeginGroup(Rect position)
        {
            EnsureFrame();
            s_Groups.Push(s_GroupOffset);
            s_GroupOffset += new Vector2(position.x, position.y);
        }

        public static void BeginGroup(Rect position, GUIStyle style) { BeginGroup(position); }
        public static void BeginGroup(Rect position, string text) { Box(position, text); BeginGroup(position); }

        public static void EndGroup()
        {
            s_GroupOffset = s_Groups.Count > 0 ? s_Groups.Pop() : Vector2.zero;
        }

        public static void FocusControl(string name) { }
        public static void SetNextControlName(string name) { }
        public static string GetNameOfFocusedControl() { return ""; }
    }

    public sealed class GUILayoutOption
    {
        internal readonly string Kind;
        internal readonly float Value;

        internal GUILayoutOption(string kind, float value)
        {
            Kind = kind;
            Value = value;
        }
    }

    /// <summary>Stacks controls top-down (or left-right inside BeginHorizontal) from the area origin.</summary>
    public static class GUILayout
    {
        const float k_LineHeight = 21f;
        const float k_Spacing = 4f;

        sealed class Scope
        {
            public bool Horizontal;
            public Rect Area;
            public Vector2 Cursor;
            public float Extent;
        }

        static readonly Stack<Scope> s_Scopes = new Stack<Scope>();

        internal static void ResetState()
        {
            s_Scopes.Clear();
        }

        static Scope Current
        {
            get
            {
                GUI.EnsureFrame();
                if (s_Scopes.Count == 0)
                {
                    s_Scopes.Push(new Scope { Area = new Rect(0, 0, Screen.width, Screen.height) });
                }
                return s_Scopes.Peek();
            }
        }

        static Rect Next(string text, GUILayoutOption[] options)
        {
            Scope s = Current;
            float width = s.Horizontal ? GUI.skin.label.CalcSize(new GUIContent(text)).x + 8f : s.Area.width - s.Cursor.x;
            float height = k_LineHeight;
            if (options != null)
            {
                foreach (GUILayoutOption o in options)
                {
                    if (o == null) continue;
                    if (o.Kind == "Width" || (o.Kind == "MinWidth" && width < o.Value) || (o.Kind == "MaxWidth" && width > o.Value)) width = o.Value;
                    if (o.Kind == "Height" || (o.Kind == "MinHeight" && height < o.Value) || (o.Kind == "MaxHeight" && height > o.Value)) height = o.Value;
                }
            }
            var rect = new Rect(s.Area.x + s.Cursor.x, s.Area.y + s.Cursor.y, width, height);
            Advance(s, width, height);
            return rect;
        }

        static void Advance(Scope s, float width, float height)
        {
            if (s.Horizontal)
            {
                s.Cursor.x += width + k_Spacing;
                s.Extent = Mathf.Max(s.Extent, height);
            }
            else
            {
                s.Cursor.y += height + k_Spacing;
                s.Extent = Mathf.Max(s.Extent, width);
            }
        }

        public static GUILayoutOption Width(float width) { return new GUILayoutOption("Width", width); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption("Height", height); }
        public static GUILayoutOption MinWidth(float v) { return new GUILayoutOption("MinWidth", v); }
        public static GUILayoutOption MaxWidth(float v) { return new GUILayoutOption("MaxWidth", v); }
        public static GUILayoutOption MinHeight(float v) { return new GUILayoutOption("MinHeight", v); }
        public static GUILayoutOption MaxHeight(float v) { return new GUILayoutOption("MaxHeight", v); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption("ExpandWidth", expand ? 1 : 0); }
        public static GUILayoutOption ExpandHeight(bool expand) { return new GUILayoutOption("ExpandHeight", expand ? 1 : 0); }

        public static void BeginArea(Rect screenRect)
        {
            GUI.EnsureFrame();
            s_Scopes.Push(new Scope { Area = screenRect });
        }

        public static void BeginArea(Rect screenRect, GUIStyle style) { BeginArea(screenRect); }
        public static void BeginArea(Rect screenRect, string text) { GUI.Box(screenRect, text); BeginArea(screenRect); }
        public static void BeginArea(Rect screenRect, GUIContent content, GUIStyle style) { GUI.Box(screenRect, content); BeginArea(screenRect); }

        public static void EndArea()
        {
            if (s_Scopes.Count > 0) s_Scopes.Pop();
        }

        static void BeginScope(bool horizontal, GUILayoutOption[] options)
        {
            Scope parent = Current;
            var area = new Rect(parent.Area.x + parent.Cursor.x, parent.Area.y + parent.Cursor.y,
                parent.Area.width - parent.Cursor.x, parent.Area.height - parent.Cursor.y);
            s_Scopes.Push(new Scope { Horizontal = horizontal, Area = area });
        }

        static void EndScope()
        {
            if (s_Scopes.Count == 0) return;
            Scope done = s_Scopes.Pop();
            Scope parent = Current;
            float width = done.Horizontal ? done.Cursor.x : done.Extent;
            float height = done.Horizontal ? done.Extent : done.Cursor.y;
            Advance(parent, width, height);
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) { BeginScope(true, options); }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { BeginScope(true, options); }
        public static void EndHorizontal() { EndScope(); }
        public static void BeginVertical(params GUILayoutOption[] options) { BeginScope(false, options); }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { BeginScope(false, options); }
        public static void EndVertical() { EndScope(); }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            BeginScope(false, options);
            return scrollPosition;
        }

        public static void EndScrollView() { EndScope(); }

        public static void Space(float pixels)
        {
            Scope s = Current;
            if (s.Horizontal) s.Cursor.x += pixels; else s.Cursor.y += pixels;
        }

        public static void FlexibleSpace() { }

        public static void Label(string text, params GUILayoutOption[] options) { GUI.Label(Next(text, options), text); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Label(Next(text, options), text); }
        public static void Label(GUIContent content, params GUILayoutOption[] options) { GUI.Label(Next(content?.text, options), content); }
        public static void Box(string text, params GUILayoutOption[] options) { GUI.Box(Next(text, options), text); }
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Box(Next(text, options), text); }

        public static bool Button(string text, params GUILayoutOption[] options) { return GUI.Button(Next(text, options), text); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.Button(Next(text, options), text); }
        public static bool Button(GUIContent content, params GUILayoutOption[] options) { return GUI.Button(Next(content?.text, options), content); }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return GUI.ToggleCore(Next(text, options), value, text); }

        public static string TextField(string text, params GUILayoutOption[] options) { return GUI.TextField(Next(text, options), text); }
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) { return GUI.TextField(Next(text, options), text); }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            return GUI.HorizontalSlider(Next("", options), value, leftValue, rightValue);
        }
    }
}
