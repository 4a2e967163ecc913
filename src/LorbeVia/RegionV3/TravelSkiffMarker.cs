/*
 * Draws small UI icons (boat, arrow, shield, cold and hunger glyphs) as meshes built in
 * OnPopulateMesh from coordinates given as fractions of the rect size, places a rider on a boat
 * seat after animation, and holds preview survival values for display. TravelRiderPose needs
 * Initialize to supply the subject and bones first; each LateUpdate then turns and moves the rider
 * onto the seat, may lean the spine toward the oar grips, and bends legs and arms with the static
 * two-bone Solve. TravelSurvivalReadout only stores values; SetPreview fills sample numbers and
 * Clear resets its flags.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia.RegionV3
{
    /// <summary>
    /// A small boat marker for the lake, drawn as geometry so no PNG is needed.
    /// </summary>
    public sealed class TravelSkiffMarker : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            // Vertices are placed relative to the RectTransform pivot, not the rect centre, so the
            // shape is centred only when the pivot is in the middle.
            var r = rectTransform.rect;
            var p = new[] {
                new Vector2(-0.48f,-0.08f), new Vector2(-0.28f,-0.35f), new Vector2(0.28f,-0.35f), new Vector2(0.48f,-0.08f),
                new Vector2(-.05f,-.05f), new Vector2(-.05f,.46f), new Vector2(.34f,.04f) };
            foreach (var q in p) v.AddVert(new Vector3(q.x * r.width, q.y * r.height), color, Vector2.zero);
            // Vertices 0–3 form the hull as two triangles; 4–6 form the sail. In a 100×100 rect
            // the hull spans y −8 to −35.
            v.AddTriangle(0, 1, 2); v.AddTriangle(0, 2, 3); v.AddTriangle(4, 5, 6);
        }
    }

    /// <summary>
    /// Arrow-shaped map pointer drawn as two triangles.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelMapPointer : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            var r = rectTransform.rect;
            var p = new[] {
                new Vector2(0,.5f),new Vector2(-.38f,-.42f),new Vector2(0,-.2f),new Vector2(.38f,-.42f) };
            for (int i = 0; i < 4; i++) v.AddVert(new Vector3(p[i].x * r.width, p[i].y * r.height), color, Vector2.zero);
            v.AddTriangle(0, 1, 2); v.AddTriangle(0, 2, 3);
        }
    }

    /// <summary>
    /// Seats a rider on a boat seat after animation has run, leaning the hips/spine
    /// toward the oar grips and placing legs and arms with a two-bone IK solve.
    /// </summary>
    [DefaultExecutionOrder(230)]
    public sealed class TravelRiderPose : MonoBehaviour
    {
        public NewVikingSubject subject; public Transform seat, leftGrip, rightGrip, heading;
        public bool rowing; public float facing;
        /// <summary>
        /// Distances from each hand anchor to its grip after the arm solve; they change only while
        /// rowing with both grips set.
        /// </summary>
        public float leftError, rightError;
        public void Initialize(NewVikingSubject s, RuntimeAnimatorController controller)
        {
            // Disables TwoHandSwordFit, plays the Ride state from its start without root motion,
            // and keeps animating when culled, so the pose LateUpdate edits stays current.
            subject = s; var two = s.GetComponent<TwoHandSwordFit>(); if (two) two.enabled = false;
            s.animator.runtimeAnimatorController = controller; s.state = "Ride"; s.animator.Play("Ride", 0, 0); s.animator.applyRootMotion = false;
            s.animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // Bone lookup by exact name, inactive children included; a missing bone comes back
            // null and its limb is skipped, while a missing spine falls back to the chest.
            Transform Find(string n) => s.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == n);
            hips = Find("bone_Waist"); chest = Find("bone_SpineUp");
            spine = Find("bone_SpineLow") ?? chest; arms = new[] { Find("bone_ArmL"), Find("bone_ArmR") };
            elbows = new[] { Find("bone_ForearmL"), Find("bone_ForearmR") }; hands = new[] { Find("bone_HandL"), Find("bone_HandR") };
            thighs = new[] { Find("bone_LegL"), Find("bone_LegR") }; knees = new[] { Find("bone_CalfL"), Find("bone_CalfR") }; feet = new[] { Find("bone_FootL"), Find("bone_FootR") };
        }
        /// <summary>
        /// Index 0 of each array is the left limb, 1 the right.
        /// </summary>
        Transform hips, chest, spine; Transform[] arms, elbows, hands, thighs, knees, feet;
        void LateUpdate()
        {
            if (!seat || !subject || !hips) return;
            // Yaw comes only from heading, or the seat if there is no heading, plus facing in
            // degrees.
            transform.rotation = Quaternion.Euler(0, (heading ? heading.eulerAngles.y : seat.eulerAngles.y) + facing, 0);
            // Moves the whole rider by the offset between hips and target, so the hips end 0.1
            // above the seat while the rest of the hierarchy keeps its offsets.
            transform.position += (seat.position + Vector3.up * .1f) - hips.position;
            if (rowing && leftGrip && rightGrip)
            {
                // Lean angle from how far the grip midpoint lies ahead of the hips. Grips 0.65
                // ahead give atan2(0.55, 0.55) = 45°, clamped to 42; grips level with the hips
                // give about −10°, clamped to −8.
                var rem = (leftGrip.position + rightGrip.position) * .5f - hips.position; float lean = Mathf.Atan2(Vector3.Dot(rem, transform.forward) - .1f, .55f);
                var bend = Quaternion.AngleAxis(Mathf.Clamp(lean * Mathf.Rad2Deg, -8, 42), transform.right);
                // The spine is saved before the hips turn and is then set to the saved pose bent
                // once about the hips, so it is bent exactly once whether or not it inherits the
                // hips' rotation.
                Vector3 pos = spine.position; Quaternion rot = spine.rotation; hips.rotation = bend * hips.rotation;
                spine.SetPositionAndRotation(hips.position + bend * (pos - hips.position), bend * rot);
            }
            for (int i = 0; i < 2; i++)
            {
                float side = i == 0 ? -1f : 1f;
                // Left side is −1. Rowing puts feet closer together (0.22 vs 0.38), farther
                // forward (0.52 vs 0.18) and higher (0.21 vs 0.62 below the seat).
                Vector3 foot = seat.position + transform.right * (side * (rowing ? .22f : .38f)) + transform.forward * (rowing ? .52f : .18f) + Vector3.down * (rowing ? .21f : .62f);
                if (thighs[i] && knees[i] && feet[i]) Solve(thighs[i], knees[i], feet[i], foot, feet[i].rotation, transform.forward);
                var oar = i == 0 ? leftGrip : rightGrip;
                if (rowing && oar && hands[i])
                {
                    Vector3 handAnchor = hands[i].position + hands[i].up * .035f;
                    // The goal is shifted so that a point 0.035 along the hand's up axis, not the
                    // bone origin, lands on the grip.
                    Vector3 goal = oar.position - (handAnchor - hands[i].position);
                    // The bend hint adds 0.4 of sideways direction toward this arm's side, so each
                    // elbow points outward.
                    Solve(arms[i], elbows[i], hands[i], goal, hands[i].rotation, transform.forward + transform.right * side * .4f);
                    float err = Vector3.Distance(hands[i].position + hands[i].up * .035f, oar.position); if (i == 0) leftError = err; else rightError = err;
                }
            }
            // Called every frame once the seat, subject and hips are set, whether or not rowing.
            subject.RefreshPose();
        }
        public static void Solve(Transform upper, Transform lower, Transform end, Vector3 goal, Quaternion rotation, Vector3 bend)
        {
            // Two-bone IK: the middle joint is placed using the law of cosines, then both bones
            // are rotated to match.
            if (!upper || !lower || !end) return;
            Vector3 root = upper.position, knee = lower.position;
            float a = Vector3.Distance(root, knee), b = Vector3.Distance(knee, end.position);
            // Stops when the goal sits on the root, where no direction exists.
            Vector3 d = goal - root; if (d.sqrMagnitude < .000001f) return;
            // Reach is kept 2 mm inside what the bones can form. With a = b = 0.4 and a goal 1.0
            // away, reach becomes 0.798.
            float reach = Mathf.Clamp(d.magnitude, Mathf.Abs(a - b) + .002f, a + b - .002f); d.Normalize();
            Vector3 hint = Vector3.ProjectOnPlane(bend, d).normalized;
            // Falls back to the upper bone's right axis when the hint is nearly parallel to the
            // reach direction.
            if (hint.sqrMagnitude < .1f) hint = Vector3.ProjectOnPlane(upper.right, d).normalized;
            // along is the knee's distance along d, and rise is its offset toward the hint. With a
            // = b = 0.4 and reach 0.6, along = 0.3 and rise ≈ 0.265.
            float along = (a * a + reach * reach - b * b) / (2 * reach), rise = Mathf.Sqrt(Mathf.Max(0, a * a - along * along));
            Vector3 newKnee = root + d * along + hint * rise;
            upper.rotation = Quaternion.FromToRotation(knee - root, newKnee - root) * upper.rotation;
            // The lower bone aims at the clamped point root + d·reach, so an out-of-reach goal
            // leaves the end short rather than stretching it.
            lower.rotation = Quaternion.FromToRotation(end.position - lower.position, root + d * reach - lower.position) * lower.rotation;
            // Callers pass the end's own world rotation from before the solve, so hands and feet
            // keep their animated orientation.
            end.rotation = rotation;
        }
    }

    // A hand-drawn kite-shaped shield.
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelShield : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            // Lower swell, pointed foot and heraldic shoulders.
            var p = new[] { new Vector2(-.4f, .4f), new Vector2(.4f, .4f), new Vector2(.35f, -.1f), new Vector2(0, -.5f), new Vector2(-.35f, -.1f) };
            // Vertex 0 at the pivot is the centre of a triangle fan.
            var r = rectTransform.rect; v.AddVert(Vector3.zero, color, Vector2.zero);
            foreach (var q in p) v.AddVert(new Vector3(q.x * r.width, q.y * r.height), color, Vector2.zero);
            // The modulo closes the fan: i = 4 gives (0, 5, 1).
            for (int i = 0; i < 5; i++) v.AddTriangle(0, i + 1, (i + 1) % 5 + 1);
        }
    }

    /// <summary>
    /// A six-spoked snow crystal for cold and a fork and knife for hunger, both
    /// drawn as line geometry.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelSurvivalGlyph : MaskableGraphic
    {
        public bool food;
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            // Uses the smaller side so the glyph keeps its proportions; thickness 1.5 is in local
            // units and does not scale with size.
            float size = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height);
            if (food)
            {
                Stroke(new Vector2(-.2f, -.42f), new Vector2(-.2f, .42f), 1.5f, v, size); // fork handle
                Stroke(new Vector2(-.33f, .42f), new Vector2(-.33f, .16f), 1.5f, v, size);
                Stroke(new Vector2(-.07f, .42f), new Vector2(-.07f, .16f), 1.5f, v, size);
                Stroke(new Vector2(-.33f, .16f), new Vector2(-.07f, .16f), 1.5f, v, size);
                Stroke(new Vector2(.25f, -.42f), new Vector2(.25f, .42f), 1.5f, v, size); // knife
                Stroke(new Vector2(.25f, .42f), new Vector2(.38f, 0), 1.5f, v, size);
                Stroke(new Vector2(.38f, 0), new Vector2(.25f, 0), 1.5f, v, size);
            }
            else
            {
                for (int i = 0; i < 6; i++)
                {
                    // Six spokes every 60°, each with two barbs running from 0.26 to 0.37 out and
                    // 0.12 to either side.
                    var a = i * Mathf.PI / 3f; var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a)); var cross = Vector2.Perpendicular(dir);
                    Stroke(Vector2.zero, dir * .44f, 1.5f, v, size);
                    Stroke(dir * .26f, dir * .37f + cross * .12f, 1.5f, v, size); Stroke(dir * .26f, dir * .37f - cross * .12f, 1.5f, v, size);
                }
            }
        }
        void Stroke(Vector2 a, Vector2 b, float thickness, VertexHelper v, float size)
        {
            // Each stroke is a quad offset by half the thickness on both sides of the segment; i
            // is the first index of this quad's vertices, so its triangles do not touch earlier
            // strokes.
            a *= size; b *= size; var n = Vector2.Perpendicular((b - a).normalized) * thickness / 2; int i = v.currentVertCount;
            v.AddVert(a - n, color, Vector2.zero); v.AddVert(a + n, color, Vector2.zero); v.AddVert(b + n, color, Vector2.zero); v.AddVert(b - n, color, Vector2.zero);
            v.AddTriangle(i, i + 1, i + 2); v.AddTriangle(i, i + 2, i + 3);
        }
    }

    /// <summary>Prototype cold/hunger read-out; no survival mechanic changes exist yet.</summary>
    public sealed class TravelSurvivalReadout : MonoBehaviour
    {
        /// <summary>
        /// MockData starts true; Range limits values only in the Inspector.
        /// </summary>
        public bool HasData, MockData = true; [Range(0, 1)] public float ColdExposure, FoodRemaining;
        public float ProtectionPoints; public bool ColdDanger, HungerDanger;
        public string ColdStage = "", HungerStage = "", TemperatureTrend = "", Factors = "";
        /// <summary>
        /// Resets only the flags; the values and strings keep what they last held.
        /// </summary>
        public void Clear() { HasData = false; ColdDanger = HungerDanger = false; }
        /// <summary>
        /// danger switches between two fixed sets, such as cold 0.78 with food 0.12, or cold 0.22
        /// with food 0.76.
        /// </summary>
        public void SetPreview(bool danger = false)
        {
            // Development preview values only; survival is not authoritative here.
            HasData = true; MockData = true; ColdExposure = danger ? .78f : .22f; FoodRemaining = danger ? .12f : .76f; ProtectionPoints = 24;
            ColdDanger = HungerDanger = danger;
            ColdStage = danger ? "Hypothermic" : "Cold"; HungerStage = danger ? "Hungry" : "Fed"; TemperatureTrend = "Cooling down";
            Factors = "Preview values only — no survival penalties.\nExample: coastal wind; 24 protection points from gear.";
        }
    }
}
