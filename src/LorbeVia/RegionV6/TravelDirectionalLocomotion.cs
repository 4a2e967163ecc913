/*
 * Turns each tracked character's hips toward the direction of travel during the Walk and Run
 * states, while the upper body keeps facing forward. Each LateUpdate turns the steering input into
 * a smoothed yaw angle, rotates every tracked rig's hips by that angle, and resets the spine so
 * that only the part beyond 65 degrees reaches it. The rotations it writes are saved first and put
 * back in the next Update or on disable, so the offsets never pile up across frames. Rigs are
 * looked up once, the first time the controls report ready.
 */
using System.Linq;
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV6
{
    [DefaultExecutionOrder(180)]
    public sealed class TravelDirectionalLocomotion : MonoBehaviour
    {
        public TravelControls controls;
        /// <summary>
        /// strideYaw is the smoothed hips yaw in degrees; lowerRotation and upperRotation hold how
        /// far the hips and spine moved for the last pose handled this frame.
        /// </summary>
        public float response = 12f, strideYaw, lowerRotation, upperRotation;
        public bool treatment = true;
        /// <summary>
        /// Hero velocity in its own space, x sideways and y forward, in units per second.
        /// </summary>
        public Vector2 localTravel;
        private readonly System.Collections.Generic.List<Pose> poses = new System.Collections.Generic.List<Pose>();
        private Vector3 previous;
        private bool ready;

        /// <summary>
        /// hipsBefore and spineBefore are the local rotations captured just before the offset;
        /// applied marks that they still need restoring.
        /// </summary>
        private class Pose { public NewVikingSubject subject; public Transform hips, spine; public Quaternion hipsBefore, spineBefore; public bool applied; }

        private void Update() { Restore(); }
        private void OnDisable() { Restore(); }
        /// <summary>
        /// Only poses marked applied are reset, and the flag is cleared, so a second call in a row
        /// does nothing.
        /// </summary>
        private void Restore()
        {
            foreach (var pose in poses)
                if (pose.applied && pose.hips && pose.spine) {
                    pose.hips.localRotation = pose.hipsBefore;
                    pose.spine.localRotation = pose.spineBefore;
                    pose.applied = false;
                }
        }

        private void LateUpdate()
        {
            if (!controls || !controls.Ready) return;
            if (!ready) {
                foreach (var subject in controls.subjects) {
                    // Searches every descendant, inactive ones included, and takes the first
                    // transform with exactly that name.
                    Transform Find(string name) { return subject.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name); }
                    Transform hips = subject.animator.isHuman ? subject.animator.GetBoneTransform(HumanBodyBones.Hips) : Find("bone_Waist");
                    Transform spine = subject.animator.isHuman ? subject.animator.GetBoneTransform(HumanBodyBones.Spine) : Find("bone_SpineLow");
                    // Also covers a humanoid rig whose Spine bone is not mapped.
                    if (!spine) spine = Find("bone_SpineUp");
                    // Subjects missing either bone are left out and are never rotated.
                    if (hips && spine) poses.Add(new Pose { subject = subject, hips = hips, spine = spine });
                }
                previous = controls.Hero.position; ready = true;
            }
            var delta = controls.Hero.position - previous; previous = controls.Hero.position;
            // The floor on the divisor keeps a zero delta time from dividing by zero.
            var local = controls.Hero.InverseTransformDirection(delta / Mathf.Max(0.0001f, Time.deltaTime));
            localTravel = new Vector2(local.x, local.z);
            // Injected test input wins; while the HUD reports typing, a blank frame stops typed
            // letters from steering.
            var input = controls.testInput ? controls.injected :
                        TravelHud.Typing ? new TravelControls.InputFrame() :
                        new TravelControls.InputFrame {
                            forward = (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0),
                            turn = (Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0),
                            strafe = (Input.GetKey(KeyCode.E) ? 1 : 0) - (Input.GetKey(KeyCode.Q) ? 1 : 0),
                            rightMouse = controls.cameraControl.RightHeld, bothMouse = controls.cameraControl.BothHeld
                        };
            var move = TravelControls.Movement(input);
            var pedestrian = controls.state == "Walk" || controls.state == "Run";
            float target = 0f;
            // Backward movement and idle leave the target at zero. Example: move (1, 1) gives 45
            // degrees and pure sideways (1, 0) gives 90.
            if (treatment && pedestrian && move.sqrMagnitude > 0.01f && move.y >= 0f) target = Mathf.Clamp(Mathf.Atan2(move.x, move.y) * Mathf.Rad2Deg, -90f, 90f);
            // Frame-rate independent easing: with response 12 at 60 fps, 1 - exp(-0.2) ≈ 0.18, so
            // about 18% of the gap closes each frame.
            strideYaw = Mathf.LerpAngle(strideYaw, target, 1 - Mathf.Exp(-response * Time.deltaTime));
            // Outside Walk and Run the yaw snaps to zero instead of easing out.
            if (!pedestrian) strideYaw = 0;
            foreach (var pose in poses) {
                // Skipped poses are not marked applied, so Restore leaves them alone.
                if (!pose.subject.gameObject.activeInHierarchy || Mathf.Abs(strideYaw) < 0.01f) continue;
                pose.hipsBefore = pose.hips.localRotation;
                pose.spineBefore = pose.spine.localRotation;
                pose.applied = true;
                var lowerBefore = pose.hips.rotation; var upperBefore = pose.spine.rotation;
                pose.hips.rotation = Quaternion.AngleAxis(strideYaw, controls.Hero.up) * pose.hips.rotation;
                // Example: a yaw of 80 gives a remainder of 15; any yaw within ±65 gives 0.
                float remainder = strideYaw - Mathf.Clamp(strideYaw, -65f, 65f);
                // Built from the spine's world rotation taken before the hips moved, so the spine
                // keeps its old facing plus only the remainder.
                pose.spine.rotation = Quaternion.AngleAxis(remainder, controls.Hero.up) * upperBefore;
                lowerRotation = Quaternion.Angle(lowerBefore, pose.hips.rotation);
                upperRotation = Quaternion.Angle(upperBefore, pose.spine.rotation);
            }
        }
    }
}
