// Stand-in for UnityEngine.Font, UnityEngine.UI.Text and the text measuring both text kinds share (Unity engine / UI package): sizes estimated from the characters.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Text is measured from per-character width estimates instead of font glyphs. Visible drops
    /// rich-text tags, Layout breaks lines at newlines and, when wrapping, between words, and Build
    /// emits one plain quad per non-blank character. Text.OnPopulateMesh runs the three in that
    /// order, splitting its anchor into a column (index % 3) and a row (index / 3).
    /// </summary>
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }

    public partial class Font : Object
    {
        public Font() { }
    }

    // Glyph advances are estimated from character classes (no font files are read); both Text and TMP_Text lay out with these.
    internal static class TextMetrics
    {
        internal sealed class Line
        {
            public string text;
            public float width;
        }

        public static float Advance(char c, float size, float spacing)
        {
            float em;
            if (c == ' ') em = 0.28f;
            else if ("il.,;:'!|`".IndexOf(c) >= 0) em = 0.26f;
            else if ("mwMW@".IndexOf(c) >= 0) em = 0.8f;
            else if (char.IsUpper(c) || char.IsDigit(c)) em = 0.62f;
            else if (c > 0x2000) em = 0.9f;
            else em = 0.5f;
            return size * em + spacing;
        }

        public static float Width(string s, float size, float spacing)
        {
            float w = 0f;
            foreach (char c in s) w += Advance(c, size, spacing);
            return w;
        }

        // Tags like <b> or <color=#fff> take no room when rich text is on.
        public static string Visible(string text, bool rich)
        {
            if (string.IsNullOrEmpty(text)) return "";
            if (!rich) return text;
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '<')
                {
                    int close = text.IndexOf('>', i + 1);
                    if (close > i + 1 && text.IndexOf('<', i + 1, close - i - 1) < 0) { i = close; continue; }
                }
                sb.Append(text[i]);
            }
            return sb.ToString();
        }

        // Breaks at explicit newlines and, when wrapping, between words so no line runs past the width.
        public static List<Line> Layout(string visible, float size, float spacing, float width, bool wrap)
        {
            var lines = new List<Line>();
            foreach (string para in visible.Replace("\r", "").Split('\n'))
            {
                if (!wrap || width <= 0f || float.IsInfinity(width)) { lines.Add(new Line { text = para, width = Width(para, size, spacing) }); continue; }
                var current = new StringBuilder();
                float cw = 0f;
                foreach (string word in para.Split(' '))
                {
                    string piece = current.Length == 0 ? word : " " + word;
                    float pw = Width(piece, size, spacing);
                    if (current.Length > 0 && cw + pw > width)
                    {
                        lines.Add(new Line { text = current.ToString(), width = cw });
                        current.Clear(); piece = word; pw = Width(word, size, spacing); cw = 0f;
                    }
                    current.Append(piece); cw += pw;
                }
                lines.Add(new Line { text = current.ToString(), width = cw });
            }
            return lines;
        }

        public static float MaxWidth(List<Line> lines)
        {
            float w = 0f;
            foreach (var l in lines) w = Mathf.Max(w, l.width);
            return w;
        }

        // One quad per visible glyph, placed by the alignment inside the rect (h: 0 left, .5 centre, 1 right; v likewise from the top).
        public static void Build(UI.VertexHelper vh, List<Line> lines, Rect r, float size, float spacing, float lineHeight, float h, float v, Color32 color)
        {
            float total = lines.Count * lineHeight;
            float top = r.yMax - (r.height - total) * v;
            for (int i = 0; i < lines.Count; i++)
            {
                float x = r.xMin + (r.width - lines[i].width) * h;
                float baseline = top - (i + 1) * lineHeight + (lineHeight - size) * 0.5f;
                foreach (char c in lines[i].text)
                {
                    float adv = Advance(c, size, spacing);
                    if (!char.IsWhiteSpace(c)) UI.Graphic.Quad(vh, new Rect(x, baseline, adv - spacing, size), color, new Vector4(0f, 0f, 1f, 1f));
                    x += adv;
                }
            }
        }
    }
}

namespace UnityEngine.UI
{
    public partial class Text : MaskableGraphic
    {
        string m_Text = "";
        Font m_Font;
        int m_FontSize = 14;
        TextAnchor m_Alignment = TextAnchor.UpperLeft;
        bool m_RichText = true;
        float m_LineSpacing = 1f;

        public virtual string text { get { return m_Text; } set { value = value ?? ""; if (m_Text == value) return; m_Text = value; SetVerticesDirty(); } }
        public Font font { get { return m_Font; } set { m_Font = value; SetAllDirty(); } }
        public int fontSize { get { return m_FontSize; } set { m_FontSize = value; SetVerticesDirty(); } }
        public TextAnchor alignment { get { return m_Alignment; } set { m_Alignment = value; SetVerticesDirty(); } }
        public bool supportRichText { get { return m_RichText; } set { m_RichText = value; SetVerticesDirty(); } }
        public HorizontalWrapMode horizontalOverflow = HorizontalWrapMode.Wrap;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = GetPixelAdjustedRect();
            // Unity's Text builds no mesh while no font is assigned, but this stub lays out and
            // draws whether m_Font is set or not. Its sizes come from the estimates, not from a
            // font.
            var lines = TextMetrics.Layout(TextMetrics.Visible(m_Text, m_RichText), m_FontSize, 0f, r.width, horizontalOverflow == HorizontalWrapMode.Wrap);
            int a = (int)m_Alignment;
            TextMetrics.Build(vh, lines, r, m_FontSize, 0f, m_FontSize * 1.15f * m_LineSpacing, (a % 3) * 0.5f, (a / 3) * 0.5f, color);
        }
    }
}
