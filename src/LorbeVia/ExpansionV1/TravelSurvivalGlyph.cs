/*
 * Draws either a fork and knife (when food is set) or a six-armed snowflake from thick line
 * segments. OnPopulateMesh stores the VertexHelper and the size in fields that Line reads, so Line
 * works only during mesh population. Coordinates are fractions of the rect's shorter side, which
 * keeps the icon square.
 */
using UnityEngine;
using UnityEngine.UI;
namespace MeldeMex.LorbeVia.ExpansionV1
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelSurvivalGlyph:MaskableGraphic
    {
        public bool food;
        VertexHelper vertices;
        float size;
        protected override void OnPopulateMesh(VertexHelper v)
        {
            vertices=v;
            v.Clear();
            // Scaling both axes by the shorter side keeps the strokes from stretching in a
            // non-square rect.
            size=Mathf.Min(rectTransform.rect.width,rectTransform.rect.height);
            if(food){
                // Fork.
                Line(new Vector2(-.20f,-.42f),new Vector2(-.20f,.42f),1.5f);
                Line(new Vector2(-.33f,.42f),new Vector2(-.33f,.16f),1.5f);
                Line(new Vector2(-.07f,.42f),new Vector2(-.07f,.16f),1.5f);
                Line(new Vector2(-.33f,.16f),new Vector2(-.07f,.16f),1.5f);
                // Knife.
                Line(new Vector2(.25f,-.42f),new Vector2(.25f,.42f),1.5f);
                Line(new Vector2(.25f,.42f),new Vector2(.38f,0),1.5f);
                Line(new Vector2(.38f,0),new Vector2(.25f,0),1.5f);
            }else{
                // Snowflake: three bars.
                for(int i=0;i<6;i++){
                    // Each pass draws one spoke at a 60° step, plus two branch strokes from 0.26
                    // out to 0.37 out, set 0.12 to either side.
                    float angle=i*Mathf.PI/3;
                    Vector2 dir=new Vector2(Mathf.Cos(angle),Mathf.Sin(angle));
                    Line(Vector2.zero,dir*.44f,1.5f);
                    Line(dir*.26f,dir*.37f+Vector2.Perpendicular(dir)*.12f,1.5f);
                    Line(dir*.26f,dir*.37f-Vector2.Perpendicular(dir)*.12f,1.5f);
                }
            }
        }
        void Line(Vector2 a,Vector2 b,float thickness=1.5f)
        {
            a*=size;b*=size;
            // Thickness is applied after scaling, so it stays in rect units: 1.5 gives 0.75 on
            // each side. If a equals b, the normal is zero and the quad has no area.
            var n=Vector2.Perpendicular((b-a).normalized)*thickness/2;
            // The base index is read before the four vertices are added, so the triangles refer to
            // this quad.
            int i=vertices.currentVertCount;
            vertices.AddVert(a-n,color,Vector2.zero);
            vertices.AddVert(a+n,color,Vector2.zero);
            vertices.AddVert(b+n,color,Vector2.zero);
            vertices.AddVert(b-n,color,Vector2.zero);
            vertices.AddTriangle(i,i+1,i+2);vertices.AddTriangle(i,i+2,i+3);
        }
    }
}
