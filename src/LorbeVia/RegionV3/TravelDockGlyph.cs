/*
 * Draws one of three line-art icons as a UI graphic, chosen by kind: 0, 1, or any other value.
 * Every stroke is a quad of two triangles. Coordinates are given as fractions of the smaller side
 * of the rect and scaled at draw time.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia.RegionV3
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelDockGlyph : MaskableGraphic
    {
        public int kind;
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            // Uses the smaller side so the icon keeps its proportions. In a 40×60 rect the size is
            // 40, so the point (.4, .4) lands at (16, 16).
            float size = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height);
            void Line(Vector2 a, Vector2 b)
            {
                a *= size; b *= size;
                // Offset of 0.85 on each side gives a stroke about 1.7 units wide whatever the
                // icon size.
                Vector2 n = Vector2.Perpendicular((b - a).normalized) * .85f;
                // Base index, so the triangles refer to the four vertices just added.
                int i = v.currentVertCount;
                v.AddVert(a - n, color, Vector2.zero); v.AddVert(a + n, color, Vector2.zero);
                v.AddVert(b + n, color, Vector2.zero); v.AddVert(b - n, color, Vector2.zero);
                v.AddTriangle(i, i + 1, i + 2); v.AddTriangle(i, i + 2, i + 3);
            }
            void Circle(Vector2 center, float radius)
            {
                // 16 segments of π/8 each close the full circle.
                for (int i = 0; i < 16; ++i)
                {
                    float a = i * Mathf.PI / 8f, b = (i + 1) * Mathf.PI / 8f;
                    Line(center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius,
                        center + new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * radius);
                }
            }
            if (kind == 0)
            {
                // kind 0 is a vertical centre stroke with the loop below drawing mirrored strokes,
                // once for side -1 and once for side +1.
                Line(new Vector2(0, -.36f), new Vector2(0, .35f));
                for (int side = -1; side <= 1; side += 2)
                {
                    Line(new Vector2(0, .3f), new Vector2(side * .4f, .4f));
                    Line(new Vector2(side * .4f, .4f), new Vector2(side * .4f, -.28f));
                    Line(new Vector2(side * .4f, -.28f), new Vector2(0, -.36f));
                    Line(new Vector2(side * .08f, .1f), new Vector2(side * .3f, .16f));
                    Line(new Vector2(side * .08f, -.08f), new Vector2(side * .3f, -.02f));
                }
            }
            else if (kind == 1)
            {
                // kind 1 is a closed rectangle spanning x ±.3 and y -.38 to .4, with three
                // horizontal strokes inside, the last one shorter.
                Line(new Vector2(-.3f, -.38f), new Vector2(-.3f, .4f));
                Line(new Vector2(-.3f, .4f), new Vector2(.3f, .4f));
                Line(new Vector2(.3f, .4f), new Vector2(.3f, -.38f));
                Line(new Vector2(.3f, -.38f), new Vector2(-.3f, -.38f));
                Line(new Vector2(-.18f, .18f), new Vector2(.18f, .18f));
                Line(new Vector2(-.18f, 0), new Vector2(.18f, 0));
                Line(new Vector2(-.18f, -.18f), new Vector2(.08f, -.18f));
            }
            else
            {
                // Any other kind draws a circle above a closed outline of five strokes.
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
