/*
 * Draws a flat-coloured UI arrowhead with a notched tail, scaled by its RectTransform and centred
 * on the pivot.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelMapPointer : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            var r = rectTransform.rect;
            Vector2[] p = { new Vector2(0, .5f), new Vector2(-.38f, -.42f), new Vector2(0, -.2f), new Vector2(.38f, -.42f) };
            for (int i = 0; i < 4; i++) v.AddVert(new Vector3(p[i].x * r.width, p[i].y * r.height), color, Vector2.zero);
            // Both triangles share the tip and the notch vertex, which leaves a concave V at the
            // tail.
            v.AddTriangle(0, 1, 2); v.AddTriangle(0, 2, 3);
        }
    }
}
