/*
 * Fits a character playing a "Ride" animation onto a seat each frame. Initialize sets up the
 * animator and caches bones by name, and LateUpdate exits until then because hips stays null. Each
 * LateUpdate yaws the body to the heading and moves it onto the seat. It then places the feet with
 * the two-bone Solve. When rowing, it first leans the hips toward the grips, then pulls both hands
 * onto them and records how far each still misses.
 */
using System.Linq;
using UnityEngine;

namespace MeldeMex.LorbeVia
{
    /// <summary>
    /// Order 230 runs this LateUpdate after the Animator has written the frame's pose and after
    /// LateUpdates with lower order values.
    /// </summary>
    [DefaultExecutionOrder(230)]
    public sealed class TravelRiderPose : MonoBehaviour
    {
        public NewVikingSubject subject;
        public Transform seat, leftGrip, rightGrip, heading;
        public bool rowing;
        public float facing, leftError, rightError;
        Transform hips, chest;
        Transform[] arms, elbows, hands, thighs, knees, feet;

        public void Initialize(NewVikingSubject s, RuntimeAnimatorController controller)
        {
            subject = s; var old = s.GetComponent<TwoHandSwordFit>(); if (old) old.enabled = false;
            s.animator.runtimeAnimatorController = controller; s.state = "Ride"; s.animator.Play("Ride", 0, 0); s.animator.applyRootMotion = false; s.animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            Transform Find(string n) { return s.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == n); }
            hips = Find("bone_Waist"); chest = Find("bone_SpineUp");
            arms = new[] { Find("bone_ArmL"), Find("bone_ArmR") }; elbows = new[] { Find("bone_ForearmL"), Find("bone_ForearmR") }; hands = new[] { Find("bone_HandL"), Find("bone_HandR") };
            thighs = new[] { Find("bone_LegL"), Find("bone_LegR") }; knees = new[] { Find("bone_CalfL"), Find("bone_CalfR") }; feet = new[] { Find("bone_FootL"), Find("bone_FootR") };
        }

        void LateUpdate()
        {
            if (!seat || !subject || !hips) return;
            transform.rotation = Quaternion.Euler(0, (heading ? heading.eulerAngles.y : seat.eulerAngles.y) + facing, 0);
            transform.position += (seat.position + Vector3.up * .10f) - hips.position;
            // The lean angle is the atan of (forward distance from hips to grip midpoint minus
            // 0.1) over 0.55, clamped to -8..42 degrees. A midpoint 0.65 ahead gives 45, clamped
            // to 42, and one 0.1 ahead gives 0.
            if (rowing && leftGrip && rightGrip) hips.rotation = Quaternion.AngleAxis(Mathf.Clamp(Mathf.Atan2(Vector3.Dot((leftGrip.position + rightGrip.position) * .5f - hips.position, transform.forward) - .1f, .55f) * Mathf.Rad2Deg, -8, 42), transform.right) * hips.rotation;
            for (int i = 0; i < 2; i++)
            {
                float side = i == 0 ? -1 : 1;
                var foot = seat.position + transform.right * side * (rowing ? .22f : .38f) + transform.forward * (rowing ? .52f : .18f) + Vector3.down * (rowing ? .21f : .62f);
                if (thighs[i] && knees[i] && feet[i]) Solve(thighs[i], knees[i], feet[i], foot, feet[i].rotation, transform.forward);
                var grip = i == 0 ? leftGrip : rightGrip;
                if (rowing && grip && hands[i])
                {
                    // Aims a point 0.035 up the hand rather than the hand bone. Because Solve
                    // restores the hand's rotation, offsetting the goal this way lands that point
                    // on the grip.
                    var wrist = hands[i].position + hands[i].up * 0.035f; var hand = grip.position - (wrist - hands[i].position);
                    Solve(arms[i], elbows[i], hands[i], hand, hands[i].rotation, transform.forward + transform.right * side * .4f);
                    float e = Vector3.Distance(hands[i].position + hands[i].up * .035f, grip.position); if (i == 0) leftError = e; else rightError = e;
                }
            }
            subject.RefreshPose();
        }

        public static void Solve(Transform upper, Transform lower, Transform end, Vector3 goal, Quaternion rotation, Vector3 bend)
        {
            if (!upper || !lower || !end) return; var a = upper.position; var b = lower.position;
            float l1 = Vector3.Distance(a, b), l2 = Vector3.Distance(b, end.position); var dir = goal - a; if (dir.sqrMagnitude < 1e-6f) return;
            // Keeps dist strictly inside the triangle inequality so a middle-joint position
            // exists; goals too far or too close are pulled into reach.
            float dist = Mathf.Clamp(dir.magnitude, Mathf.Abs(l1 - l2) + .002f, l1 + l2 - .002f); dir.Normalize();
            var side = Vector3.ProjectOnPlane(bend, dir).normalized; if (side.sqrMagnitude < .1f) side = Vector3.ProjectOnPlane(upper.right, dir).normalized;
            // Law of cosines: x is how far along dir the middle joint sits and y its offset toward
            // side. For example, l1 = l2 = 0.3 and dist 0.3 give x 0.15 and y about 0.26.
            float x = (l1 * l1 + dist * dist - l2 * l2) / (2f * dist), y = Mathf.Sqrt(Mathf.Max(0, l1 * l1 - x * x)); var elbow = a + dir * x + side * y;
            upper.rotation = Quaternion.FromToRotation(b - a, elbow - a) * upper.rotation; lower.rotation = Quaternion.FromToRotation(end.position - lower.position, a + dir * dist - lower.position) * lower.rotation; end.rotation = rotation;
        }
    }
}
