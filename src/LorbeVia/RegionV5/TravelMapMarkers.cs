/*
 * Draws small UI marks as flat meshes and poses a seated character each frame. Four
 * MaskableGraphic classes rebuild their mesh in OnPopulateMesh, placing vertices as fractions of
 * their RectTransform size around its local origin. TravelRiderPose finds bones once in
 * Initialize, then in LateUpdate yaws and moves its root so the hips sit on the seat, leans the
 * hips and spine while rowing, and places feet and hands with the two-bone Solve method.
 * TravelSurvivalReadout only holds survival values, filled either by SetPreview or by outside
 * code.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia.RegionV5
{
    /// <summary>Panel marker for the little rowing skiff.</summary>
    public sealed class TravelSkiffMarker : MaskableGraphic
    {
        /// <summary>
        /// Vertices 0–3 form the hull as two triangles, and vertices 4–6 form a separate triangle
        /// that sits mostly above it.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            Rect r = rectTransform.rect;
            Vector2[] pts =
            {
                new(-.48f,-.08f),new(-.28f,-.35f),new(.28f,-.35f),new(.48f,-.08f),
                new(-.05f,-.05f),new(-.05f,.46f),new(.34f,.04f)
            };
            foreach (Vector2 p in pts) v.AddVert(new Vector3(p.x * r.width, p.y * r.height), color, Vector2.zero);
            v.AddTriangle(0, 1, 2); v.AddTriangle(0, 2, 3); v.AddTriangle(4, 5, 6);
        }
    }
    /// <summary>
    /// Unity evaluates animation before LateUpdate, so the bone changes made here replace the
    /// animated pose for the rest of the frame.
    /// </summary>
    [DefaultExecutionOrder(230)]
    public sealed class TravelRiderPose : MonoBehaviour
    {
        public NewVikingSubject subject;
        public Transform seat, leftGrip, rightGrip, heading;
        /// <summary>
        /// facing is a yaw offset in degrees. The two error fields hold the distance from palm to
        /// grip left after the last solve, and are written only while rowing with that grip and
        /// hand present.
        /// </summary>
        public bool rowing; public float facing, leftError, rightError;
        Transform hips, chest, spine;
        Transform[] arms, elbows, hands, thighs, knees, feet;
        /// <summary>
        /// Bones are matched by exact name among all children, inactive ones included, so a missing
        /// bone stays null. LateUpdate does nothing until hips is found, which also covers the time
        /// before this runs.
        /// </summary>
        public void Initialize(NewVikingSubject s, RuntimeAnimatorController controller)
        {
            Transform Find(string n) => System.Linq.Enumerable.FirstOrDefault(
                s.GetComponentsInChildren<Transform>(true), t => t.name == n);
            subject = s;
            TwoHandSwordFit sword = s.GetComponent<TwoHandSwordFit>();
            if (sword) sword.enabled = false;
            s.animator.runtimeAnimatorController = controller;
            s.state = "Ride";
            s.animator.Play("Ride", 0, 0f); s.animator.applyRootMotion = false;
            s.animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            hips = Find("bone_Waist"); chest = Find("bone_SpineUp");
            spine = Find("bone_SpineLow") ?? chest;
            arms = new[] { Find("bone_ArmL"), Find("bone_ArmR") };
            elbows = new[] { Find("bone_ForearmL"), Find("bone_ForearmR") };
            hands = new[] { Find("bone_HandL"), Find("bone_HandR") };
            thighs = new[] { Find("bone_LegL"), Find("bone_LegR") };
            knees = new[] { Find("bone_CalfL"), Find("bone_CalfR") };
            feet = new[] { Find("bone_FootL"), Find("bone_FootR") };
        }
        void LateUpdate()
        {
            if (!seat || !subject || !hips) return;
            // Rotate first, then move the root so the hips sit just above the seat.
            transform.rotation = Quaternion.Euler(0, (heading ? heading.eulerAngles.y : seat.eulerAngles.y) + facing, 0);
            // Adding the gap moves the whole rig. For example, hips at y 1.0 and seat at y 0.8
            // lower the root by 0.1, leaving the hips 0.10 above the seat.
            transform.position += seat.position + Vector3.up * .10f - hips.position;
            if (rowing && leftGrip && rightGrip)
            {
                // While rowing the body leans forward from the hips toward the grips.
                Vector3 mid = (leftGrip.position + rightGrip.position) * .5f;
                Vector3 off = mid - hips.position;
                // Lean forward as the grips' midpoint moves ahead of the hips.
                float ahead = Vector3.Dot(off, transform.forward);
                // The 0.1 offset means no lean until the grips are 0.1 ahead of the hips. With
                // ahead = 0.65, atan2(0.55, 0.55) is 45°, which is clamped to 42. With ahead =
                // -0.2 the result is about -28.6°, which is clamped to -8.
                float lean = Mathf.Clamp(Mathf.Atan2(ahead - .1f, .55f) * Mathf.Rad2Deg, -8f, 42f);
                Quaternion rowLean = Quaternion.AngleAxis(lean, transform.right);
                // The spine position is saved before the hips turn, then rotated about the hip
                // point by the same lean, so hips and spine bend as one piece.
                Vector3 spinePivot = spine.position;
                Quaternion originalSpine = spine.rotation;
                hips.rotation = rowLean * hips.rotation;
                spine.SetPositionAndRotation(
                    hips.position + rowLean * (spinePivot - hips.position),
                    rowLean * originalSpine);
            }
            for (int w = 0; w < 2; w++)
            {
                // Feet solved after the lean, with the offsets of the stance
                // (±.22/+.52 when rowing, ±.38/+.18 otherwise) measured from the seat.
                float sign = w == 0 ? -1f : 1f;
                // For example, the rowing left foot lands 0.22 to the left of the seat, 0.52 ahead
                // of it and 0.21 below it.
                Vector3 foot = seat.position + transform.right * sign * (rowing ? .22f : .38f)
                    + transform.forward * (rowing ? .52f : .18f) + Vector3.down * (rowing ? .21f : .62f);
                if (thighs[w] && knees[w] && feet[w]) Solve(thighs[w], knees[w], feet[w], foot, feet[w].rotation, transform.forward);
                // Each hand reaches its own grip.
                Transform grip = w == 0 ? leftGrip : rightGrip;
                if (rowing && grip && hands[w])
                {
                    // Measure the palm offset from the hand bone, so the palm
                    // rather than the bone lands on the grip.
                    Vector3 palm = hands[w].position + hands[w].up * .035f;
                    // Subtracting the palm offset moves the target for the hand bone, so the palm
                    // ends on the grip.
                    Vector3 shoulderGoal = grip.position - (palm - hands[w].position);
                    // The arms bend forward and outward toward their grips.
                    Solve(arms[w], elbows[w], hands[w], shoulderGoal, hands[w].rotation,
                        transform.forward + transform.right * sign * .4f);
                    // The palm is measured again after the solve. Any distance left comes from the
                    // reach clamp in Solve when the grip is out of reach.
                    float d = Vector3.Distance(hands[w].position + hands[w].up * .035f, grip.position);
                    if (w == 0) leftError = d; else rightError = d;
                }
            }
            // Runs after every bone edit of this frame.
            subject.RefreshPose();
        }
        /// <summary>
        /// Two-bone solve by the law of cosines. x is how far the middle joint sits along the
        /// root-to-goal line, and y is its sideways offset toward the pole. For example, with l1 =
        /// l2 = 1 and dist = 1, x = 0.5 and y ≈ 0.866.
        /// </summary>
        public static void Solve(Transform upper, Transform lower, Transform end, Vector3 goal, Quaternion rotation, Vector3 bend)
        {
            if (!upper || !lower || !end) return;
            Vector3 a = upper.position, b = lower.position;
            float l1 = Vector3.Distance(a, b), l2 = Vector3.Distance(b, end.position);
            // If the goal sits on the root joint there is no direction to aim at, so the bones are
            // left unchanged.
            Vector3 d = goal - a; if (d.sqrMagnitude < .000001f) return;
            // The reach is kept 0.002 inside the shortest and longest spans so that y always
            // exists. A goal out of reach is stretched toward and stopped short.
            float dist = Mathf.Clamp(d.magnitude, Mathf.Abs(l1 - l2) + .002f, l1 + l2 - .002f);
            d.Normalize();
            Vector3 pole = Vector3.ProjectOnPlane(bend, d).normalized;
            // When bend is nearly parallel to the reach direction its projection is close to zero,
            // so the upper bone's right axis is used as the pole instead.
            if (pole.sqrMagnitude < .1f) pole = Vector3.ProjectOnPlane(upper.right, d).normalized;
            float x = (l1 * l1 + dist * dist - l2 * l2) / (2 * dist);
            float y = Mathf.Sqrt(Mathf.Max(0, l1 * l1 - x * x));
            Vector3 elbow = a + d * x + pole * y;
            upper.rotation = Quaternion.FromToRotation(b - a, elbow - a) * upper.rotation;
            // The middle and end positions are read again after the upper bone has turned, then
            // the middle bone is aimed at the point dist along the reach line.
            lower.rotation = Quaternion.FromToRotation(end.position - lower.position, (a + d * dist) - lower.position) * lower.rotation;
            end.rotation = rotation;
        }
    }
    /// <summary>Heater-shield mark.</summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelShield : MaskableGraphic
    {
        /// <summary>
        /// A fan of triangles from a centre vertex at index 0 around the five outline points. The
        /// modulo closes the shape, so i = 4 gives the triangle 0, 5, 1.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            Vector2[] pts = { new(-.4f, .4f), new(.4f, .4f), new(.35f, -.1f), new(0f, -.5f), new(-.35f, -.1f) };
            Rect r = rectTransform.rect;
            v.AddVert(Vector3.zero, color, Vector2.zero);
            foreach (Vector2 p in pts) v.AddVert(new Vector3(p.x * r.width, p.y * r.height), color, Vector2.zero);
            for (int i = 0; i < 5; i++) v.AddTriangle(0, i + 1, ((i + 1) % 5) + 1);
        }
    }
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelMapPointer : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            Rect r = rectTransform.rect;
            // Arrowhead pointing up the widget's local Y axis.
            Vector2[] p = { new(0, .5f), new(-.38f, -.42f), new(0, -.2f), new(.38f, -.42f) };
            for (int i = 0; i < 4; i++) v.AddVert(new Vector3(p[i].x * r.width, p[i].y * r.height), color, Vector2.zero);
            // The two triangles share the tip and the centre notch at (0, -0.2), which gives the
            // arrowhead its concave base.
            v.AddTriangle(0, 1, 2); v.AddTriangle(0, 2, 3);
        }
    }
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelSurvivalGlyph : MaskableGraphic
    {
        public bool food;
        protected override void OnPopulateMesh(VertexHelper v)
        {
            // All stroke points are fractions of the shorter side, so the glyph stays square
            // inside a rectangle of any shape.
            v.Clear(); float size = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height);
            if (food)
            {
                // Fork and knife strokes, kept within the small HUD panel.
                Stroke(new Vector2(-.20f,-.42f), new Vector2(-.20f,.42f));
                Stroke(new Vector2(-.33f,.42f), new Vector2(-.33f,.16f));
                Stroke(new Vector2(-.07f,.42f), new Vector2(-.07f,.16f));
                Stroke(new Vector2(-.33f,.16f), new Vector2(-.07f,.16f));
                Stroke(new Vector2(.25f,-.42f), new Vector2(.25f,.42f));
                Stroke(new Vector2(.25f,.42f), new Vector2(.38f,0));
                Stroke(new Vector2(.38f,0), new Vector2(.25f,0));
            }
            else for (int i = 0; i < 6; i++)
            {
                // The non-food glyph has six spokes 60° apart. Each spoke has two short side
                // strokes starting 0.26 along it and splaying 0.12 to each side.
                float a = i * Mathf.PI / 3; Vector2 d = new(Mathf.Cos(a), Mathf.Sin(a)), n = Vector2.Perpendicular(d);
                Stroke(Vector2.zero, d * .44f); Stroke(d * .26f, d * .37f + n * .12f); Stroke(d * .26f, d * .37f - n * .12f);
            }
            void Stroke(Vector2 a, Vector2 b, float thickness = 1.5f)
            {
                // Only the endpoints scale with size. The thickness stays 1.5 units in any panel.
                // Vertex indices start at the current count, so strokes add to the mesh without
                // overlapping earlier indices.
                a *= size; b *= size; Vector2 n = Vector2.Perpendicular((b - a).normalized) * thickness * .5f; int i = v.currentVertCount;
                v.AddVert(a - n, color, Vector2.zero); v.AddVert(a + n, color, Vector2.zero); v.AddVert(b + n, color, Vector2.zero); v.AddVert(b - n, color, Vector2.zero);
                v.AddTriangle(i, i + 1, i + 2); v.AddTriangle(i, i + 2, i + 3);
            }
        }
    }
    public sealed class TravelSurvivalReadout : MonoBehaviour
    {
        /// <summary>
        /// MockData starts true, and Clear resets only the flags, leaving MockData, the numbers and
        /// the stage strings as they were.
        /// </summary>
        public bool HasData, MockData = true, ColdDanger, HungerDanger;
        [Range(0, 1)] public float ColdExposure, FoodRemaining;
        public float ProtectionPoints;
        public string ColdStage = "", HungerStage = "", TemperatureTrend = "", Factors = "";
        public void Clear() { HasData = false; ColdDanger = HungerDanger = false; }
        public void SetPreview(bool danger = false)
        {
            HasData = true; MockData = true;
            // The preview uses fixed values: exposure 0.78 and food 0.12 for danger, 0.22 and 0.76
            // otherwise, with 24 protection points in both cases.
            ColdExposure = danger ? .78f : .22f; FoodRemaining = danger ? .12f : .76f; ProtectionPoints = 24;
            ColdDanger = HungerDanger = danger;
            ColdStage = danger ? "Hypothermic" : "Cold";
            HungerStage = danger ? "Hungry" : "Fed";
            TemperatureTrend = "Cooling down";
            Factors = "Preview values only — no survival penalties.\nExample: coastal wind; 24 protection points from gear.";
        }
    }
}
