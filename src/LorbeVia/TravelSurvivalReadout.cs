/*
 * Holds survival values for a travel readout and draws its icons. The readout only stores values.
 * SetPreview fills fixed sample data, with danger switching to worse numbers, and Clear drops
 * HasData and both danger flags but keeps the last values. The glyph draws either a fork and knife
 * or a six-armed snowflake, built entirely from thin quads.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia
{
    public sealed class TravelSurvivalReadout : MonoBehaviour
    {
        public bool HasData, MockData = true;
        /// <summary>
        /// Range only limits Inspector editing; SetPreview writes values inside it.
        /// </summary>
        [Range(0f, 1f)] public float ColdExposure, FoodRemaining;
        public float ProtectionPoints;
        public bool ColdDanger, HungerDanger;
        public string ColdStage = "", HungerStage = "", TemperatureTrend = "", Factors = "";

        public void Clear() { HasData = false; ColdDanger = HungerDanger = false; }
        public void SetPreview(bool danger = false)
        {
            HasData = true; MockData = true;
            ColdExposure = danger ? .78f : .22f; FoodRemaining = danger ? .12f : .76f;
            ProtectionPoints = 24f; ColdDanger = HungerDanger = danger;
            ColdStage = danger ? "Hypothermic" : "Cold";
            HungerStage = danger ? "Hungry" : "Fed";
            TemperatureTrend = "Cooling down";
            Factors = "Preview values only — no survival penalties.\nExample: coastal wind; 24 protection points from gear.";
        }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelSurvivalGlyph : MaskableGraphic
    {
        public bool food;
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            // Using the shorter side keeps the glyph undistorted in a non-square rect.
            float size = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height);
            if (food)
            {
                bar(new Vector2(-.2f, -.42f), new Vector2(-.2f, .42f), 1.5f);
                bar(new Vector2(-.33f, .42f), new Vector2(-.33f, .16f), 1.5f);
                bar(new Vector2(-.07f, .42f), new Vector2(-.07f, .16f), 1.5f);
                bar(new Vector2(-.33f, .16f), new Vector2(-.07f, .16f), 1.5f);
                bar(new Vector2(.25f, -.42f), new Vector2(.25f, .42f), 1.5f);
                bar(new Vector2(.25f, .42f), new Vector2(.38f, 0), 1.5f);
                bar(new Vector2(.38f, 0), new Vector2(.25f, 0), 1.5f);
                return;
            }
            // Six spokes 60 degrees apart, each 0.44 of size long, with two short branches
            // starting 0.26 along it.
            for (int i = 0; i < 6; i++)
            {
                float angle = i * Mathf.PI / 3f;
                var d = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)); var s = Vector2.Perpendicular(d);
                bar(Vector2.zero, d * .44f); bar(d * .26f, d * .37f + s * .12f); bar(d * .26f, d * .37f - s * .12f);
            }
            void bar(Vector2 a, Vector2 b, float thickness = 1.5f)
            {
                // Only the end points scale with size, so thickness stays in rect units: with size
                // 40 the first food bar runs from y -16.8 to 16.8 but is 1.5 wide.
                a *= size; b *= size; Vector2 n = Vector2.Perpendicular((b - a).normalized) * thickness * .5f; int q = v.currentVertCount;
                v.AddVert(a - n, color, Vector2.zero); v.AddVert(a + n, color, Vector2.zero); v.AddVert(b + n, color, Vector2.zero); v.AddVert(b - n, color, Vector2.zero);
                // The triangles are offset by q, the vertex count before this quad, so each bar
                // indexes only its own four corners.
                v.AddTriangle(q, q + 1, q + 2); v.AddTriangle(q, q + 2, q + 3);
            }
        }
    }
}
