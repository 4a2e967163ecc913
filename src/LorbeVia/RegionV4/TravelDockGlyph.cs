/*
 * Builds three vector icons as triangle meshes, filled with the graphic's color. Each stroke
 * becomes a thin quad. Its coordinates are fractions of the rect's shorter side, measured from the
 * pivot. Circles are built from 16 such strokes.
 */
using UnityEngine;
using UnityEngine.UI;
namespace MeldeMex.LorbeVia.RegionV4 {
    /// <summary>Native vector action glyphs drawn from line strokes in the graphic's color.</summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelDockGlyph:MaskableGraphic {
        /// <summary>
        /// Zero and one pick the first two icons, and any other value draws the third.
        /// </summary>
        public int kind;
        protected override void OnPopulateMesh(VertexHelper v){
            // Scaling by the shorter side keeps the icon square and uniformly sized inside a
            // non-square rect.
            v.Clear(); float s=Mathf.Min(rectTransform.rect.width,rectTransform.rect.height);
            // The segment is widened by 0.85 units on each side of its perpendicular. The four
            // vertices make two triangles from base index i. A zero-length segment yields a
            // degenerate quad.
            void Line(Vector2 a,Vector2 g){a*=s;g*=s;var n=Vector2.Perpendicular((g-a).normalized)*.85f;int i=v.currentVertCount;v.AddVert(a-n,color,Vector2.zero);v.AddVert(a+n,color,Vector2.zero);v.AddVert(g+n,color,Vector2.zero);v.AddVert(g-n,color,Vector2.zero);v.AddTriangle(i,i+1,i+2);v.AddTriangle(i,i+2,i+3);}
            // Each of the 16 chords spans π/8 radians (22.5°).
            void Circle(Vector2 c,float r){for(int i=0;i<16;i++){float a=i*Mathf.PI/8,g=(i+1)*Mathf.PI/8;Line(c+new Vector2(Mathf.Cos(a),Mathf.Sin(a))*r,c+new Vector2(Mathf.Cos(g),Mathf.Sin(g))*r);}}
            if(kind==0){Line(new Vector2(0,-.36f),new Vector2(0,.35f));for(int side=-1;side<=1;side+=2){Line(new Vector2(0,.3f),new Vector2(side*.4f,.4f));Line(new Vector2(side*.4f,.4f),new Vector2(side*.4f,-.28f));Line(new Vector2(side*.4f,-.28f),new Vector2(0,-.36f));Line(new Vector2(side*.08f,.1f),new Vector2(side*.3f,.16f));Line(new Vector2(side*.08f,-.08f),new Vector2(side*.3f,-.02f));}}
            else if(kind==1){Line(new Vector2(-.3f,-.38f),new Vector2(-.3f,.4f));Line(new Vector2(-.3f,.4f),new Vector2(.3f,.4f));Line(new Vector2(.3f,.4f),new Vector2(.3f,-.38f));Line(new Vector2(.3f,-.38f),new Vector2(-.3f,-.38f));Line(new Vector2(-.18f,.18f),new Vector2(.18f,.18f));Line(new Vector2(-.18f,0),new Vector2(.18f,0));Line(new Vector2(-.18f,-.18f),new Vector2(.08f,-.18f));}
            else {Circle(new Vector2(0,.23f),.17f);Line(new Vector2(-.28f,-.35f),new Vector2(-.25f,-.06f));Line(new Vector2(-.25f,-.06f),new Vector2(0,.01f));Line(new Vector2(0,.01f),new Vector2(.25f,-.06f));Line(new Vector2(.25f,-.06f),new Vector2(.28f,-.35f));Line(new Vector2(-.28f,-.35f),new Vector2(.28f,-.35f));}
        }
    }
}
