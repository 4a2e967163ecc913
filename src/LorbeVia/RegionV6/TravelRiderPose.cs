/*
 * Each LateUpdate, late in script order (230), moves a character so its hips sit on a seat and
 * turns it on yaw only. While rowing, it also leans the torso toward the oar grips. It then bends
 * the legs toward fixed foot targets and, while rowing, the arms toward the grips through Solve,
 * records how far each hand misses, and calls RefreshPose on the subject. Initialize must run
 * first to set the animator and find the bones by name.
 */
using System.Linq;
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV6
{
    /// <summary>
    /// Places and animates a production character while the skiff owns movement.
    /// It uses its simplified rig, IK for the oar hands, and forced final sampling.
    /// A small heading pivot lets underway facing follow skiff drift while rowing is active.
    /// </summary>
    [DefaultExecutionOrder(230)]
    public sealed class TravelRiderPose : MonoBehaviour
    {
        public NewVikingSubject subject;
        public Transform seat, leftGrip, rightGrip, heading;
        public bool rowing;
        public float facing, leftError, rightError;
        Transform hips, chest, spine;
        Transform[] arms, elbows, hands, thighs, knees, feet;

        /// <summary>
        /// Disables any TwoHandSwordFit, starts Ride at time 0 with root motion off and animating
        /// even when culled, then looks up bones by exact name; bones that are not found stay null.
        /// </summary>
        public void Initialize(NewVikingSubject s, RuntimeAnimatorController controller)
        {
            subject = s;
            var oldTwoHand = s.GetComponent<TwoHandSwordFit>();
            if (oldTwoHand) oldTwoHand.enabled = false;
            s.animator.runtimeAnimatorController = controller;
            s.state = "Ride"; s.animator.Play("Ride", 0, 0); s.animator.applyRootMotion = false; s.animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            Transform Find(string n) => s.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == n);
            hips = Find("bone_Waist"); chest = Find("bone_SpineUp"); spine = Find("bone_SpineLow") ?? chest;
            arms = new[] { Find("bone_ArmL"), Find("bone_ArmR") }; elbows = new[] { Find("bone_ForearmL"), Find("bone_ForearmR") }; hands = new[] { Find("bone_HandL"), Find("bone_HandR") };
            thighs = new[] { Find("bone_LegL"), Find("bone_LegR") }; knees = new[] { Find("bone_CalfL"), Find("bone_CalfR") }; feet = new[] { Find("bone_FootL"), Find("bone_FootR") };
        }

        void LateUpdate()
        {
            if (!seat || !subject || !hips) return;
            // Heading's yaw if a heading is set, else the seat's, plus facing; a seat at 90 with
            // facing 180 gives 270.
            transform.rotation = Quaternion.Euler(0, (heading ? heading.eulerAngles.y : seat.eulerAngles.y) + facing, 0);
            // Shifts the whole rider so the animated hips land 0.1 above the seat.
            transform.position += seat.position + Vector3.up * .1f - hips.position;

            if (rowing && leftGrip && rightGrip)
            {
                Vector3 mid = (leftGrip.position + rightGrip.position) * .5f;
                // Lean angle is atan((forward reach of the grip midpoint - 0.1) / 0.55), clamped
                // to -8..42; a midpoint 0.65 ahead gives 45, which is clamped to 42.
                float pitch = Mathf.Clamp(Mathf.Atan2(Vector3.Dot(mid - hips.position, transform.forward) - .1f, .55f) * Mathf.Rad2Deg, -8f, 42f);
                var offset = Quaternion.AngleAxis(pitch, transform.right);
                Vector3 spineStart = spine.position; Quaternion spineStartRotation = spine.rotation;
                hips.rotation = offset * hips.rotation;
                // Rotate the upper body around the pelvis. Rotating only the chest
                // with its old translation is what visibly separates the oar hooks.
                spine.SetPositionAndRotation(hips.position + offset * (spineStart - hips.position), offset * spineStartRotation);
            }
            for (int i = 0; i < 2; i++)
            {
                float s = i == 0 ? -1 : 1;
                // Side sign s is -1 for left and +1 for right; rowing braces the feet 0.52
                // forward, 0.21 down and 0.22 out, otherwise they hang 0.62 down, 0.18 forward and
                // 0.38 out.
                Vector3 foot = seat.position + transform.right * (s * (rowing ? .22f : .38f)) + transform.forward * (rowing ? .52f : .18f) + Vector3.down * (rowing ? .21f : .62f);
                if (thighs[i] && knees[i] && feet[i]) Solve(thighs[i], knees[i], feet[i], foot, feet[i].rotation, transform.forward);
                Transform grip = i == 0 ? leftGrip : rightGrip;
                if (rowing && grip && hands[i])
                {
                    Vector3 handOrigin = hands[i].position + hands[i].up * .035f;
                    // The grip point sits 0.035 along the hand's up axis, so the wrist goal is
                    // pulled back by that offset.
                    Vector3 handGoal = grip.position - (handOrigin - hands[i].position);
                    Solve(arms[i], elbows[i], hands[i], handGoal, hands[i].rotation, transform.forward + transform.right * s * .4f);
                    // Non-zero when Solve had to clamp the reach, for example when a grip is out
                    // of arm's length.
                    float residual = Vector3.Distance(hands[i].position + hands[i].up * .035f, grip.position);
                    if (i == 0) leftError = residual; else rightError = residual;
                }
            }
            subject.RefreshPose();
        }

        // Two-bone solve by the law of cosines in the plane of the bend hint,
        // falling back to the upper bone's right axis when the hint is degenerate.
        public static void Solve(Transform upper, Transform lower, Transform end, Vector3 goal, Quaternion rotation, Vector3 bend)
        {
            if (!upper || !lower || !end) return;
            Vector3 a = upper.position, b = lower.position;
            float l1 = Vector3.Distance(a, b), l2 = Vector3.Distance(b, end.position);
            Vector3 toGoal = goal - a; if (toGoal.sqrMagnitude < .000001f) return;
            // Keeps reach 0.002 inside the possible range so the triangle exists; with l1 = 0.3
            // and l2 = 0.25, d is held to 0.052..0.548.
            float d = Mathf.Clamp(toGoal.magnitude, Mathf.Abs(l1 - l2) + .002f, l1 + l2 - .002f);
            Vector3 axis = toGoal.normalized;
            Vector3 plane = Vector3.ProjectOnPlane(bend, axis).normalized;
            if (plane.sqrMagnitude < .1f) plane = Vector3.ProjectOnPlane(upper.right, axis).normalized;
            // With l1 = l2 = 0.3 and d = 0.4, along is 0.2 and lift is sqrt(0.09 - 0.04), about
            // 0.224.
            float along = (l1 * l1 + d * d - l2 * l2) / (2 * d);
            float lift = Mathf.Sqrt(Mathf.Max(0, l1 * l1 - along * along));
            Vector3 joint = a + axis * along + plane * lift;
            // Upper turns first, so lower.position below is already at the new joint when the
            // lower bone is aimed at a + axis * d.
            upper.rotation = Quaternion.FromToRotation(b - a, joint - a) * upper.rotation;
            lower.rotation = Quaternion.FromToRotation(end.position - lower.position, a + axis * d - lower.position) * lower.rotation;
            end.rotation = rotation;
        }
    }
}
