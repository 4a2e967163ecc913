// Stand-in for TextMeshPro (TMPro package): text components, input field, font assets and their enums, sizes estimated from the text.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SMOOTH_HINTED = 4121, SMOOTH = 4117, RASTER_HINTED = 4122, RASTER = 4118, SDF = 4134, SDF8 = 8230, SDF16 = 16422, SDF32 = 32806, SDFAA_HINTED = 4169, SDFAA = 4165 }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
        Converted = 65535
    }
    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    public enum AtlasPopulationMode { Static = 0, Dynamic = 1, DynamicOS = 2 }

    public partial struct VertexGradient
    {
        public Color topLeft, topRight, bottomLeft, bottomRight;
        public VertexGradient(Color color) { topLeft = topRight = bottomLeft = bottomRight = color; }
        public VertexGradient(Color color0, Color color1, Color color2, Color color3) { topLeft = color0; topRight = color1; bottomLeft = color2; bottomRight = color3; }
    }

    public partial class TMP_FontAsset : ScriptableObject
    {
        public Material material;
        public Font sourceFontFile { get; private set; }
        public AtlasPopulationMode atlasPopulationMode;
        public int atlasWidth, atlasHeight, atlasPadding;
        public float samplingPointSize;

        // No atlas is rendered; the asset keeps its source font and settings and gets its own SDF material, as TMP builds one.
        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, UnityEngine.TextCore.LowLevel.GlyphRenderMode renderMode, int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic, bool enableMultiAtlasSupport = true)
        {
            // renderMode and enableMultiAtlasSupport are ignored by this stub.
            if (font == null) return null;
            var asset = ScriptableObject.CreateInstance<TMP_FontAsset>();
            asset.name = font.name;
            asset.sourceFontFile = font;
            asset.samplingPointSize = samplingPointSize;
            asset.atlasPadding = atlasPadding;
            asset.atlasWidth = atlasWidth;
            asset.atlasHeight = atlasHeight;
            asset.atlasPopulationMode = atlasPopulationMode;
            asset.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = font.name + " Atlas Material" };
            return asset;
        }
    }

    public abstract partial class TMP_Text : MaskableGraphic
    {
        protected string m_text = "";
        TMP_FontAsset m_Font;
        float m_FontSize = 36f;
        TextAlignmentOptions m_Alignment = TextAlignmentOptions.TopLeft;
        FontStyles m_FontStyle = FontStyles.Normal;
        TextWrappingModes m_Wrapping = TextWrappingModes.Normal;
        TextOverflowModes m_Overflow = TextOverflowModes.Overflow;
        Vector4 m_Margin;
        float m_CharacterSpacing, m_LineSpacing;
        bool m_RichText = true, m_AutoSize;
        float m_OutlineWidth;
        Color32 m_OutlineColor = new Color32(0, 0, 0, 255);
        float m_ShownSize;

        public float fontSizeMin = 18f;
        public float fontSizeMax = 72f;
        public bool extraPadding;
        public bool enableVertexGradient;
        public VertexGradient colorGradient = new VertexGradient(Color.white);

        public virtual string text
        {
            get { return m_text; }
            set { value = value ?? ""; if (m_text == value) return; m_text = value; SetVerticesDirty(); }
        }

        public TMP_FontAsset font { get { return m_Font; } set { if (m_Font == value) return; m_Font = value; SetAllDirty(); } }
        public float fontSize { get { return m_FontSize; } set { m_FontSize = value; SetVerticesDirty(); } }
        public bool enableAutoSizing { get { return m_AutoSize; } set { m_AutoSize = value; SetVerticesDirty(); } }
        public TextAlignmentOptions alignment { get { return m_Alignment; } set { m_Alignment = value; SetVerticesDirty(); } }
        public FontStyles fontStyle { get { return m_FontStyle; } set { m_FontStyle = value; SetVerticesDirty(); } }
        public TextWrappingModes textWrappingMode { get { return m_Wrapping; } set { m_Wrapping = value; SetVerticesDirty(); } }
        public TextOverflowModes overflowMode { get { return m_Overflow; } set { m_Overflow = value; SetVerticesDirty(); } }
        public float characterSpacing { get { return m_CharacterSpacing; } set { m_CharacterSpacing = value; SetVerticesDirty(); } }
        public float lineSpacing { get { return m_LineSpacing; } set { m_LineSpacing = value; SetVerticesDirty(); } }
        public bool richText { get { return m_RichText; } set { m_RichText = value; SetVerticesDirty(); } }
        public float outlineWidth { get { return m_OutlineWidth; } set { m_OutlineWidth = value; SetMaterialDirty(); } }
        public Color32 outlineColor { get { return m_OutlineColor; } set { m_OutlineColor = value; SetMaterialDirty(); } }
        public float alpha { get { return color.a; } set { Color c = color; c.a = value; color = c; } }

        // ---- measuring ----

        string Visible() { return TextMetrics.Visible(Styled(m_text), m_RichText); }

        string Styled(string s)
        {
            // SmallCaps becomes plain capitals at full size, where TMP draws the lowercase letters
            // as smaller capitals.
            if ((m_FontStyle & FontStyles.UpperCase) != 0 || (m_FontStyle & FontStyles.SmallCaps) != 0) return s.ToUpperInvariant();
            if ((m_FontStyle & FontStyles.LowerCase) != 0) return s.ToLowerInvariant();
            return s;
        }

        // Character spacing is in hundredths of an em; bold glyphs run a little wider.
        float Spacing(float size) { return size * m_CharacterSpacing / 100f + ((m_FontStyle & FontStyles.Bold) != 0 ? size * 0.03f : 0f); }
        /// <summary>
        /// The line height is a fixed 1.2 ems, where TMP takes it from the font asset.
        /// </summary>
        float LineHeight(float size) { return size * 1.2f + size * m_LineSpacing / 100f; }
        bool Wraps { get { return m_Wrapping == TextWrappingModes.Normal || m_Wrapping == TextWrappingModes.PreserveWhitespace; } }

        Rect InnerRect()
        {
            Rect r = GetPixelAdjustedRect();
            return new Rect(r.x + m_Margin.x, r.y + m_Margin.w, r.width - m_Margin.x - m_Margin.z, r.height - m_Margin.y - m_Margin.w);
        }

        public Vector2 GetPreferredValues(string text) { return GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity); }

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float size = m_AutoSize ? fontSizeMax : m_FontSize;
            string visible = TextMetrics.Visible(Styled(text ?? ""), m_RichText);
            float inner = width - m_Margin.x - m_Margin.z;
            var lines = TextMetrics.Layout(visible, size, Spacing(size), inner, Wraps);
            return new Vector2(TextMetrics.MaxWidth(lines) + m_Margin.x + m_Margin.z, lines.Count * LineHeight(size) + m_Margin.y + m_Margin.w);
        }


        // Auto-size steps the size down until the text fits the rect, between fontSizeMin and fontSizeMax.
        float FittedSize(Rect inner)
        {
            if (!m_AutoSize) return m_FontSize;
            string visible = Visible();
            for (float size = fontSizeMax; size > fontSizeMin; size -= 1f)
            {
                var lines = TextMetrics.Layout(visible, size, Spacing(size), inner.width, Wraps);
                if (TextMetrics.MaxWidth(lines) <= inner.width && lines.Count * LineHeight(size) <= inner.height) return size;
            }
            return fontSizeMin;
        }

        List<TextMetrics.Line> LaidOut(Rect inner, float size)
        {
            var lines = TextMetrics.Layout(Visible(), size, Spacing(size), inner.width, Wraps);
            // Masking, ScrollRect, Page and Linked draw every line like Overflow here, where TMP
            // clips the text, pages it or passes it to a linked component.
            if (m_Overflow == TextOverflowModes.Ellipsis || m_Overflow == TextOverflowModes.Truncate)
            {
                // Lines past the bottom go; the last kept line is cut to the width, with "…" for Ellipsis.
                int fit = Mathf.Max(1, Mathf.FloorToInt((inner.height + 0.01f) / LineHeight(size)));
                bool cut = lines.Count > fit;
                if (cut) lines.RemoveRange(fit, lines.Count - fit);
                for (int i = 0; i < lines.Count; i++)
                {
                    var line = lines[i];
                    bool last = i == lines.Count - 1;
                    if (line.width <= inner.width && !(last && cut)) continue;
                    string s = line.text;
                    string tail = m_Overflow == TextOverflowModes.Ellipsis ? "\u2026" : "";
                    while (s.Length > 0 && TextMetrics.Width(s + tail, size, Spacing(size)) > inner.width) s = s.Substring(0, s.Length - 1);
                    line.text = s + tail;
                    line.width = TextMetrics.Width(line.text, size, Spacing(size));
                }
            }
            return lines;
        }

        public void ForceMeshUpdate() { ForceMeshUpdate(false, false); }
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing = false)
        {
            // Both arguments are ignored and only the auto size is recomputed, where TMP
            // regenerates the mesh and text info at once.
            m_ShownSize = FittedSize(InnerRect());
        }

        // The text the player would read (tags removed), for the host's screen listing.
        internal string HostVisibleText { get { return TextMetrics.Visible(Styled(m_text), m_RichText); } }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            ForceMeshUpdate();
            Rect inner = InnerRect();
            float size = m_ShownSize;
            var lines = LaidOut(inner, size);
            int a = (int)m_Alignment;
            // Justified and Flush lines are placed as left-aligned, not stretched to the width as
            // in TMP.
            float h = (a & 0xFF) == 2 ? 0.5f : (a & 0xFF) == 4 ? 1f : 0f;
            float v = (a & 0xFF00) == 256 ? 0f : (a & 0xFF00) == 1024 || (a & 0xFF00) == 2048 ? 1f : 0.5f;
            // Only color reaches the mesh, so colorGradient, outline, underline, strikethrough and
            // italic are not drawn here.
            TextMetrics.Build(vh, lines, inner, size, Spacing(size), LineHeight(size), h, v, color);
        }
    }

    public partial class TextMeshProUGUI : TMP_Text { }

    public partial class TextMeshPro : TMP_Text
    {
    }

    public partial class TMP_InputField : Selectable, IHostTextField, IPointerClickHandler
    {
        public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }
        public partial class SubmitEvent : UnityEvent<string> { }
        public partial class OnChangeEvent : UnityEvent<string> { }
        public partial class SelectionEvent : UnityEvent<string> { }

        string m_Text = "";
        TMP_Text m_TextComponent;
        Graphic m_Placeholder;
        bool m_Focused, m_DropFocus;
        public RectTransform textViewport;
        public ContentType contentType = ContentType.Standard;
        public LineType lineType = LineType.SingleLine;
        public int characterLimit;
        public bool readOnly;
        public Color caretColor = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public Color selectionColor = new Color(168f / 255f, 206f / 255f, 255f / 255f, 192f / 255f);
        public SubmitEvent onSubmit = new SubmitEvent();
        public SubmitEvent onEndEdit = new SubmitEvent();
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SelectionEvent onSelect = new SelectionEvent();
        public SelectionEvent onDeselect = new SelectionEvent();

        public TMP_Text textComponent { get { return m_TextComponent; } set { m_TextComponent = value; Show(); } }
        public Graphic placeholder { get { return m_Placeholder; } set { m_Placeholder = value; Show(); } }
        public bool isFocused { get { return m_Focused; } }
        public int caretPosition { get; set; }

        public string text
        {
            get { return m_Text; }
            set { SetText(value, true); }
        }

        void SetText(string value, bool notify)
        {
            value = value ?? "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (m_Text == value) return;
            m_Text = value;
            caretPosition = Mathf.Min(caretPosition, m_Text.Length);
            Show();
            if (notify) onValueChanged.Invoke(m_Text);
        }

        void Show()
        {
            if (m_TextComponent) m_TextComponent.text = FieldEditing.Shown(m_Text, contentType == ContentType.Password || contentType == ContentType.Pin);
            if (m_Placeholder) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            bool was = m_Focused;
            m_Focused = true; m_DropFocus = false;
            caretPosition = m_Text.Length;
            Select();
            if (!was) onSelect.Invoke(m_Text);
        }

        /// <summary>
        /// clearSelection is ignored because the stub keeps no text selection to clear.
        /// </summary>
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_Focused) return;
            m_Focused = false;
            onEndEdit.Invoke(m_Text);
            onDeselect.Invoke(m_Text);
        }

        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField(); }

        bool IHostTextField.HostFocused { get { return m_Focused && !readOnly; } }
        void IHostTextField.HostDeselect() { DeactivateInputField(); }
        void IHostTextField.HostKeys(string typed)
        {
            if (m_DropFocus) { m_DropFocus = false; DeactivateInputField(); return; }
            // As in the legacy field, only IntegerNumber filters characters; TMP validates the
            // other content types as well.
            text = FieldEditing.Apply(m_Text, typed, characterLimit, lineType == LineType.MultiLineNewline, contentType == ContentType.IntegerNumber, out bool submit);
            caretPosition = m_Text.Length;
            // The focus ends a frame later, so scripts reading isFocused this frame still see the Enter.
            if (submit) { onSubmit.Invoke(m_Text); m_DropFocus = true; }
        }
        void IHostTextField.HostFill(string value, bool submit)
        {
            ActivateInputField();
            text = value;
            if (submit) { onSubmit.Invoke(m_Text); DeactivateInputField(); }
        }
    }
}
