// Stand-in for Unity's immediate-mode GUI (UnityEngine.GUI, GUILayout, GUIStyle, GUISkin, Event): each OnGUI pass records what it draws.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12, Ignore = 11 }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    public sealed partial class Event
    {
        public EventType type;
        public KeyCode keyCode;
        public char character;
        public EventModifiers modifiers;
        public Vector2 mousePosition;
        public int button;
        public static Event current { get; set; }
        public bool shift { get { return (modifiers & EventModifiers.Shift) != 0; } }
    }

    public partial class GUIContent
    {
        public string text = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public partial class GUIStyleState
    {
        public Color textColor = Color.white;
        public Texture2D background;
    }

    public partial class GUIStyle
    {
        public string name = "";
        public int fontSize;
        public TextAnchor alignment = TextAnchor.UpperLeft;
        public FontStyle fontStyle = FontStyle.Normal;
        public Font font;
        public bool wordWrap;
        public bool richText = true;
        public float fixedWidth, fixedHeight;
        public bool stretchWidth = true, stretchHeight;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; fontSize = other.fontSize; alignment = other.alignment; fontStyle = other.fontStyle; font = other.font;
            wordWrap = other.wordWrap; richText = other.richText; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
        }

        static GUIStyleState Copy(GUIStyleState s) { return new GUIStyleState { textColor = s.textColor, background = s.background }; }

        /// <summary>
        /// In Unity, a fontSize of 0 means the font's own default size, but this stub always
        /// measures it as 13 pixels.
        /// </summary>
        internal float Size { get { return fontSize > 0 ? fontSize : 13f; } }

        // Text extent plus the skin's padding, from the same glyph estimates the uGUI text uses.
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = TextMetrics.Layout(TextMetrics.Visible(content != null ? content.text : "", richText), Size, 0f, 0f, false);
            return new Vector2(TextMetrics.MaxWidth(lines) + 12f, lines.Count * Size * 1.3f + 6f);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            var lines = TextMetrics.Layout(TextMetrics.Visible(content != null ? content.text : "", richText), Size, 0f, width - 12f, wordWrap);
            return lines.Count * Size * 1.3f + 6f;
        }
    }

    public sealed partial class GUISkin : ScriptableObject
    {
        public Font font;
        public GUIStyle box = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter, wordWrap = true };
        public GUIStyle label = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle button = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle toggle = new GUIStyle { name = "toggle" };
        public GUIStyle horizontalSlider = new GUIStyle { name = "horizontalslider", fixedHeight = 12f };
    }

    public sealed partial class GUILayoutOption
    {
        internal enum Kind { Width, Height, MinWidth, MinHeight, MaxWidth, MaxHeight, ExpandWidth, ExpandHeight }
        internal readonly Kind kind;
        internal readonly float value;
        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    public partial class GUI
    {
        static GUISkin s_Skin;
        public static GUISkin skin { get { if (s_Skin == null) s_Skin = ScriptableObject.CreateInstance<GUISkin>(); return s_Skin; } set { s_Skin = value; } }
        public static Color color = Color.white;
        public static Color backgroundColor = Color.white;
        public static Color contentColor = Color.white;
        public static bool enabled = true;
        public static bool changed;
        public static int depth;
        public static Matrix4x4 matrix = Matrix4x4.identity;

        public static void Label(Rect position, string text) { Label(position, text, skin.label); }
        public static void Label(Rect position, string text, GUIStyle style) { GuiRecorder.Add("label", text, position, style); }

        public static void Box(Rect position, string text) { Box(position, text, skin.box); }
        public static void Box(Rect position, string text, GUIStyle style) { GuiRecorder.Add("box", text, position, style); }

        public static bool Button(Rect position, string text) { return Button(position, text, skin.button); }
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            bool clicked = GuiRecorder.Add("button", text, position, style);
            if (clicked) changed = true;
            return clicked;
        }

        public static bool Toggle(Rect position, bool value, string text) { return Toggle(position, value, text, skin.toggle); }
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style)
        {
            bool clicked = GuiRecorder.Add("toggle", text, position, style, value ? "on" : "off");
            if (clicked) { changed = true; return !value; }
            return value;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            return GuiRecorder.Slider(position, value, leftValue, rightValue);
        }
    }

    public partial class GUILayout
    {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(GUILayoutOption.Kind.Width, width); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(GUILayoutOption.Kind.Height, height); }

        public static void BeginArea(Rect screenRect, GUIStyle style)
        {
            if (style != null && style.name == "box") GuiRecorder.Add("box", "", screenRect, style);
            GuiLayoutFlow.BeginArea(screenRect);
        }
        public static void EndArea() { GuiLayoutFlow.EndArea(); }
        public static void BeginHorizontal(params GUILayoutOption[] options) { GuiLayoutFlow.BeginGroup(true, options); }
        public static void EndHorizontal() { GuiLayoutFlow.EndGroup(); }
        public static void Space(float pixels) { GuiLayoutFlow.Space(pixels); }

        public static void Label(string text, params GUILayoutOption[] options) { Label(text, GUI.skin.label, options); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Label(GuiLayoutFlow.Next(style, text, options), text, style);
        }

        public static bool Button(string text, params GUILayoutOption[] options) { return Button(text, GUI.skin.button, options); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.Button(GuiLayoutFlow.Next(style, text, options), text, style);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return Toggle(value, text, GUI.skin.toggle, options); }
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.Toggle(GuiLayoutFlow.Next(style, text, options), value, text, style);
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            return GUI.HorizontalSlider(GuiLayoutFlow.Next(GUI.skin.horizontalSlider, "", options), value, leftValue, rightValue);
        }
    }

    // Automatic layout, kept simple: areas stack their contents top to bottom, horizontal groups place them side by side.
    internal static class GuiLayoutFlow
    {
        sealed class Group
        {
            public bool horizontal;
            public float x, y, width;
            public float cursor;   // along the flow
            public float extent;   // across it (height of a horizontal row)
        }

        static readonly Stack<Group> s_Groups = new Stack<Group>();
        const float Spacing = 4f;

        internal static void Reset() { s_Groups.Clear(); }

        static Group Current
        {
            get
            {
                if (s_Groups.Count == 0) s_Groups.Push(new Group { x = 0f, y = 0f, width = Screen.width });
                return s_Groups.Peek();
            }
        }

        /// <summary>
        /// Contents are inset by a fixed 6 pixels on each side whatever the style is, where Unity
        /// uses the padding of the area's style.
        /// </summary>
        public static void BeginArea(Rect r) { s_Groups.Push(new Group { x = r.x + 6f, y = r.y + 6f, width = r.width - 12f }); }
        public static void EndArea() { if (s_Groups.Count > 0) s_Groups.Pop(); }

        public static void BeginGroup(bool horizontal, GUILayoutOption[] options)
        {
            var parent = Current;
            // Inside a row, a nested group is 100 pixels wide unless a Width option is given,
            // where Unity sizes it from its contents.
            float width = parent.horizontal ? Option(options, GUILayoutOption.Kind.Width, 100f) : Option(options, GUILayoutOption.Kind.Width, parent.width);
            float x = parent.horizontal ? parent.x + parent.cursor : parent.x;
            float y = parent.horizontal ? parent.y : parent.y + parent.cursor;
            s_Groups.Push(new Group { horizontal = horizontal, x = x, y = y, width = width });
        }

        // The finished group takes its room in the parent's flow.
        public static void EndGroup()
        {
            if (s_Groups.Count < 2) return;
            var g = s_Groups.Pop();
            var parent = s_Groups.Peek();
            float height = g.horizontal ? g.extent : g.cursor;
            float width = g.horizontal ? g.cursor : g.width;
            if (parent.horizontal) { parent.cursor += width + Spacing; parent.extent = Mathf.Max(parent.extent, height); }
            else parent.cursor += height + Spacing;
        }

        public static void Space(float pixels) { Current.cursor += pixels; }

        public static Rect Next(GUIStyle style, string text, GUILayoutOption[] options)
        {
            var g = Current;
            Vector2 natural = style.CalcSize(new GUIContent(text));
            float h = Option(options, GUILayoutOption.Kind.Height, style.fixedHeight > 0f ? style.fixedHeight : natural.y);
            Rect r;
            if (g.horizontal)
            {
                // stretchWidth is ignored here, so each element in a row keeps its natural or
                // fixed width, while Unity's layout shares spare room among elements that stretch.
                float w = Option(options, GUILayoutOption.Kind.Width, style.fixedWidth > 0f ? style.fixedWidth : natural.x);
                r = new Rect(g.x + g.cursor, g.y, w, h);
                g.cursor += w + Spacing; g.extent = Mathf.Max(g.extent, h);
            }
            else
            {
                float w = Option(options, GUILayoutOption.Kind.Width, style.fixedWidth > 0f ? style.fixedWidth : g.width);
                if (style.wordWrap && text.Length > 0) h = Option(options, GUILayoutOption.Kind.Height, style.CalcHeight(new GUIContent(text), w));
                r = new Rect(g.x, g.y + g.cursor, w, h);
                g.cursor += h + Spacing;
            }
            return r;
        }

        /// <summary>
        /// Only the first option of exactly this kind counts, so MinWidth, MaxWidth and the expand
        /// kinds never change a rect, unlike Unity's layout, which applies them all.
        /// </summary>
        static float Option(GUILayoutOption[] options, GUILayoutOption.Kind kind, float fallback)
        {
            if (options != null) foreach (var o in options) if (o != null && o.kind == kind) return o.value;
            return fallback;
        }
    }
}
