/*
 * Keeps a character's hands on a two-handed weapon. Update swaps the animator controller when
 * weaponEquipped changes and resumes the same state at the same normalized time. In LateUpdate,
 * Apply moves the right arm by a chest-space offset with two-bone IK, then derives the weapon pose
 * from that hand. It places the left hand a fixed spacing down the weapon's up axis and can then
 * curl finger bones around the shaft. Both hands' contact errors are recorded for inspection.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MeldeMex.LorbeVia {
    /// <summary>
    /// Order 190 runs this after default-order scripts, so the fit overrides the already animated
    /// pose.
    /// </summary>
    [DefaultExecutionOrder(190)]
    public sealed class TwoHandSwordFit : MonoBehaviour {
        public NewVikingSubject subject;
        public RuntimeAnimatorController armedController;
        public RuntimeAnimatorController unarmedController;
        public Transform chest, rightArm, rightElbow, rightHand, leftArm, leftElbow, leftHand;
        public Quaternion rightWristCorrection = Quaternion.identity;
        public float handSpacing = 0.145f;
        public Vector3 rightShiftChest;
        public Vector3 leftPalm;
        public Quaternion leftHandFromWeapon;
        public bool closeFingers;
        public bool applyFit = true;
        /// <summary>
        /// These are world-space gaps between each hand's achieved and intended contact, updated on
        /// every Apply that runs.
        /// </summary>
        public float leftContactError, rightContactError;
        /// <summary>
        /// The finger list is built on the first curl and then reused.
        /// </summary>
        private List<(Transform knuckle, Transform tip)> fingers;
        void Update() {
            var controller = subject.appearance.weaponEquipped ? armedController : unarmedController;
            if (controller && subject.animator.runtimeAnimatorController != controller) {
                // Assigning a controller restarts it, so the current normalized time is read first
                // and replayed with subject.state.
                var timeNormalized = subject.animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
                subject.animator.runtimeAnimatorController = controller;
                subject.animator.Play(subject.state, 0, timeNormalized);
            }
        }
        void LateUpdate() => Apply();
        public bool Active => applyFit && subject.appearance.weaponEquipped && subject.state != "Swim" && subject.state != "SwimIdle" && subject.state != "Death";

        public void Apply() {
            if (!Active) return;
            // The wrist rotation is taken from the animated hand before Solve moves the arm.
            var wrist = rightHand.rotation * rightWristCorrection;
            var rightGoal = rightHand.position + chest.TransformVector(rightShiftChest);
            Solve(rightArm, rightElbow, rightHand, rightGoal, wrist);
            // The weapon pose is read after the right arm is solved, so the left hand follows the
            // corrected right hand.
            var weaponRotation = rightHand.rotation * subject.weaponRotation;
            var weaponCenter = rightHand.TransformPoint(subject.weaponOffset);
            var leftRotation = weaponRotation * leftHandFromWeapon;
            // The left grip center sits handSpacing below the weapon center along the weapon's up
            // axis, 0.145 by default.
            var leftCenter = weaponCenter - weaponRotation * Vector3.up * handSpacing;
            // Subtracting the scaled palm offset puts the palm, not the wrist pivot, on the grip
            // center.
            var leftGoal = leftCenter - leftRotation * Vector3.Scale(leftPalm, leftHand.lossyScale);
            Solve(leftArm, leftElbow, leftHand, leftGoal, leftRotation);
            leftContactError = Vector3.Distance(leftHand.TransformPoint(leftPalm), leftCenter);
            // Errors grow when a goal is out of reach and Solve clamps the reach.
            rightContactError = Vector3.Distance(rightHand.position, rightGoal);
            if (closeFingers) CurlHands(weaponCenter, weaponRotation * Vector3.up);
        }

        void CurlHands(Vector3 origin, Vector3 shaft) {
            if (fingers == null) {
                fingers = new List<(Transform, Transform)>();
                // Bones are looked up by name, and duplicate names keep the first transform found.
                var transforms = GetComponentsInChildren<Transform>().GroupBy(t => t.name).ToDictionary(g => g.Key, g => g.First());
                foreach (var side in new[] { "L", "R" })
                foreach (var digit in new[] { "index", "middle", "ring", "pinky" }) {
                    var name = digit == "ring" ? "bone_RingFinger" + side : digit + ".01." + side;
                    var tipName = digit == "ring" ? "bone_RingFingerTip" + side : digit + ".02." + side;
                    // A finger missing either bone is skipped.
                    if (transforms.TryGetValue(name, out var knuckle) && transforms.TryGetValue(tipName, out var tip)) fingers.Add((knuckle, tip));
                }
            }
            foreach (var (knuckle, tip) in fingers) {
                // Axis is the knuckle's projection onto the shaft line, and radial points from the
                // shaft out to the knuckle.
                var axis = origin + shaft * Vector3.Dot(knuckle.position - origin, shaft);
                var radial = Vector3.ProjectOnPlane(knuckle.position - axis, shaft).normalized;
                var around = Vector3.Cross(shaft, radial).normalized;
                // The curl direction is flipped so it sweeps toward the side where the tip already
                // lies.
                if (Vector3.Dot(around, tip.position - knuckle.position) < 0f) around = -around;
                const float radius = 0.023f;
                var oldKnuckle = knuckle.position;
                // The knuckle is aimed at a point 1.55 rad around the shaft at radius 0.023, and
                // the tip at 2.85 rad, wrapping the finger around the grip.
                var curledKnuckle = axis + radius * (radial * Mathf.Cos(1.55f) + around * Mathf.Sin(1.55f));
                knuckle.rotation = Quaternion.FromToRotation(tip.position - oldKnuckle, curledKnuckle - oldKnuckle) * knuckle.rotation;
                var curledTip = axis + radius * (radial * Mathf.Cos(2.85f) + around * Mathf.Sin(2.85f));
                // The tip bone treats its up axis as its length direction.
                tip.rotation = Quaternion.FromToRotation(tip.up, curledTip - tip.position) * tip.rotation;
            }
        }

        /// <summary>
        /// This two-bone IK finds the elbow with the law of cosines in the plane of the current
        /// bend, then sets the hand rotation.
        /// </summary>
        static void Solve(Transform upper, Transform lower, Transform hand, Vector3 goal, Quaternion rotation) {
            var a = upper.position;
            var b = lower.position;
            var c = hand.position;
            var ab = Vector3.Distance(a, b);
            var bc = Vector3.Distance(b, c);
            var axis = goal - a;
            // Clamping keeps a valid triangle. With ab 0.3 and bc 0.25, a goal 0.7 away gives d
            // 0.549, so the hand stops short.
            var d = Mathf.Clamp(axis.magnitude, Mathf.Abs(ab - bc) + 0.001f, ab + bc - 0.001f);
            axis.Normalize();
            var baseHint = Vector3.ProjectOnPlane(b - a, axis).normalized;
            // If the elbow is nearly on the shoulder-goal line, the upper bone's forward axis
            // picks the bend plane instead.
            if (baseHint.sqrMagnitude < 0.5f) baseHint = Vector3.ProjectOnPlane(upper.forward, axis).normalized;
            // With ab 0.3, bc 0.25 and d 0.5, alongAxis is 0.2775 and height is about 0.114.
            var alongAxis = (ab * ab + d * d - bc * bc) / (2f * d);
            var height = Mathf.Sqrt(Mathf.Max(0f, ab * ab - alongAxis * alongAxis));
            var targetB = a + axis * alongAxis + baseHint * height;
            var targetC = a + axis * d;
            upper.rotation = Quaternion.FromToRotation(b - a, targetB - a) * upper.rotation;
            // The upper bone is rotated first, so this uses the moved elbow and hand positions.
            lower.rotation = Quaternion.FromToRotation(hand.position - lower.position, targetC - lower.position) * lower.rotation;
            hand.rotation = rotation;
        }
    }
}
