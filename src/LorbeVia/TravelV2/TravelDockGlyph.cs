/*
 * Draws one of three outline icons as a UI graphic. Each line segment is emitted as a quad, with
 * endpoints given as fractions of the rect's shorter side around the local origin.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia.TravelV2 {
[RequireComponent(typeof(CanvasRenderer))]
public sealed class TravelDockGlyph : MaskableGraphic {
    /// <summary>
    /// Spellbook (0), Quest (1) and any other value select one of three line icons.
    /// </summary>
    public enum Kind { Spellbook, Quest, Social }
    public Kind kind;
    protected override void OnPopulateMesh(VertexHelper v) {
        v.Clear(); float size=Mathf.Min(rectTransform.rect.width,rectTransform.rect.height);
        // The half-thickness of 0.85 is in local units and does not scale with size, unlike the
        // endpoints.
        void Line(Vector2 a,Vector2 g){a*=size;g*=size;Vector2 d=Vector2.Perpendicular((g-a).normalized)*.85f;int o=v.currentVertCount;
            v.AddVert(a-d,color,Vector2.zero);v.AddVert(a+d,color,Vector2.zero);v.AddVert(g+d,color,Vector2.zero);v.AddVert(g-d,color,Vector2.zero);
            v.AddTriangle(o,o+1,o+2);v.AddTriangle(o,o+2,o+3);}
        // The circle is 16 chords of 22.5 degrees each.
        void Circle(Vector2 c,float radius){for(int i=0;i<16;i++){float a=i*Mathf.PI/8,b=(i+1)*Mathf.PI/8;
            Line(c+new Vector2(Mathf.Cos(a),Mathf.Sin(a))*radius,c+new Vector2(Mathf.Cos(b),Mathf.Sin(b))*radius);}}
        // Spellbook: a centre spine, with an outline on each side that carries two short lines.
        if(kind==0){Line(new Vector2(0,-.36f),new Vector2(0,.35f));
            for(int side=-1;side<=1;side+=2){Line(new Vector2(0,.3f),new Vector2(side*.4f,.4f));Line(new Vector2(side*.4f,.4f),new Vector2(side*.4f,-.28f));
                Line(new Vector2(side*.4f,-.28f),new Vector2(0,-.36f));Line(new Vector2(side*.08f,.1f),new Vector2(side*.3f,.16f));Line(new Vector2(side*.08f,-.08f),new Vector2(side*.3f,-.02f));}}
        else if(kind==Kind.Quest){Line(new Vector2(-.3f,-.38f),new Vector2(-.3f,.4f));Line(new Vector2(-.3f,.4f),new Vector2(.3f,.4f));
            Line(new Vector2(.3f,.4f),new Vector2(.3f,-.38f));Line(new Vector2(.3f,-.38f),new Vector2(-.3f,-.38f));
            Line(new Vector2(-.18f,.18f),new Vector2(.18f,.18f));Line(new Vector2(-.18f,0),new Vector2(.18f,0));Line(new Vector2(-.18f,-.18f),new Vector2(.08f,-.18f));}
        else{Circle(new Vector2(0,.23f),.17f);Line(new Vector2(-.28f,-.35f),new Vector2(-.25f,-.06f));Line(new Vector2(-.25f,-.06f),new Vector2(0,.01f));
            Line(new Vector2(0,.01f),new Vector2(.25f,-.06f));Line(new Vector2(.25f,-.06f),new Vector2(.28f,-.35f));Line(new Vector2(-.28f,-.35f),new Vector2(.28f,-.35f));}
    }
}
}
