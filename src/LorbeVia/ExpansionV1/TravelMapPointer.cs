/*
 * Draws a filled arrowhead on a UI canvas by scaling four fractional points to the rect size and
 * joining them into two triangles that share the tip.
 */
using UnityEngine;
using UnityEngine.UI;
namespace MeldeMex.LorbeVia.ExpansionV1
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelMapPointer:MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            var r=rectTransform.rect;
            // The points are the tip, the left rear corner, a raised centre point that notches the
            // tail, and the right rear corner, all placed around the local origin.
            Vector2[]p={new(0,.5f),new(-.38f,-.42f),new(0,-.2f),new(.38f,-.42f)};
            for(int i=0;i<4;i++)v.AddVert(new Vector3(p[i].x*r.width,p[i].y*r.height),color,Vector2.zero);
            v.AddTriangle(0,1,2);v.AddTriangle(0,2,3);
        }
    }
}
