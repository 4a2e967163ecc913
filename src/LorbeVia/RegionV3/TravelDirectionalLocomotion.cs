/*
 * Twists each subject's hips and, past a limit, its spine toward the direction the player is
 * moving, after the animation has posed them. The twist is undone at the start of the next frame.
 * LateUpdate finds the bones once the controls report ready. It then measures the hero's velocity
 * in the hero's own frame, reads the same movement input as the travel controls and eases
 * strideYaw toward that input's angle. Update and OnDisable write back the saved local rotations,
 * so the offsets never build up from frame to frame.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV3
{
    [DefaultExecutionOrder(180)]
    public sealed class TravelDirectionalLocomotion : MonoBehaviour
    {
        /// <summary>
        /// Rate of the exponential easing of strideYaw. At 12 and 60 fps, 1 - exp(-12/60) ≈ 0.18,
        /// so each frame closes about 18% of the remaining gap.
        /// </summary>
        public float response = 12f;
        /// <summary>
        /// When false, the target stays 0 and any twist eases back out.
        /// </summary>
        public bool treatment = true;
        public TravelControls controls;
        /// <summary>
        /// Degrees of twist. lowerRotation and upperRotation are readouts of the angles the hips
        /// and spine were actually turned by on the last twisted pose.
        /// </summary>
        public float strideYaw, lowerRotation, upperRotation;
        public Vector2 localTravel;
        /// <summary>
        /// Bone pair for one subject, plus the local rotations saved just before twisting. applied
        /// tells Restore that those values must be written back.
        /// </summary>
        private sealed class Pose
        {
            public NewVikingSubject subject;
            public Transform hips, spine;
            public Quaternion hipsBefore, spineBefore;
            public bool applied;
        }
        private readonly List<Pose> poses = new List<Pose>();
        private Vector3 previous;
        private bool ready;
        private void Update() { Restore(); }
        private void OnDisable() { Restore(); }
        /// <summary>
        /// Writes back only flagged poses whose bones still exist, then clears the flag, so a
        /// second call in the same frame does nothing.
        /// </summary>
        private void Restore()
        {
            foreach (Pose pose in poses)
                if (pose.applied && pose.hips && pose.spine)
                {
                    pose.hips.localRotation = pose.hipsBefore;
                    pose.spine.localRotation = pose.spineBefore;
                    pose.applied = false;
                }
        }
        private void LateUpdate()
        {
            if (!controls || !controls.Ready) return;
            // Bone lookup runs once. Humanoid rigs use the Avatar mapping and others look up
            // names. A subject missing either bone is left out for good.
            if (!ready)
            {
                foreach (NewVikingSubject subject in controls.subjects)
                {
                    Transform Find(string name)
                    {
                        return subject.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
                    }
                    Transform hips = subject.animator.isHuman
                        ? subject.animator.GetBoneTransform(HumanBodyBones.Hips) : Find("bone_Waist");
                    Transform spine = subject.animator.isHuman ? subject.animator.GetBoneTransform(HumanBodyBones.Spine) : Find("bone_SpineLow");
                    // This fallback also applies when a humanoid rig maps no Spine bone.
                    if (!spine) spine = Find("bone_SpineUp");
                    if (hips && spine) poses.Add(new Pose { subject = subject, hips = hips, spine = spine });
                }
                // Seeding previous here keeps the first frame from measuring a jump from the
                // origin.
                previous = controls.Hero.position;
                ready = true;
            }
            Vector3 travel = controls.Hero.position - previous;
            previous = controls.Hero.position;
            // The floor of 0.0001 guards against a zero deltaTime. Dividing by time turns the step
            // into a velocity; x is sideways and z is forward in the hero's frame.
            Vector3 local = controls.Hero.InverseTransformDirection(travel / Mathf.Max(0.0001f, Time.deltaTime));
            localTravel = new Vector2(local.x, local.z);
            // Input comes from the injected test frame, an empty frame while the HUD is taking
            // typed text, or the WASD/QE keys and mouse buttons.
            TravelControls.InputFrame input = controls.testInput ? controls.injected
                : TravelHud.Typing ? new TravelControls.InputFrame()
                : new TravelControls.InputFrame
                {
                    forward = (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0),
                    turn = (Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0),
                    strafe = (Input.GetKey(KeyCode.E) ? 1 : 0) - (Input.GetKey(KeyCode.Q) ? 1 : 0),
                    rightMouse = controls.cameraControl.RightHeld,
                    bothMouse = controls.cameraControl.BothHeld
                };
            Vector2 movement = TravelControls.Movement(input);
            bool moving = controls.state == "Walk" || controls.state == "Run";
            float target = 0;
            // A target is set only while walking or running, with input magnitude above 0.1 and no
            // backward component. Movement (1,1) gives atan2 = 45°, and pure strafe (1,0) gives
            // 90°.
            if (treatment && moving && movement.sqrMagnitude > 0.01f && movement.y >= 0)
                target = Mathf.Clamp(Mathf.Atan2(movement.x, movement.y) * Mathf.Rad2Deg, -90, 90);
            strideYaw = Mathf.LerpAngle(strideYaw, target, 1 - Mathf.Exp(-response * Time.deltaTime));
            // Stopping snaps the twist to zero at once instead of easing.
            if (!moving) strideYaw = 0;
            foreach (Pose pose in poses)
            {
                if (!pose.subject.gameObject.activeInHierarchy) continue;
                // Near-zero twists are skipped and left unflagged, so Restore leaves those bones
                // alone.
                if (Mathf.Abs(strideYaw) < 0.01f) continue;
                pose.hipsBefore = pose.hips.localRotation; pose.spineBefore = pose.spine.localRotation; pose.applied = true;
                Quaternion lower = pose.hips.rotation, upper = pose.spine.rotation;
                // Turns the hips in world space about the hero's up axis.
                pose.hips.rotation = Quaternion.AngleAxis(strideYaw, controls.Hero.up) * pose.hips.rotation;
                // excess is the part of strideYaw beyond ±65°: 80° gives 15°, and 40° gives 0°.
                // The spine is set from its world rotation captured before the hips turned, so it
                // ends up turned only by excess from where it started.
                float excess = strideYaw - Mathf.Clamp(strideYaw, -65f, 65f);
                pose.spine.rotation = Quaternion.AngleAxis(excess, controls.Hero.up) * upper;
                lowerRotation = Quaternion.Angle(lower, pose.hips.rotation);
                upperRotation = Quaternion.Angle(upper, pose.spine.rotation);
            }
        }
    }
}
