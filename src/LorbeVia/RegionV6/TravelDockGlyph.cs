/*
 * Draws one of three line-art icons as UI geometry, chosen by kind. Every stroke is a thin quad
 * made of two triangles, and circles are chains of 16 such strokes. Coordinates are written as
 * fractions of the smaller rect side, measured from the rect's pivot.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia.RegionV6
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelDockGlyph : MaskableGraphic
    {
        /// <summary>
        /// 0 and 1 pick the first two glyphs; any other value draws the third.
        /// </summary>
        public int kind;
        protected override void OnPopulateMesh(VertexHelper v)
        {
            // Using the smaller side keeps the glyph's proportions when the rect is not square.
            v.Clear(); float size = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height);
            void Line(Vector2 a, Vector2 b) {
                // Only the endpoints scale with size; the half-width of 0.85 stays in local units,
                // so strokes are about 1.7 units thick at any size. Equal endpoints give a zero
                // normal and a zero-width quad.
                a *= size; b *= size; var n = Vector2.Perpendicular((b - a).normalized) * 0.85f;
                // The current count is the index of the first of the four vertices added next.
                int i = v.currentVertCount;
                v.AddVert(a - n, color, Vector2.zero); v.AddVert(a + n, color, Vector2.zero); v.AddVert(b + n, color, Vector2.zero); v.AddVert(b - n, color, Vector2.zero);
                v.AddTriangle(i, i + 1, i + 2); v.AddTriangle(i, i + 2, i + 3);
            }
            // Each segment spans π/8, so 16 segments close the loop.
            void Circle(Vector2 c, float r) { for (int i = 0; i < 16; i++) { float a = i * Mathf.PI / 8, b = (i + 1) * Mathf.PI / 8; Line(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r, c + new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * r); } }
            if (kind == 0) { // pants
                Line(new Vector2(0, -.36f), new Vector2(0, .35f));
                for (int s = -1; s <= 1; s += 2) { Line(new Vector2(0, .30f), new Vector2(s * .40f, .40f)); Line(new Vector2(s * .40f, .40f), new Vector2(s * .40f, -.28f)); Line(new Vector2(s * .40f, -.28f), new Vector2(0, -.36f)); Line(new Vector2(s * .08f, .10f), new Vector2(s * .30f, .16f)); Line(new Vector2(s * .08f, -.08f), new Vector2(s * .30f, -.02f)); }
            } else if (kind == 1) { // menu
                Line(new Vector2(-.30f, -.38f), new Vector2(-.30f, .40f)); Line(new Vector2(-.30f, .40f), new Vector2(.30f, .40f)); Line(new Vector2(.30f, .40f), new Vector2(.30f, -.38f)); Line(new Vector2(.30f, -.38f), new Vector2(-.30f, -.38f));
                Line(new Vector2(-.18f, .18f), new Vector2(.18f, .18f)); Line(new Vector2(-.18f, 0), new Vector2(.18f, 0)); Line(new Vector2(-.18f, -.18f), new Vector2(.08f, -.18f));
            } else {
                // A circle above a closed five-segment outline.
                Circle(new Vector2(0, .23f), .17f);
                Line(new Vector2(-.28f, -.35f), new Vector2(-.25f, -.06f)); Line(new Vector2(-.25f, -.06f), new Vector2(0, .01f)); Line(new Vector2(0, .01f), new Vector2(.25f, -.06f)); Line(new Vector2(.25f, -.06f), new Vector2(.28f, -.35f)); Line(new Vector2(-.28f, -.35f), new Vector2(.28f, -.35f));
            }
        }
    }
}
