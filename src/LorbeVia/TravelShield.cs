/*
 * Draws a flat-coloured five-sided shield badge as a triangle fan around a centre vertex at the
 * pivot.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelShield : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            Vector2[] p = { new Vector2(-.4f,.40f), new Vector2(.4f,.40f), new Vector2(.35f,-.1f), new Vector2(0,-.5f), new Vector2(-.35f,-.1f) };
            Rect r = rectTransform.rect; v.AddVert(Vector3.zero, color, Vector2.zero);
            foreach (var item in p) v.AddVert(new Vector3(item.x * r.width, item.y * r.height), color, Vector2.zero);
            // The modulo wraps the last triangle back to the first outline vertex, so i = 4 gives
            // 0, 5, 1.
            for (int i = 0; i < 5; i++) v.AddTriangle(0, i + 1, ((i + 1) % 5) + 1);
        }
    }
}
