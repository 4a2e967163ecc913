/*
 * Draws one of three outline icons, chosen by kind, as a UI graphic made of quads. Shape
 * coordinates are fractions of the rect's shorter side, measured from the pivot, while line
 * thickness stays fixed. Circles are approximated by 16 straight segments.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia.ExpansionV1
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelDockGlyph : MaskableGraphic
    {
        /// <summary>
        /// 0 draws a shield, 1 a list, and any other value a person.
        /// </summary>
        public int kind;
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            // Example: a 40×30 rect gives size 30, so the point (0, 0.35) lands at (0, 10.5).
            float size = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height);
            void Line(Vector2 a, Vector2 b)
            {
                a *= size; b *= size;
                Vector2 d = Vector2.Perpendicular((b - a).normalized) * .85f;
                // New vertex indices are taken relative to the current count so successive quads
                // do not share vertices.
                int i = v.currentVertCount;
                v.AddVert(a - d, color, Vector2.zero); v.AddVert(a + d, color, Vector2.zero); v.AddVert(b + d, color, Vector2.zero); v.AddVert(b - d, color, Vector2.zero);
                v.AddTriangle(i, i + 1, i + 2); v.AddTriangle(i, i + 2, i + 3);
            }
            void Circle(Vector2 c, float radius)
            {
                const int segments = 16;
                for (int i = 0; i < segments; i++)
                {
                    // Each segment spans 22.5 degrees; the last one ends at 2π, closing the
                    // circle.
                    float a = i * Mathf.PI * 2 / segments, b = (i + 1) * Mathf.PI * 2 / segments;
                    Line(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius, c + new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * radius);
                }
            }
            if (kind == 0) // outlined shield with slits
            {
                Line(new Vector2(0, -.36f), new Vector2(0, .35f));
                for (int s = -1; s <= 1; s += 2)
                {
                    Line(new Vector2(0, .3f), new Vector2(s * .4f, .4f)); Line(new Vector2(s * .4f, .4f), new Vector2(s * .4f, -.28f)); Line(new Vector2(s * .4f, -.28f), new Vector2(0, -.36f));
                    Line(new Vector2(s * .08f, .1f), new Vector2(s * .3f, .16f)); Line(new Vector2(s * .08f, -.08f), new Vector2(s * .3f, -.02f));
                }
            }
            else if (kind == 1) // framed list
            {
                Line(new Vector2(-.3f, -.38f), new Vector2(-.3f, .4f)); Line(new Vector2(-.3f, .4f), new Vector2(.3f, .4f)); Line(new Vector2(.3f, .4f), new Vector2(.3f, -.38f)); Line(new Vector2(.3f, -.38f), new Vector2(-.3f, -.38f));
                Line(new Vector2(-.18f, .18f), new Vector2(.18f, .18f)); Line(new Vector2(-.18f, 0), new Vector2(.18f, 0)); Line(new Vector2(-.18f, -.18f), new Vector2(.08f, -.18f));
            }
            else // person
            {
                Circle(new Vector2(0, .23f), .17f); Line(new Vector2(-.28f, -.35f), new Vector2(-.25f, -.06f)); Line(new Vector2(-.25f, -.06f), new Vector2(0, .01f)); Line(new Vector2(0, .01f), new Vector2(.25f, -.06f)); Line(new Vector2(.25f, -.06f), new Vector2(.28f, -.35f)); Line(new Vector2(-.28f, -.35f), new Vector2(.28f, -.35f));
            }
        }
    }
}
