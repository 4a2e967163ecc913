/*
 * Builds small UI icons as procedural meshes (a map arrow, a shield, and a fork-and-knife or
 * snowflake glyph) and holds the player's survival values with a local preview filler. Each icon's
 * OnPopulateMesh clears the VertexHelper, then adds vertices in one flat colour with zero UVs,
 * scaling unit coordinates by the rect's size. Triangles index vertices by the order they were
 * added.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia
{
    /// <summary>
    /// Small primitive map pointer drawn above the measured world/map anchor.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class SurfaceMapPointer : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            Rect r = rectTransform.rect;
            // Points are offsets from the pivot scaled by width and height, so only a centred
            // pivot keeps the arrow inside its rect. Vertex 2 is the notch, and both triangles
            // share the tip (0) and the notch.
            Vector2[] points = {
                new Vector2(0f, .5f), new Vector2(-.38f, -.42f), new Vector2(0f, -.2f), new Vector2(.38f, -.42f)
            };
            for (int i = 0; i < 4; i++)
                v.AddVert(new Vector3(points[i].x * r.width, points[i].y * r.height), color, Vector2.zero);
            v.AddTriangle(0, 1, 2);
            v.AddTriangle(0, 2, 3);
        }
    }

    /// <summary>
    /// Compact cold-protection mark: a five-point shield drawn as a fan
    /// around its centre.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class SurfaceShield : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            Vector2[] shield = {
                new Vector2(-.40f, .40f), new Vector2(.40f, .40f), new Vector2(.35f, -.10f),
                new Vector2(0f, -.50f), new Vector2(-.35f, -.10f)
            };
            Rect r = rectTransform.rect;
            v.AddVert(Vector3.zero, color, Vector2.zero);
            foreach (Vector2 p in shield) v.AddVert(new Vector3(p.x * r.width, p.y * r.height), color, Vector2.zero);
            // Vertex 0 is the centre and vertices 1 to 5 are the rim. The modulo closes the fan:
            // with i = 4 it gives (5 % 5) + 1 = 1, so the last triangle is 0, 5, 1.
            for (int i = 0; i < 5; i++) v.AddTriangle(0, i + 1, ((i + 1) % 5) + 1);
        }
    }

    /// <summary>Primitive survival glyphs: a fork and knife for food,
    /// otherwise a snowflake for cold.</summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class SurfaceSurvivalGlyph : MaskableGraphic
    {
        public bool food;

        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            // The smaller side is used so the glyph keeps its proportions in a non-square rect.
            // Thickness is not scaled by size, so strokes stay 1.5 units wide at any size.
            float size = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height);
            if (food)
            {
                Line(new Vector2(-.20f, -.42f), new Vector2(-.20f, .42f), 1.5f);
                Line(new Vector2(-.33f, .42f), new Vector2(-.33f, .16f), 1.5f);
                Line(new Vector2(-.07f, .42f), new Vector2(-.07f, .16f), 1.5f);
                Line(new Vector2(-.33f, .16f), new Vector2(-.07f, .16f), 1.5f);
                Line(new Vector2(.25f, -.42f), new Vector2(.25f, .42f), 1.5f);
                Line(new Vector2(.25f, .42f), new Vector2(.38f, 0f), 1.5f);
                Line(new Vector2(.38f, 0f), new Vector2(.25f, 0f), 1.5f);
            }
            else
            {
                // Six spokes at 60° steps. Each spoke gets two barbs that start 0.26 along it and
                // end 0.37 out, offset 0.12 to either side.
                for (int i = 0; i < 6; i++)
                {
                    float a = i * Mathf.PI / 3f;
                    Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    Vector2 p = Vector2.Perpendicular(d);
                    Line(Vector2.zero, d * .44f, 1.5f);
                    Line(d * .26f, d * .37f + p * .12f, 1.5f);
                    Line(d * .26f, d * .37f - p * .12f, 1.5f);
                }
            }

            // Each segment becomes a quad offset by half the thickness on both sides. The index is
            // taken before adding, so the triangles reference only this quad's four vertices. A
            // zero-length segment normalizes to zero and gives a degenerate quad.
            void Line(Vector2 a, Vector2 b, float thickness = 1.5f)
            {
                a *= size; b *= size;
                Vector2 n = Vector2.Perpendicular((b - a).normalized) * thickness / 2f;
                int i = v.currentVertCount;
                v.AddVert(a - n, color, Vector2.zero);
                v.AddVert(a + n, color, Vector2.zero);
                v.AddVert(b + n, color, Vector2.zero);
                v.AddVert(b - n, color, Vector2.zero);
                v.AddTriangle(i, i + 1, i + 2);
                v.AddTriangle(i, i + 2, i + 3);
            }
        }
    }

    /// <summary>Authoritative player survival state.</summary>
    public sealed class SurfaceSurvivalReadout : MonoBehaviour
    {
        public bool HasData;
        public bool MockData = true;
        [Range(0, 1)] public float ColdExposure;
        [Range(0, 1)] public float FoodRemaining;
        public string ColdStage = "";
        public string HungerStage = "";
        public string TemperatureTrend = "";
        public float ProtectionPoints;
        public bool ColdDanger;
        public bool HungerDanger;
        public string Factors = "";

        /// <summary>
        /// Only the flags are reset; the values and stage strings keep their last contents, so
        /// readers should check HasData first.
        /// </summary>
        public void Clear() { HasData = false; ColdDanger = HungerDanger = false; }

        /// <summary>Local-only preview: flagged MockData so UI/debug can
        /// distinguish it from the authoritative server payload.</summary>
        public void SetPreview(bool danger = false)
        {
            // The danger argument picks every value pair: 0.78 exposure and 0.12 food when true,
            // 0.22 and 0.76 otherwise. Trend and protection stay the same either way.
            HasData = true;
            MockData = true;
            ColdExposure = danger ? .78f : .22f;
            FoodRemaining = danger ? .12f : .76f;
            ProtectionPoints = 24f;
            ColdDanger = HungerDanger = danger;
            ColdStage = danger ? "Hypothermic" : "Cold";
            HungerStage = danger ? "Hungry" : "Fed";
            TemperatureTrend = "Cooling down";
            Factors = "Preview values only — no survival penalties.\nExample: coastal wind; 24 protection points from gear.";
        }
    }
}
