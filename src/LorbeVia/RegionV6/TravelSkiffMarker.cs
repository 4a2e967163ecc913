/*
 * Draws a boat icon in the graphic's color: a hull trapezoid from two triangles plus one
 * triangular sail, with each point scaled by the rect's width and height.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia.RegionV6
{
    public sealed class TravelSkiffMarker : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            Rect r = rectTransform.rect;
            Vector2[] p =
            {
                new Vector2(-0.48f, -0.08f), new Vector2(-0.28f, -0.35f),
                new Vector2(0.28f, -0.35f), new Vector2(0.48f, -0.08f),
                new Vector2(-0.05f, -0.05f), new Vector2(-0.05f, 0.46f),
                new Vector2(0.34f, 0.04f)
            };
            foreach (var q in p) v.AddVert(new Vector3(q.x * r.width, q.y * r.height), color, Vector2.zero);
            v.AddTriangle(0, 1, 2);
            v.AddTriangle(0, 2, 3);
            // The sail uses vertices 4 to 6 and shares none with the hull's 0 to 3.
            v.AddTriangle(4, 5, 6);
        }
    }
}
