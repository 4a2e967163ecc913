/*
 * Draws one of two line icons, depending on food: fork-and-knife-like strokes or a six-armed
 * snowflake. Every stroke is a quad from Line. Points are fractions of the rect's smaller side, so
 * the icon stays square in any rect.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia.RegionV1
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelSurvivalGlyph : MaskableGraphic
    {
        public bool food;
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            float size = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height);
            if (food)
            {
                Line(new Vector2(-.2f,-.42f), new Vector2(-.2f,.42f), 1.5f, v, size);
                Line(new Vector2(-.33f,.42f), new Vector2(-.33f,.16f), 1.5f, v, size);
                Line(new Vector2(-.07f,.42f), new Vector2(-.07f,.16f), 1.5f, v, size);
                Line(new Vector2(-.33f,.16f), new Vector2(-.07f,.16f), 1.5f, v, size);
                Line(new Vector2(.25f,-.42f), new Vector2(.25f,.42f), 1.5f, v, size);
                Line(new Vector2(.25f,.42f), new Vector2(.38f,0), 1.5f, v, size);
                Line(new Vector2(.38f,0), new Vector2(.25f,0), 1.5f, v, size);
                return;
            }
            for (int i = 0; i < 6; i++)
            {
                // Arms are 60° apart, so six of them close the circle.
                float angle = i * Mathf.PI / 3;
                Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                Vector2 side = Vector2.Perpendicular(dir);
                Line(Vector2.zero, dir * .44f, 1.5f, v, size);
                // Each arm gets two barbs from 0.26 out to 0.37, offset 0.12 to either side.
                Line(dir * .26f, dir * .37f + side * .12f, 1.5f, v, size);
                Line(dir * .26f, dir * .37f - side * .12f, 1.5f, v, size);
            }
        }
        void Line(Vector2 a, Vector2 b, float thickness, VertexHelper v, float size)
        {
            a *= size; b *= size;
            // Thickness is in rect units and is not scaled by size; a zero-length stroke gives a
            // zero normal and an invisible quad.
            var n = Vector2.Perpendicular((b - a).normalized) * thickness / 2;
            // Indices start at the current count, since strokes add to one shared vertex list.
            int i = v.currentVertCount;
            v.AddVert((Vector3)(a - n), color, Vector2.zero); v.AddVert((Vector3)(a + n), color, Vector2.zero);
            v.AddVert((Vector3)(b + n), color, Vector2.zero); v.AddVert((Vector3)(b - n), color, Vector2.zero);
            v.AddTriangle(i, i + 1, i + 2); v.AddTriangle(i, i + 2, i + 3);
        }
    }
}
