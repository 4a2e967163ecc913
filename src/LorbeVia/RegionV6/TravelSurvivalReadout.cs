/*
 * Holds survival values for a readout and draws its icons from line geometry. The glyph builds
 * either cutlery or a six-armed snowflake from thick segments scaled by the rect's shorter side.
 * The readout only stores fields; SetPreview fills fixed sample values and Clear resets the flags.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia.RegionV6
{
    /// <summary>Monochrome survival glyph drawn with line geometry, not font glyphs.</summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelSurvivalGlyph : MaskableGraphic
    {
        public bool food;
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            // Using the shorter side keeps glyphs in proportion; points stay within about 0.44 of
            // it from the pivot.
            float size = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height);
            // Each segment is a quad whose ends are pushed half the thickness along the
            // perpendicular, with indices starting at currentVertCount; thickness is not scaled by
            // size.
            void K(Vector2 a, Vector2 b, float thickness=1.5f)
            {
                a *= size; b *= size;
                Vector2 n = Vector2.Perpendicular((b - a).normalized) * thickness * .5f;
                int i = v.currentVertCount;
                v.AddVert(a - n, color, Vector2.zero); v.AddVert(a + n, color, Vector2.zero);
                v.AddVert(b + n, color, Vector2.zero); v.AddVert(b - n, color, Vector2.zero);
                v.AddTriangle(i,i+1,i+2); v.AddTriangle(i,i+2,i+3);
            }
            if (food)
            {
                // Cutlery: fork on the left, knife on the right.
                K(new Vector2(-.20f,-.42f), new Vector2(-.20f,.42f));
                K(new Vector2(-.33f,.42f), new Vector2(-.33f,.16f));
                K(new Vector2(-.07f,.42f), new Vector2(-.07f,.16f));
                K(new Vector2(-.33f,.16f), new Vector2(-.07f,.16f));
                K(new Vector2(.25f,-.42f), new Vector2(.25f,.42f));
                // The knife blade runs diagonally out to (0.38, 0), then straight back to the
                // handle.
                K(new Vector2(.25f,.42f), new Vector2(.38f,0));
                K(new Vector2(.38f,0), new Vector2(.25f,0));
            }
            else
            {
                // Six-sided monochrome snowflake.
                for (int k=0; k<6; k++)
                {
                    // Arms every 60 degrees, each a 0.44 stem with two barbs branching from 0.26
                    // out.
                    float a = k * Mathf.PI / 3f;
                    Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    Vector2 p = Vector2.Perpendicular(d);
                    K(Vector2.zero, d*.44f);
                    K(d*.26f, d*.37f + p*.12f);
                    K(d*.26f, d*.37f - p*.12f);
                }
            }
        }
    }

    public sealed class TravelSurvivalReadout : MonoBehaviour
    {
        public bool HasData; [Range(0, 1)] public float ColdExposure, FoodRemaining; public float ProtectionPoints;
        public bool ColdDanger, HungerDanger;
        public string ColdStage = "", HungerStage = "", TemperatureTrend = "", Factors = "";
        public bool MockData = true;
        /// <summary>
        /// Numbers and stage strings are left as they were.
        /// </summary>
        public void Clear() { HasData = false; ColdDanger = HungerDanger = false; }
        public void SetPreview(bool danger = false)
        {
            // Danger picks the worse sample: exposure 0.78 instead of 0.22, food 0.12 instead of
            // 0.76.
            HasData = true; MockData = true; ColdExposure = danger ? .78f : .22f; FoodRemaining = danger ? .12f : .76f; ProtectionPoints = 24;
            ColdDanger = HungerDanger = danger;
            ColdStage = danger ? "Hypothermic" : "Cold"; HungerStage = danger ? "Hungry" : "Fed"; TemperatureTrend = "Cooling down";
            Factors = "Preview values only — no survival penalties.\nExample: coastal wind; 24 protection points from gear.";
        }
    }
}
