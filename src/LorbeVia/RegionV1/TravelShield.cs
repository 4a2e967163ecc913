/*
 * Draws a shield shape as a triangle fan from the rect's origin, over five rim points scaled by
 * width and height.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia.RegionV1
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelShield : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            Vector2[] p = { new Vector2(-.4f, .4f), new Vector2(.4f, .4f), new Vector2(.35f, -.1f), new Vector2(0, -.5f), new Vector2(-.35f, -.1f) };
            var r = rectTransform.rect;
            v.AddVert(Vector3.zero, color, Vector2.zero);
            foreach (var q in p) v.AddVert(new Vector3(q.x * r.width, q.y * r.height), color, Vector2.zero);
            // (i+1)%5+1 wraps the last triangle back to rim vertex 1, closing the fan.
            for (int i = 0; i < 5; i++) v.AddTriangle(0, i + 1, (i + 1) % 5 + 1);
        }
    }
}
