/*
 * Builds a dock icon's mesh from thick straight segments. Each segment is a quad of two triangles,
 * and Circle joins 16 segments. Coordinates are fractions of the rect's smaller side, measured
 * from its pivot. kind 0 draws a shape mirrored left to right, kind 1 a rectangle with three inner
 * strokes, and any other kind a circle over a closed outline.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia
{
    /// Line icon for a dock button; the dock has no art slot.
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class VoyageDockGlyph : MaskableGraphic
    {
        /// <summary>
        /// Chooses the drawing; values other than 0 and 1 use the last branch.
        /// </summary>
        public int kind;
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            float size = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height);
            void Line(Vector2 a, Vector2 b)
            {
                a *= size; b *= size;
                // The 0.85 offset is not scaled by size, so every stroke is 1.7 units thick at any
                // icon size.
                Vector2 n = Vector2.Perpendicular((b - a).normalized) * .85f;
                int i = v.currentVertCount;
                v.AddVert(a - n, color, Vector2.zero); v.AddVert(a + n, color, Vector2.zero);
                v.AddVert(b + n, color, Vector2.zero); v.AddVert(b - n, color, Vector2.zero);
                // Two triangles over the four corners added above form the stroke.
                v.AddTriangle(i, i + 1, i + 2); v.AddTriangle(i, i + 2, i + 3);
            }
            void Circle(Vector2 c, float radius)
            {
                // Each of the 16 chords spans π/8, which is 22.5 degrees.
                for (int i = 0; i < 16; i++)
                {
                    float a = i * Mathf.PI / 8;
                    float b = (i + 1) * Mathf.PI / 8;
                    Line(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius,
                         c + new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * radius);
                }
            }
            if (kind == 0)
            {
                Line(new Vector2(0, -.36f), new Vector2(0, .35f));
                // s runs -1 then 1, so every segment in the loop is drawn on both sides of the
                // vertical centre line.
                for (int s = -1; s <= 1; s += 2)
                {
                    Line(new Vector2(0, .30f), new Vector2(s * .40f, .40f));
                    Line(new Vector2(s * .40f, .40f), new Vector2(s * .40f, -.28f));
                    Line(new Vector2(s * .40f, -.28f), new Vector2(0, -.36f));
                    Line(new Vector2(s * .08f, .10f), new Vector2(s * .30f, .16f));
                    Line(new Vector2(s * .08f, -.08f), new Vector2(s * .30f, -.02f));
                }
            }
            else if (kind == 1)
            {
                Line(new Vector2(-.30f, -.38f), new Vector2(-.30f, .40f));
                Line(new Vector2(-.30f, .40f), new Vector2(.30f, .40f));
                Line(new Vector2(.30f, .40f), new Vector2(.30f, -.38f));
                Line(new Vector2(.30f, -.38f), new Vector2(-.30f, -.38f));
                Line(new Vector2(-.18f, .18f), new Vector2(.18f, .18f));
                Line(new Vector2(-.18f, 0f), new Vector2(.18f, 0f));
                Line(new Vector2(-.18f, -.18f), new Vector2(.08f, -.18f));
            }
            else
            {
                Circle(new Vector2(0, .23f), .17f);
                Line(new Vector2(-.28f, -.35f), new Vector2(-.25f, -.06f));
                Line(new Vector2(-.25f, -.06f), new Vector2(0, .01f));
                Line(new Vector2(0, .01f), new Vector2(.25f, -.06f));
                Line(new Vector2(.25f, -.06f), new Vector2(.28f, -.35f));
                Line(new Vector2(-.28f, -.35f), new Vector2(.28f, -.35f));
            }
        }
    }
}
