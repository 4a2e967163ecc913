/*
 * Draws a filled five-point shield as a triangle fan around a center vertex at the pivot, sized by
 * the rect.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia.RegionV6
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelShield : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear(); v.AddVert(Vector3.zero, color, Vector2.zero);
            Vector2[] p = { new Vector2(-.4f,.4f), new Vector2(.4f,.4f), new Vector2(.35f,-.1f), new Vector2(0,-.5f), new Vector2(-.35f,-.1f) };
            Rect r = rectTransform.rect; for (int i = 0; i < 5; i++) v.AddVert(new Vector3(p[i].x * r.width, p[i].y * r.height), color, Vector2.zero);
            // The modulo wraps the last triangle from vertex 5 back to vertex 1.
            for (int i = 0; i < 5; i++) v.AddTriangle(0, i + 1, ((i + 1) % 5) + 1);
        }
    }
}
