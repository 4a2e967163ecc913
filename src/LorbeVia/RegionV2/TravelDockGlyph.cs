/*
 * Draws one of three flat line icons, chosen by kind, as a UI graphic built entirely from thin
 * quads.
 */
using UnityEngine;
using UnityEngine.UI;
namespace MeldeMex.LorbeVia.RegionV2
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelDockGlyph : MaskableGraphic
    {
        public int kind;
        protected override void OnPopulateMesh(VertexHelper v)
        {
            // Points are fractions of the rect's shorter side, measured from the pivot.
            v.Clear();float size=Mathf.Min(rectTransform.rect.width,rectTransform.rect.height);
            // Each segment is a quad 1.7 units wide, whatever the icon size.
            void Line(Vector2 a,Vector2 d){a*=size;d*=size;var n=Vector2.Perpendicular((d-a).normalized)*.85f;int i=v.currentVertCount;v.AddVert(a-n,color,Vector2.zero);v.AddVert(a+n,color,Vector2.zero);v.AddVert(d+n,color,Vector2.zero);v.AddVert(d-n,color,Vector2.zero);v.AddTriangle(i,i+1,i+2);v.AddTriangle(i,i+2,i+3);}
            // Approximates a circle with 16 straight segments.
            void Circle(Vector2 c,float r){for(int i=0;i<16;i++){float a=i*Mathf.PI*2/16,b=(i+1)*Mathf.PI*2/16;Line(c+new Vector2(Mathf.Cos(a),Mathf.Sin(a))*r,c+new Vector2(Mathf.Cos(b),Mathf.Sin(b))*r);}}
            // A vertical centre stroke, plus an outline and two short strokes mirrored on each
            // side by s = -1 and 1.
            if(kind==0){Line(new(0,-.36f),new(0,.35f));for(int s=-1;s<=1;s+=2){Line(new(0,.3f),new(s*.4f,.4f));Line(new(s*.4f,.4f),new(s*.4f,-.28f));Line(new(s*.4f,-.28f),new(0,-.36f));Line(new(s*.08f,.1f),new(s*.3f,.16f));Line(new(s*.08f,-.08f),new(s*.3f,-.02f));}return;}
            // A rectangle with three horizontal strokes, the last one shorter.
            if(kind==1){Line(new(-.3f,-.38f),new(-.3f,.4f));Line(new(-.3f,.4f),new(.3f,.4f));Line(new(.3f,.4f),new(.3f,-.38f));Line(new(.3f,-.38f),new(-.3f,-.38f));Line(new(-.18f,.18f),new(.18f,.18f));Line(new(-.18f,0),new(.18f,0));Line(new(-.18f,-.18f),new(.08f,-.18f));return;}
            // Any other kind draws a circle above a closed five-sided outline.
            Circle(new(0,.23f),.17f);Line(new(-.28f,-.35f),new(-.25f,-.06f));Line(new(-.25f,-.06f),new(0,.01f));Line(new(0,.01f),new(.25f,-.06f));Line(new(.25f,-.06f),new(.28f,-.35f));Line(new(-.28f,-.35f),new(.28f,-.35f));
        }
    }
}
