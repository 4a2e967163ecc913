/*
 * Draws small map and status icons as flat Unity UI meshes and poses a seated rider rig each
 * frame. Each graphic rebuilds its mesh in OnPopulateMesh from fixed outlines given as fractions
 * of its RectTransform size, so the shapes stretch with the rect. TravelRiderPose takes over an
 * avatar's animator and looks up its bones once in Initialize. Each LateUpdate it then moves the
 * body onto a seat and bends the legs, and when rowing the arms, through the two-bone Solve.
 * TravelSurvivalReadout holds survival values plus flags for whether they are set and whether they
 * are example data.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MeldeMex.LorbeVia.RegionV2
{
    public sealed class TravelSkiffMarker : MaskableGraphic
    {
        /// <summary>
        /// Vertices 0–3 form the hull as two triangles and 4–6 a single sail triangle; coordinates
        /// are scaled around the local origin, so the shape is centred on the rect only when the
        /// pivot is centred.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            Rect r = rectTransform.rect;
            Vector2[] p = {
                new Vector2(-.48f,-.08f), new Vector2(-.28f,-.35f),
                new Vector2(.28f,-.35f), new Vector2(.48f,-.08f),
                new Vector2(-.05f,-.05f), new Vector2(-.05f,.46f),
                new Vector2(.34f,.04f)
            };
            // UVs are all zero, so the shape shows only the graphic's colour.
            foreach (Vector2 u in p) v.AddVert(new Vector3(u.x * r.width, u.y * r.height), color, Vector2.zero);
            v.AddTriangle(0, 1, 2);
            v.AddTriangle(0, 2, 3);
            v.AddTriangle(4, 5, 6);
        }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelMapPointer : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            Rect r = rectTransform.rect;
            Vector2[] p = {
                new Vector2(0f, .5f),
                new Vector2(-.38f, -.42f),
                new Vector2(0f, -.2f),
                new Vector2(.38f, -.42f)
            };
            // The inner point (0, -.2) sits above the two rear corners, so the two triangles
            // sharing edge 0–2 give an arrowhead with a notched base.
            for (int i = 0; i < 4; i++)
                v.AddVert(new Vector3(p[i].x * r.width, p[i].y * r.height),
                    color, Vector2.zero);
            v.AddTriangle(0, 1, 2);
            v.AddTriangle(0, 2, 3);
        }
    }

    /// <summary>
    /// LateUpdate already follows the Animator update, and the order of 230 places it after scripts
    /// with lower order values, so these bone edits override the animated pose for the frame.
    /// </summary>
    [DefaultExecutionOrder(230)]
    public sealed class TravelRiderPose : MonoBehaviour
    {
        public NewVikingSubject subject;
        public Transform seat, leftGrip, rightGrip, heading;
        public bool rowing;
        /// <summary>
        /// Yaw offset in degrees, added to the heading's or the seat's yaw.
        /// </summary>
        public float facing;
        /// <summary>
        /// Distance left between each hand's contact point and its grip after solving; only written
        /// while rowing with that grip and hand present, and otherwise it keeps its last value.
        /// </summary>
        public float leftError, rightError;
        Transform hips, chest, spine;
        Transform[] arms, elbows, hands, thighs, knees, feet;

        /// <summary>
        /// Turning off root motion leaves LateUpdate as the only thing that moves the root, and
        /// AlwaysAnimate keeps the Ride pose updating while off-screen; a missing bone is left
        /// null.
        /// </summary>
        public void Initialize(NewVikingSubject s,
            RuntimeAnimatorController controller)
        {
            subject = s;
            TwoHandSwordFit fit =
                s.GetComponent<TwoHandSwordFit>();
            if (fit) fit.enabled = false;
            s.animator.runtimeAnimatorController = controller;
            s.state = "Ride";
            s.animator.Play("Ride", 0, 0);
            s.animator.applyRootMotion = false;
            s.animator.cullingMode =
                AnimatorCullingMode.AlwaysAnimate;
            // Scans the whole hierarchy, including inactive children, on every call and returns
            // the first name match, or null if there is none.
            Transform Find(string n)
            {
                return System.Array.Find(
                    s.GetComponentsInChildren<Transform>(true),
                    t => t.name == n);
            }
            hips = Find("bone_Waist");
            chest = Find("bone_SpineUp");
            spine = Find("bone_SpineLow");
            if (!spine) spine = chest;
            arms = new[] { Find("bone_ArmL"), Find("bone_ArmR") };
            elbows = new[] {
                Find("bone_ForearmL"), Find("bone_ForearmR")
            };
            hands = new[] { Find("bone_HandL"), Find("bone_HandR") };
            thighs = new[] { Find("bone_LegL"), Find("bone_LegR") };
            knees = new[] { Find("bone_CalfL"), Find("bone_CalfR") };
            feet = new[] { Find("bone_FootL"), Find("bone_FootR") };
        }

        void LateUpdate()
        {
            // Nothing happens until Initialize has found the hips and a seat is assigned.
            if (!seat || !subject || !hips) return;
            transform.rotation = Quaternion.Euler(0f,
                (heading ? heading.eulerAngles.y :
                    seat.eulerAngles.y) + facing, 0f);
            // The root shifts by the gap between the hips and a point 0.10 above the seat, which
            // keeps the root-to-hips offset: hips at (0,1,0) and seat at (2,.5,0) move the root by
            // (2,-.4,0).
            transform.position += seat.position +
                Vector3.up * .10f - hips.position;
            if (rowing && leftGrip && rightGrip)
            {
                Vector3 centre =
                    (leftGrip.position + rightGrip.position) / 2f;
                // Lean angle whose tangent is the grips' forward distance past the hips, minus
                // 0.10, over 0.55. A centre 0.65 ahead gives 45°, which is clamped to 42°, and a
                // centre 0.10 ahead gives 0°.
                float side = Mathf.Atan2(
                    Vector3.Dot(centre - hips.position,
                    transform.forward) - .10f, .55f);
                Quaternion g = Quaternion.AngleAxis(
                    Mathf.Clamp(side * Mathf.Rad2Deg, -8f, 42f),
                    transform.right);
                // The spine's world pose is saved first and then turned by g about the hips, so it
                // ends up rotated by g exactly once, whether or not it inherits the hips'
                // rotation.
                Vector3 oldSpine = spine.position;
                Quaternion oldRotation = spine.rotation;
                hips.rotation = g * hips.rotation;
                spine.SetPositionAndRotation(hips.position +
                    g * (oldSpine - hips.position), g * oldRotation);
            }
            for (int i = 0; i < 2; i++)
            {
                // -1 mirrors every lateral offset to the left side, +1 keeps it on the right.
                float m = i == 0 ? -1f : 1f;
                // While rowing, the feet brace 0.22 out, 0.52 ahead and 0.21 below the seat;
                // otherwise they hang 0.38 out, 0.18 ahead and 0.62 down.
                Vector3 z = seat.position +
                    transform.right * (m *
                        (rowing ? .22f : .38f)) +
                    transform.forward *
                        (rowing ? .52f : .18f) +
                    Vector3.down *
                        (rowing ? .21f : .62f);
                if (thighs[i] && knees[i] && feet[i])
                    Solve(thighs[i], knees[i], feet[i], z,
                        feet[i].rotation, transform.forward);
                Transform grip = i == 0 ? leftGrip : rightGrip;
                if (rowing && grip && hands[i])
                {
                    // The contact point lies 0.035 along the hand's up axis; the goal is shifted
                    // back by that offset, so the contact point, not the wrist pivot, lands on the
                    // grip.
                    Vector3 handContact =
                        hands[i].position +
                        hands[i].up * .035f;
                    Vector3 g = grip.position - (handContact -
                        hands[i].position);
                    Solve(arms[i], elbows[i], hands[i], g,
                        hands[i].rotation, transform.forward +
                            transform.right * m * .40f);
                    // This is measured after Solve because solving moves the hand.
                    float err = Vector3.Distance(
                        hands[i].position + hands[i].up * .035f,
                        grip.position);
                    if (i == 0) leftError = err; else rightError = err;
                }
            }
            subject.RefreshPose();
        }

        /// <summary>
        /// Analytic two-bone IK based on the law of cosines. The end bone keeps the world rotation
        /// passed in, which callers read before solving.
        /// </summary>
        public static void Solve(Transform upper, Transform lower,
            Transform end, Vector3 goal, Quaternion rotation, Vector3 bend)
        {
            if (!upper || !lower || !end) return;
            Vector3 a = upper.position, b = lower.position;
            float l1 = Vector3.Distance(a, b),
                  l2 = Vector3.Distance(b, end.position);
            Vector3 d = goal - a;
            // A goal on the upper joint gives no direction to aim at, so the bones are left as
            // they are.
            if (d.sqrMagnitude < 1e-6f) return;
            // Clamping keeps the triangle solvable and never fully straight: with l1 .3 and l2
            // .25, a goal .8 away gives a reach of .548.
            float reach = Mathf.Clamp(d.magnitude,
                Mathf.Abs(l1 - l2) + .002f, l1 + l2 - .002f);
            d.Normalize();
            Vector3 axis = Vector3.ProjectOnPlane(bend, d).normalized;
            // A bend hint parallel to the limb leaves nearly nothing after projection, so the
            // upper bone's right axis is used instead.
            if (axis.sqrMagnitude < .1f)
                axis = Vector3.ProjectOnPlane(upper.right, d).normalized;
            // x is the distance along d to the point beside the elbow, and y is the elbow's offset
            // from the line; l1 .3, l2 .25 and reach .5 give x .2775 and y ≈ .114.
            float x = (l1 * l1 + reach * reach - l2 * l2) / (2f * reach);
            float y = Mathf.Sqrt(Mathf.Max(0f, l1 * l1 - x * x));
            Vector3 elbow = a + d * x + axis * y;
            upper.rotation = Quaternion.FromToRotation(b - a,
                elbow - a) * upper.rotation;
            // This reads the lower bone's position after the upper rotation, then points the end
            // at the clamped goal along d.
            lower.rotation = Quaternion.FromToRotation(
                end.position - lower.position,
                a + d * reach - lower.position) * lower.rotation;
            end.rotation = rotation;
        }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelShield : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            Vector2[] p = {
                new Vector2(-.4f, .4f), new Vector2(.4f, .4f),
                new Vector2(.35f,-.1f), new Vector2(0f,-.5f),
                new Vector2(-.35f,-.1f)
            };
            Rect r = rectTransform.rect;
            v.AddVert(Vector3.zero, color, Vector2.zero);
            foreach (Vector2 u in p)
                v.AddVert(new Vector3(u.x * r.width,
                    u.y * r.height), color, Vector2.zero);
            // Fan from the centre vertex 0; the modulo wraps the last triangle back to vertex 1,
            // so i = 4 gives (0, 5, 1).
            for (int i = 0; i < 5; i++) v.AddTriangle(0, i + 1,
                (i + 1) % 5 + 1);
        }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TravelSurvivalGlyph : MaskableGraphic
    {
        public bool food;

        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            // Using the shorter side keeps the glyph's proportions; stroke thickness 1.5 is not
            // scaled by size, so lines stay thin at any size.
            float size = Mathf.Min(rectTransform.rect.width,
                rectTransform.rect.height);
            // Seven strokes: a pronged shape on the left and a pointed blade shape on the right.
            if (food)
            {
                Segment(new Vector2(-.20f, -.42f),
                    new Vector2(-.20f, .42f), 1.5f, v, size);
                Segment(new Vector2(-.33f, .42f),
                    new Vector2(-.33f, .16f), 1.5f, v, size);
                Segment(new Vector2(-.07f, .42f),
                    new Vector2(-.07f, .16f), 1.5f, v, size);
                Segment(new Vector2(-.33f, .16f),
                    new Vector2(-.07f, .16f), 1.5f, v, size);
                Segment(new Vector2(.25f, -.42f),
                    new Vector2(.25f, .42f), 1.5f, v, size);
                Segment(new Vector2(.25f, .42f),
                    new Vector2(.38f, 0f), 1.5f, v, size);
                Segment(new Vector2(.38f, 0f),
                    new Vector2(.25f, 0f), 1.5f, v, size);
                return;
            }
            // Otherwise, six spokes 60° apart, each with a V of two branches starting 0.26 from
            // the centre.
            for (int i = 0; i < 6; i++)
            {
                float theta = i * Mathf.PI / 3f;
                Vector2 dir = new Vector2(Mathf.Cos(theta),
                    Mathf.Sin(theta));
                Vector2 side = Vector2.Perpendicular(dir);
                Segment(Vector2.zero, dir * .44f, 1.5f, v, size);
                Segment(dir * .26f, dir * .37f + side * .12f,
                    1.5f, v, size);
                Segment(dir * .26f, dir * .37f - side * .12f,
                    1.5f, v, size);
            }
        }

        /// <summary>
        /// Builds a quad 'thickness' wide around a→b; when a equals b the direction normalizes to
        /// zero and the quad collapses to nothing.
        /// </summary>
        void Segment(Vector2 a, Vector2 b, float thickness, VertexHelper v,
            float size)
        {
            a *= size;
            b *= size;
            Vector2 offset = Vector2.Perpendicular((b - a).normalized) *
                (thickness / 2f);
            // The index is read before adding, so the triangles refer only to this segment's four
            // vertices.
            int start = v.currentVertCount;
            v.AddVert(a - offset, color, Vector2.zero);
            v.AddVert(a + offset, color, Vector2.zero);
            v.AddVert(b + offset, color, Vector2.zero);
            v.AddVert(b - offset, color, Vector2.zero);
            v.AddTriangle(start, start + 1, start + 2);
            v.AddTriangle(start, start + 2, start + 3);
        }
    }

    public sealed class TravelSurvivalReadout : MonoBehaviour
    {
        public bool HasData;
        /// <summary>Whether values are distinguishable example data rather
        /// than live village-survival readings.</summary>
        public bool MockData = true;
        [Range(0f,1f)] public float ColdExposure;
        [Range(0f,1f)] public float FoodRemaining;
        public float ProtectionPoints;
        public string ColdStage = "";
        public string HungerStage = "";
        public string TemperatureTrend = "";
        public string Factors = "";
        public bool ColdDanger, HungerDanger;

        /// <summary>
        /// Only the flags are reset; the last numbers and strings stay in place.
        /// </summary>
        public void Clear()
        {
            HasData = false;
            ColdDanger = HungerDanger = false;
        }

        /// <summary>
        /// danger switches to high exposure (.78) and low food (.12) and sets both danger flags;
        /// protection and trend stay the same in both cases.
        /// </summary>
        public void SetPreview(bool danger = false)
        {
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
