/*
 * Builds small single-colour symbols as UI geometry, so they draw without a font or emoji glyph.
 * OnPopulateMesh rebuilds the mesh each time. Every stroke goes through the local Line helper,
 * which appends a four-vertex quad, and Circle chains sixteen such strokes. kind chooses which set
 * of strokes is emitted.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia
{
    /// <summary>Small white symbols independent of font and colour emoji support.</summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class SurfaceDockGlyph : MaskableGraphic
    {
        /// <summary>
        /// 0 and 1 each pick their own stroke set; any other value draws the circle-and-base
        /// symbol.
        /// </summary>
        public int kind;
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            // Coordinates are fractions of the shorter rect side, measured from the pivot, so the
            // symbol stays square; a 40 by 24 rect gives size 24 and a point at .4 lands 9.6 units
            // out.
            float size = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height);
            void Line(Vector2 a, Vector2 b)
            {
                a *= size; b *= size;
                // The half-width is .85 local units and is not scaled by size, so strokes stay
                // about 1.7 units thick at any glyph size.
                Vector2 n = Vector2.Perpendicular((b - a).normalized) * .85f;
                // Triangles index from the first vertex this call adds, so segments can be
                // appended in any order.
                int i = v.currentVertCount;
                v.AddVert(a - n, color, Vector2.zero);
                v.AddVert(a + n, color, Vector2.zero);
                v.AddVert(b + n, color, Vector2.zero);
                v.AddVert(b - n, color, Vector2.zero);
                v.AddTriangle(i, i + 1, i + 2); v.AddTriangle(i, i + 2, i + 3);
            }
            void Circle(Vector2 c, float radius)
            {
                // Sixteen straight edges of 22.5 degrees each stand in for the arc.
                for (int i = 0; i < 16; i++)
                {
                    float a0 = i * 2f * Mathf.PI / 16, a1 = (i + 1) * 2f * Mathf.PI / 16;
                    Line(c + new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * radius, c + new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * radius);
                }
            }
            if (kind == 0)
            {
                Line(new Vector2(0, -.36f), new Vector2(0, .35f));
                // side runs -1 then 1, mirroring the outline and the two slanted strokes across
                // the centre stroke.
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
                Line(new Vector2(-.3f, -.38f), new Vector2(-.3f, .4f));
                Line(new Vector2(-.3f, .4f), new Vector2(.3f, .4f));
                Line(new Vector2(.3f, .4f), new Vector2(.3f, -.38f));
                Line(new Vector2(.3f, -.38f), new Vector2(-.3f, -.38f));
                Line(new Vector2(-.18f, .18f), new Vector2(.18f, .18f));
                Line(new Vector2(-.18f, 0), new Vector2(.18f, 0));
                // The last of the three horizontal strokes ends at .08, so it is shorter than the
                // other two.
                Line(new Vector2(-.18f, -.18f), new Vector2(.08f, -.18f));
            }
            else
            {
                // Fallback for every other kind: a circle above a closed outline whose top edge
                // peaks at the centre.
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
