/*
 * Draws small UI icons as flat-colored meshes and holds survival values for display. Each Graphic
 * rebuilds its vertices in OnPopulateMesh from fixed unit coordinates scaled by its rect.
 * Positions are measured from the pivot, not from the rect corner. NorseSurvivalReadout is a plain
 * data holder that Clear empties and SetPreview fills with fixed sample values.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class NorseMapPointer : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            var r = rectTransform.rect;
            // The points are the tip, left corner, inner notch and right corner. The two triangles
            // share the tip and the notch, which gives an arrowhead with a cut-in back.
            var p = new[] { new Vector2(0, .5f), new Vector2(-.38f, -.42f), new Vector2(0, -.2f), new Vector2(.38f, -.42f) };
            for (int i = 0; i < 4; i++) v.AddVert(new Vector3(p[i].x * r.width, p[i].y * r.height), color, Vector2.zero);
            v.AddTriangle(0, 1, 2); v.AddTriangle(0, 2, 3);
        }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class NorseShield : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear(); var r = rectTransform.rect;
            var p = new[] { new Vector2(-.4f, .4f), new Vector2(.4f,.4f), new Vector2(.35f,-.1f), new Vector2(0,-.5f), new Vector2(-.35f,-.1f) };
            v.AddVert(Vector3.zero, color, Vector2.zero);
            foreach (var q in p) v.AddVert(new Vector3(q.x*r.width,q.y*r.height), color, Vector2.zero);
            // The triangles fan out from the centre vertex. (i+1)%5+1 wraps the last triangle back
            // to outline point 1, so i=4 gives 0,5,1.
            for (int i=0;i<5;i++) v.AddTriangle(0,i+1,(i+1)%5+1);
        }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class NorseSurvivalGlyph : MaskableGraphic
    {
        public bool food;
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            // The smaller side is used for both axes so the glyph stays square.
            float s = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height);
            if (food)
            {
                // Seven strokes make a three-tine fork on the left and a knife outline on the
                // right.
                Stroke(new Vector2(-.2f,-.42f), new Vector2(-.2f,.42f), 1.5f, ref v, s);
                Stroke(new Vector2(-.33f,.42f), new Vector2(-.33f,.16f), 1.5f, ref v, s);
                Stroke(new Vector2(-.07f,.42f), new Vector2(-.07f,.16f), 1.5f, ref v, s);
                Stroke(new Vector2(-.33f,.16f), new Vector2(-.07f,.16f), 1.5f, ref v, s);
                Stroke(new Vector2(.25f,-.42f), new Vector2(.25f,.42f), 1.5f, ref v, s);
                Stroke(new Vector2(.25f,.42f), new Vector2(.38f,0f), 1.5f, ref v, s);
                Stroke(new Vector2(.38f,0f), new Vector2(.25f,0f), 1.5f, ref v, s);
                return;
            }

            // six-spoke frost glyph
            for (int i=0;i<6;i++)
            {
                // Six spokes 60 degrees apart, each with two side branches that start .26 along
                // the spoke and end .37 out and .12 to either side.
                float a=i*Mathf.PI/3f; Vector2 d=new Vector2(Mathf.Cos(a),Mathf.Sin(a)), n=Vector2.Perpendicular(d);
                Stroke(Vector2.zero, d*.44f, 1.5f, ref v, s);
                Stroke(d*.26f, d*.37f+n*.12f, 1.5f, ref v, s);
                Stroke(d*.26f, d*.37f-n*.12f, 1.5f, ref v, s);
            }
        }
        void Stroke(Vector2 a, Vector2 b, float thickness, ref VertexHelper v, float size)
        {
            // Only the endpoints are scaled by size, and thickness is added afterwards, so strokes
            // stay 1.5 units wide at any icon size.
            a *= size; b *= size; Vector2 n = Vector2.Perpendicular((b-a).normalized) * thickness * .5f;
            // Indices start at the current vertex count, so each stroke's quad is appended after
            // the earlier ones.
            int i=v.currentVertCount;
            v.AddVert(a-n,color,Vector2.zero); v.AddVert(a+n,color,Vector2.zero);
            v.AddVert(b+n,color,Vector2.zero); v.AddVert(b-n,color,Vector2.zero);
            v.AddTriangle(i,i+1,i+2); v.AddTriangle(i,i+2,i+3);
        }
    }

    public sealed class NorseSurvivalReadout : MonoBehaviour
    {
        public bool HasData;
        [Range(0f,1f)] public float ColdExposure;
        [Range(0f,1f)] public float FoodRemaining;
        public float ProtectionPoints;
        public bool ColdDanger, HungerDanger;

        /// <summary>
        /// Only the flags are cleared; the numbers and stage texts keep their last values.
        /// </summary>
        public void Clear() { HasData = false; ColdDanger = HungerDanger = false; }

        /// <summary>Visual-only preview values; never gameplay truth.</summary>
        public void SetPreview(bool danger = false)
        {
            // The danger flag picks the high-cold, low-food sample, and MockData marks all of
            // these values as previews.
            HasData = MockData = true;
            ColdExposure = danger ? 0.78f : 0.22f;
            FoodRemaining = danger ? 0.12f : 0.76f;
            ProtectionPoints = 24f;
            ColdDanger = HungerDanger = danger;
            ColdStage = danger ? "Hypothermic" : "Cold";
            HungerStage = danger ? "Hungry" : "Fed";
            TemperatureTrend = "Cooling down";
            Factors = "Preview values only — no survival penalties.\nExample: coastal wind; 24 protection points from gear.";
        }

        public bool MockData = true;
        public string ColdStage = "";
        public string HungerStage = "";
        public string TemperatureTrend = "";
        public string Factors = "";
    }
}
