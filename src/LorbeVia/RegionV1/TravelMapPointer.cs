/*
 * Draws an arrowhead UI graphic around the rect's pivot, with its tip up and a notched back, as
 * two triangles in the graphic's colour.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia.RegionV1
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelMapPointer : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            Rect r = rectTransform.rect;
            // Each point is a fraction of width and height, so the arrow stretches with the rect;
            // the notch is at point 2.
            Vector2[] p = { new Vector2(0f, 0.5f), new Vector2(-0.38f, -0.42f), new Vector2(0f, -0.2f), new Vector2(0.38f, -0.42f) };
            for (int i = 0; i < 4; i++) v.AddVert(new Vector3(p[i].x * r.width, p[i].y * r.height), color, Vector2.zero);
            v.AddTriangle(0, 1, 2); v.AddTriangle(0, 2, 3);
        }
    }
}
