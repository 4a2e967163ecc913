/*
 * Twists each model's hips toward the direction of travel while the controls report Walk or Run.
 * Update restores the rotations written last frame, and LateUpdate re-applies the twist after
 * animation, so turning treatment off takes effect on the next frame. Bone lookup happens once, on
 * the first LateUpdate after the controls become Ready. Input is rebuilt the same way
 * TravelControls does, and strideYaw eases toward the input angle.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MeldeMex.LorbeVia.ExpansionV1
{
    /// <summary>Optional human-spine rotation for directional walking/running. The active toggle
    /// restores the model every frame so the control experiment can be compared instantly.</summary>
    [DefaultExecutionOrder(180)]
    public sealed class TravelDirectionalLocomotion : MonoBehaviour
    {
        /// <summary>
        /// Holds the local rotations from before the twist so Restore can undo exactly what was
        /// written.
        /// </summary>
        class Pose
        {
            public NewVikingSubject subject;
            public Transform hips, spine;
            public Quaternion hipsBefore, spineBefore;
            public bool applied;
        }
        public TravelControls controls;
        readonly List<Pose> poses = new List<Pose>();
        bool ready;
        /// <summary>
        /// Easing rate: at deltaTime 0.016, 1 - exp(-12 × 0.016) moves about 17.5% of the way per
        /// frame.
        /// </summary>
        public float response = 12f;
        /// <summary>
        /// When false, the target stays 0 and strideYaw eases back to zero.
        /// </summary>
        public bool treatment = true;
        /// <summary>
        /// lowerRotation and upperRotation hold the angles applied to the last processed pose, for
        /// inspection.
        /// </summary>
        public float strideYaw, lowerRotation, upperRotation;
        public Vector2 localTravel;
        Vector3 previous;

        void Update() { Restore(); }
        void OnDisable() { Restore(); }
        void Restore()
        {
            foreach (var p in poses)
                if (p.applied && p.hips && p.spine)
                {
                    p.hips.localRotation = p.hipsBefore;
                    p.spine.localRotation = p.spineBefore;
                    p.applied = false;
                }
        }
        void LateUpdate()
        {
            if (!controls || !controls.Ready) return;
            if (!ready)
            {
                foreach (NewVikingSubject s in controls.subjects)
                {
                    Transform Find(string name) => s.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
                    // Non-humanoid rigs fall back to named bones, and bone_SpineUp is used if
                    // bone_SpineLow is missing; subjects lacking either bone get no pose.
                    Transform hips = s.animator.isHuman ? s.animator.GetBoneTransform(HumanBodyBones.Hips) : Find("bone_Waist");
                    Transform spine = s.animator.isHuman ? s.animator.GetBoneTransform(HumanBodyBones.Spine) : Find("bone_SpineLow");
                    if (!spine) spine = Find("bone_SpineUp");
                    if (hips && spine) poses.Add(new Pose { subject = s, hips = hips, spine = spine });
                }
                previous = controls.Hero.position; ready = true;
            }

            Vector3 delta = controls.Hero.position - previous;
            previous = controls.Hero.position;
            // Hero velocity in local space; the Max guard avoids division by zero on a zero-length
            // frame.
            Vector3 localMotion = controls.Hero.InverseTransformDirection(delta / Mathf.Max(0.0001f, Time.deltaTime));
            localTravel = new Vector2(localMotion.x, localMotion.z);

            var f = controls.testInput ? controls.injected : (TravelHud.Typing ? new TravelControls.InputFrame() : new TravelControls.InputFrame
            {
                forward = (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0),
                turn = (Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0),
                strafe = (Input.GetKey(KeyCode.E) ? 1 : 0) - (Input.GetKey(KeyCode.Q) ? 1 : 0),
                rightMouse = controls.cameraControl.RightHeld, bothMouse = controls.cameraControl.BothHeld
            });
            Vector2 input = TravelControls.Movement(f);
            bool walking = controls.state == "Walk" || controls.state == "Run";
            float target = 0;
            // Backpedaling retains a normal spine; respond only to forward input.
            if (treatment && walking && input.sqrMagnitude > .01f && input.y >= 0)
                target = Mathf.Clamp(Mathf.Atan2(input.x, input.y) * Mathf.Rad2Deg, -90f, 90f);
            strideYaw = Mathf.LerpAngle(strideYaw, target, 1 - Mathf.Exp(-response * Time.deltaTime));
            // Leaving Walk or Run drops the twist at once rather than easing it out.
            if (!walking) strideYaw = 0;

            // Turn the hips toward the travel direction; the upper body keeps facing forward up to 65 degrees.
            foreach (Pose p in poses)
            {
                // Inactive models and near-zero yaw are skipped, so nothing is marked as applied
                // and Restore leaves them alone.
                if (!p.subject.gameObject.activeInHierarchy || Mathf.Abs(strideYaw) < .01f) continue;
                p.hipsBefore = p.hips.localRotation; p.spineBefore = p.spine.localRotation; p.applied = true;
                Quaternion hips = p.hips.rotation, spine = p.spine.rotation;
                p.hips.rotation = Quaternion.AngleAxis(strideYaw, controls.Hero.up) * p.hips.rotation;
                // upper is the excess beyond ±65 degrees: at 90 it is 25, at 40 it is 0. It is
                // applied to the spine's pre-twist world rotation, which cancels the hips twist up
                // to that limit.
                float upper = strideYaw - Mathf.Clamp(strideYaw, -65f, 65f);
                p.spine.rotation = Quaternion.AngleAxis(upper, controls.Hero.up) * spine;
                lowerRotation = Quaternion.Angle(hips, p.hips.rotation);
                upperRotation = Quaternion.Angle(spine, p.spine.rotation);
            }
        }
    }
}
