/*
 * Draws a filled shield on a UI canvas as a fan from a centre vertex to five outline points scaled
 * by the rect size.
 */
using UnityEngine;
using UnityEngine.UI;
namespace MeldeMex.LorbeVia.ExpansionV1
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelShield:MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            var r=rectTransform.rect;
            Vector2[]p={new(-.4f,.4f),new(.4f,.4f),new(.35f,-.1f),new(0,-.5f),new(-.35f,-.1f)};
            v.AddVert(Vector3.zero,color,Vector2.zero);
            foreach(var q in p)v.AddVert(new Vector3(q.x*r.width,q.y*r.height),color,Vector2.zero);
            // Each triangle joins the centre to point i+1 and the next point. (i+1)%5+1 wraps the
            // last triangle to 0, 5, 1.
            for(int i=0;i<5;i++)v.AddTriangle(0,i+1,(i+1)%5+1);
        }
    }
}
