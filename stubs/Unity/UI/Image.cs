// Stand-in for UnityEngine.UI's Image and RawImage (Unity UI package): sprite and texture quads, nine-slicing by the sprite's border.
namespace UnityEngine.UI
{
    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }

        Sprite m_Sprite;
        Type m_Type = Type.Simple;
        bool m_PreserveAspect;
        bool m_FillCenter = true;
        float m_FillAmount = 1f;
        FillMethod m_FillMethod = FillMethod.Radial360;
        float m_PixelsPerUnitMultiplier = 1f;

        public Sprite sprite { get { return m_Sprite; } set { if (m_Sprite == value) return; m_Sprite = value; SetAllDirty(); } }
        public Type type { get { return m_Type; } set { m_Type = value; SetVerticesDirty(); } }
        public bool preserveAspect { get { return m_PreserveAspect; } set { m_PreserveAspect = value; SetVerticesDirty(); } }
        public bool fillCenter { get { return m_FillCenter; } set { m_FillCenter = value; SetVerticesDirty(); } }
        public float pixelsPerUnitMultiplier { get { return m_PixelsPerUnitMultiplier; } set { m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value); SetVerticesDirty(); } }

        public override Texture mainTexture { get { return m_Sprite ? m_Sprite.texture : Texture2D.whiteTexture; } }

        // Sprite pixels per UI unit, as Image scales slice borders (the canvas's reference of 100 pixels per unit).
        public float pixelsPerUnit { get { return m_Sprite ? m_Sprite.pixelsPerUnit / 100f * m_PixelsPerUnitMultiplier : 1f; } }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = GetPixelAdjustedRect();
            Vector4 uv = SpriteUV();
            // preserveAspect also fits Tiled images here, while Unity applies it only to Simple
            // and Filled ones.
            if (m_Sprite && m_PreserveAspect && m_Type != Type.Sliced) r = Fit(r, m_Sprite.rect.width / Mathf.Max(1f, m_Sprite.rect.height));
            if (m_Type == Type.Sliced && m_Sprite && m_Sprite.border != Vector4.zero) { Sliced(vh, r, uv); return; }
            // Fills always grow from the left or bottom edge here, with no fillOrigin; radial fill
            // methods and the Tiled type draw one whole stretched quad, where Unity cuts a radial
            // wedge or repeats the sprite.
            if (m_Type == Type.Filled && m_FillMethod == FillMethod.Horizontal) { r.width *= m_FillAmount; uv.z = Mathf.Lerp(uv.x, uv.z, m_FillAmount); }
            if (m_Type == Type.Filled && m_FillMethod == FillMethod.Vertical) { r.height *= m_FillAmount; uv.w = Mathf.Lerp(uv.y, uv.w, m_FillAmount); }
            Quad(vh, r, color, uv);
        }

        Vector4 SpriteUV()
        {
            if (!m_Sprite || !m_Sprite.texture) return new Vector4(0f, 0f, 1f, 1f);
            Rect s = m_Sprite.rect;
            float w = m_Sprite.texture.width, h = m_Sprite.texture.height;
            return new Vector4(s.xMin / w, s.yMin / h, s.xMax / w, s.yMax / h);
        }

        static Rect Fit(Rect r, float aspect)
        {
            if (r.width / Mathf.Max(0.0001f, r.height) > aspect) { float w = r.height * aspect; return new Rect(r.x + (r.width - w) * 0.5f, r.y, w, r.height); }
            float h = r.width / Mathf.Max(0.0001f, aspect);
            return new Rect(r.x, r.y + (r.height - h) * 0.5f, r.width, h);
        }

        // Nine quads: corners keep their size (border / pixelsPerUnit), edges stretch, the centre only if fillCenter.
        void Sliced(VertexHelper vh, Rect r, Vector4 uv)
        {
            Vector4 b = m_Sprite.border;
            float ppu = pixelsPerUnit;
            float w = m_Sprite.texture ? m_Sprite.texture.width : m_Sprite.rect.width, h = m_Sprite.texture ? m_Sprite.texture.height : m_Sprite.rect.height;
            float l = b.x / ppu, bo = b.y / ppu, ri = b.z / ppu, t = b.w / ppu;
            // Borders larger than the rect shrink together, as Unity does.
            float sx = l + ri > r.width && l + ri > 0f ? r.width / (l + ri) : 1f, sy = bo + t > r.height && bo + t > 0f ? r.height / (bo + t) : 1f;
            l *= sx; ri *= sx; bo *= sy; t *= sy;
            float[] xs = { r.xMin, r.xMin + l, r.xMax - ri, r.xMax };
            float[] ys = { r.yMin, r.yMin + bo, r.yMax - t, r.yMax };
            float[] us = { uv.x, uv.x + b.x / w, uv.z - b.z / w, uv.z };
            float[] vs = { uv.y, uv.y + b.y / h, uv.w - b.w / h, uv.w };
            for (int x = 0; x < 3; x++)
            {
                for (int y = 0; y < 3; y++)
                {
                    if (x == 1 && y == 1 && !m_FillCenter) continue;
                    if (xs[x + 1] <= xs[x] || ys[y + 1] <= ys[y]) continue;
                    Quad(vh, Rect.MinMaxRect(xs[x], ys[y], xs[x + 1], ys[y + 1]), color, new Vector4(us[x], vs[y], us[x + 1], vs[y + 1]));
                }
            }
        }
    }

    public partial class RawImage : MaskableGraphic
    {
        Texture m_Texture;
        Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);
        public Texture texture { get { return m_Texture; } set { if (m_Texture == value) return; m_Texture = value; SetMaterialDirty(); } }
        public Rect uvRect { get { return m_UVRect; } set { if (m_UVRect == value) return; m_UVRect = value; SetVerticesDirty(); } }
        public override Texture mainTexture { get { return m_Texture ? m_Texture : Texture2D.whiteTexture; } }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Quad(vh, GetPixelAdjustedRect(), color, new Vector4(m_UVRect.xMin, m_UVRect.yMin, m_UVRect.xMax, m_UVRect.yMax));
        }
    }
}
