/*
 * Draws a solid arrowhead in the graphic's color, with its points scaled by the rect around the
 * pivot.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia.RegionV6
{
    /// <summary>Small solid arrow for the player-position marker.</summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelMapPointer : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            Rect r = rectTransform.rect;
            // Points are the tip, the left back corner, a notch at (0, -0.2) and the right back
            // corner; triangles 0-1-2 and 0-2-3 fill each side of the notch.
            Vector2[] p = { new Vector2(0, .5f), new Vector2(-.38f, -.42f), new Vector2(0, -.2f), new Vector2(.38f, -.42f) };
            for (int i = 0; i < 4; i++) v.AddVert(new Vector3(p[i].x * r.width, p[i].y * r.height), color, Vector2.zero);
            v.AddTriangle(0, 1, 2); v.AddTriangle(0, 2, 3);
        }
    }
}
