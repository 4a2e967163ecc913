/*
 * Draws one of three outline icons as UI geometry, chosen by kind: 0 is an open book, 1 is a sheet
 * with text lines, and any other value is a head-and-shoulders figure. Every shape is built from
 * Line quads, and Circle approximates a ring with 16 of them.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia.RegionV1
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelDockGlyph : MaskableGraphic
    {
        public int kind;
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            // Shape coordinates are fractions of the shorter rect side, measured from the rect's
            // local origin. The icon therefore stays square and scales with the rect, while stroke
            // width does not scale.
            var size = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height);
            void Line(Vector2 a, Vector2 b)
            {
                a *= size; b *= size;
                // Each stroke is a quad 1.7 units wide, 0.85 on either side of the segment, built
                // from two triangles that share the first vertex.
                var side = Vector2.Perpendicular((b - a).normalized) * .85f;
                var i = v.currentVertCount;
                v.AddVert(a - side, color, Vector2.zero); v.AddVert(a + side, color, Vector2.zero);
                v.AddVert(b + side, color, Vector2.zero); v.AddVert(b - side, color, Vector2.zero);
                v.AddTriangle(i, i + 1, i + 2); v.AddTriangle(i, i + 2, i + 3);
            }
            void Circle(Vector2 c, float radius)
            {
                const int n = 16;
                for (int i=0;i<n;i++)
                {
                    // Each chord spans 22.5 degrees, and the last one ends at 2π, so the ring
                    // closes.
                    var a=i*Mathf.PI*2/n; var b=(i+1)*Mathf.PI*2/n;
                    Line(c+new Vector2(Mathf.Cos(a),Mathf.Sin(a))*radius,c+new Vector2(Mathf.Cos(b),Mathf.Sin(b))*radius);
                }
            }
            if (kind==0) // livro aberto
            { Line(new(0,-.36f),new(0,.35f)); for(int side=-1;side<=1;side+=2){Line(new(0,.3f),new(side*.4f,.4f));Line(new(side*.4f,.4f),new(side*.4f,-.28f));Line(new(side*.4f,-.28f),new(0,-.36f));Line(new(side*.08f,.1f),new(side*.3f,.16f));Line(new(side*.08f,-.08f),new(side*.3f,-.02f));} }
            else if (kind==1) // folha de estudo
            { Line(new(-.3f,-.38f),new(-.3f,.4f));Line(new(-.3f,.4f),new(.3f,.4f));Line(new(.3f,.4f),new(.3f,-.38f));Line(new(.3f,-.38f),new(-.3f,-.38f));Line(new(-.18f,.18f),new(.18f,.18f));Line(new(-.18f,0),new(.18f,0));Line(new(-.18f,-.18f),new(.08f,-.18f)); }
            else // figura: cabeça e ombros
            { Circle(new(0,.23f),.17f);Line(new(-.28f,-.35f),new(-.25f,-.06f));Line(new(-.25f,-.06f),new(0,.01f));Line(new(0,.01f),new(.25f,-.06f));Line(new(.25f,-.06f),new(.28f,-.35f));Line(new(-.28f,-.35f),new(.28f,-.35f)); }
        }
    }
}
