/*
 * Draws a boat icon: vertices 0 to 3 form a trapezoid hull of two triangles, and vertices 4 to 6 a
 * separate triangular sail, all scaled by the rect.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia.RegionV1
{
    public sealed class TravelSkiffMarker : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            Rect r = rectTransform.rect;
            Vector2[] p = { new Vector2(-0.48f, -0.08f), new Vector2(-0.28f, -0.35f), new Vector2(0.28f, -0.35f), new Vector2(0.48f, -0.08f), new Vector2(-0.05f, -0.05f), new Vector2(-0.05f, 0.46f), new Vector2(0.34f, 0.04f) };
            foreach (Vector2 q in p) v.AddVert(new Vector3(q.x * r.width, q.y * r.height), color, Vector2.zero);
            v.AddTriangle(0, 1, 2); v.AddTriangle(0, 2, 3); v.AddTriangle(4, 5, 6);
        }
    }
}
