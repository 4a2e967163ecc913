/*
 * Seats a character on a moving seat each frame, after animation has run. It turns the body to a
 * heading, shifts it so the hips sit just above the seat, and, when rowing, leans the torso toward
 * the oar grips. Initialize must run first: it forces the Ride animation and caches bones by name.
 * LateUpdate then places the feet and the rowing hands with Solve, stores how far each hand misses
 * its grip, and calls RefreshPose on the subject.
 */
using System.Linq;
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV1
{
    [DefaultExecutionOrder(230)]
    public sealed class TravelRiderPose : MonoBehaviour
    {
        public NewVikingSubject subject;
        public Transform seat, leftGrip, rightGrip, heading;
        public bool rowing;
        public float facing, leftError, rightError;
        Transform hips, chest, spine;
        Transform[] arms, elbows, hands, thighs, knees, feet;
        public void Initialize(NewVikingSubject s, RuntimeAnimatorController controller)
        {
            // Searches every child, including inactive ones, on each call; the first exact name
            // match wins, otherwise null.
            Transform Find(string n) => s.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == n);
            subject = s;
            var fit = s.GetComponent<TwoHandSwordFit>(); if (fit) fit.enabled = false;
            // AlwaysAnimate keeps the pose updating off screen; root motion is off because the
            // position comes from the seat.
            s.animator.runtimeAnimatorController = controller; s.state = "Ride"; s.animator.Play("Ride", 0, 0); s.animator.applyRootMotion = false; s.animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // When there is no lower spine bone, the upper one is used for the lean.
            hips = Find("bone_Waist"); chest = Find("bone_SpineUp"); spine = Find("bone_SpineLow") ?? chest;
            arms = new[] { Find("bone_ArmL"), Find("bone_ArmR") }; elbows = new[] { Find("bone_ForearmL"), Find("bone_ForearmR") }; hands = new[] { Find("bone_HandL"), Find("bone_HandR") };
            thighs = new[] { Find("bone_LegL"), Find("bone_LegR") }; knees = new[] { Find("bone_CalfL"), Find("bone_CalfR") }; feet = new[] { Find("bone_FootL"), Find("bone_FootR") };
        }
        void LateUpdate()
        {
            if (!seat || !subject || !hips) return;
            transform.rotation = Quaternion.Euler(0, (heading ? heading.eulerAngles.y : seat.eulerAngles.y) + facing, 0);
            // Adds the offset rather than assigning it, so the hips end 0.1 above the seat
            // wherever the root started.
            transform.position += seat.position + Vector3.up * .1f - hips.position;
            if (rowing && leftGrip && rightGrip)
            {
                var grip = (leftGrip.position + rightGrip.position) * .5f;
                // Lean grows with how far ahead of the hips the grip midpoint lies, less 0.1, over
                // a 0.55 lever; at 0.65 ahead this gives 45°, clamped to 42.
                float angle = Mathf.Clamp(Mathf.Atan2(Vector3.Dot(grip - hips.position, transform.forward) - .1f, .55f) * Mathf.Rad2Deg, -8, 42);
                var drive = Quaternion.AngleAxis(angle, transform.right);
                var oldChest = spine.position; var oldRotation = spine.rotation;
                hips.rotation = drive * hips.rotation;
                // The spine is rotated about the hips, keeping its offset, so the chest follows
                // the lean.
                spine.SetPositionAndRotation(hips.position + drive * (oldChest - hips.position), drive * oldRotation);
            }
            for (int i = 0; i < 2; i++)
            {
                float s = i == 0 ? -1 : 1;
                // Rowing brings the feet closer together, further forward and higher, as if
                // braced.
                Vector3 foot = seat.position + transform.right * s * (rowing ? .22f : .38f) + transform.forward * (rowing ? .52f : .18f) + Vector3.down * (rowing ? .21f : .62f);
                if (thighs[i] && knees[i] && feet[i]) Solve(thighs[i], knees[i], feet[i], foot, feet[i].rotation, transform.forward);
                Transform grip = i == 0 ? leftGrip : rightGrip;
                if (rowing && grip && hands[i])
                {
                    var anchor = hands[i].position + hands[i].up * .035f;
                    // Shifts the goal back by the palm offset, so that point rather than the wrist
                    // lands on the grip.
                    var target = grip.position - (anchor - hands[i].position);
                    Solve(arms[i], elbows[i], hands[i], target, hands[i].rotation, transform.forward + transform.right * s * .4f);
                    // Measured after solving, so it shows the gap left when the arm can't reach.
                    float error = Vector3.Distance(hands[i].position + hands[i].up * .035f, grip.position);
                    if (i == 0) leftError = error; else rightError = error;
                }
            }
            subject.RefreshPose();
        }
        /// <summary>
        /// Two-bone IK: a is how far along the root-to-goal line the elbow projects, h is its
        /// height off that line toward the bend, found from both bone lengths.
        /// </summary>
        public static void Solve(Transform upper, Transform lower, Transform end, Vector3 goal, Quaternion rotation, Vector3 bend)
        {
            if (!upper || !lower || !end) return;
            var root = upper.position; var elbow = lower.position;
            float L1 = Vector3.Distance(root, elbow), L2 = Vector3.Distance(elbow, end.position);
            var direction = goal - root; if (direction.sqrMagnitude < .000001f) return;
            // Keeps the triangle valid: with bones 0.3 and 0.3, a goal at 0.7 becomes 0.598.
            float d = Mathf.Clamp(direction.magnitude, Mathf.Abs(L1 - L2) + .002f, L1 + L2 - .002f);
            direction.Normalize();
            var bendDirection = Vector3.ProjectOnPlane(bend, direction).normalized;
            // Falls back to the upper bone's right axis when the bend hint is almost parallel to
            // the reach.
            if (bendDirection.sqrMagnitude < .1f) bendDirection = Vector3.ProjectOnPlane(upper.right, direction).normalized;
            float a = (L1 * L1 + d * d - L2 * L2) / (2 * d), h = Mathf.Sqrt(Mathf.Max(0, L1 * L1 - a * a));
            Vector3 target = root + direction * a + bendDirection * h;
            upper.rotation = Quaternion.FromToRotation(elbow - root, target - root) * upper.rotation;
            // Aims the lower bone at the clamped goal, so out-of-range goals are reached toward
            // but not beyond.
            lower.rotation = Quaternion.FromToRotation(end.position - lower.position, root + direction * d - lower.position) * lower.rotation;
            end.rotation = rotation;
        }
    }
}
