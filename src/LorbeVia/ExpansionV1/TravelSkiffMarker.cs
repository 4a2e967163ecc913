/*
 * Draws a boat icon on a UI canvas from rect-scaled points: a two-triangle trapezoid hull and a
 * separate triangular sail.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia.ExpansionV1
{
    public sealed class TravelSkiffMarker:MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();var r=rectTransform.rect;
            Vector2[]p={new(-0.48f,-0.08f),new(-0.28f,-0.35f),new(.28f,-0.35f),new(.48f,-0.08f),new(-.05f,-.05f),new(-.05f,.46f),new(.34f,.04f)};
            foreach(var q in p)v.AddVert(new Vector3(q.x*r.width,q.y*r.height),color,Vector2.zero);
            // Vertices 0 to 3 form the hull and vertices 4 to 6 form the sail.
            v.AddTriangle(0,1,2);v.AddTriangle(0,2,3);v.AddTriangle(4,5,6);
        }
    }
}
