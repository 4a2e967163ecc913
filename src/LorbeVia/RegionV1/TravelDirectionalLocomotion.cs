/*
 * Turns each subject's hips toward the hero's direction of travel after animation, and
 * counter-rotates the spine so the torso keeps facing forward. LateUpdate, at order 180, records
 * the animated local rotations of hips and spine before changing them. Update and OnDisable put
 * those rotations back, so the next Animator pass starts from the animated pose instead of
 * stacking yaw on yaw. Bones are looked up once, on the first frame the controls report Ready.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV1
{
    // Quadril segue a direção do deslocamento e o tronco compensa. A pose é restaurada antes do Animator.
    [DefaultExecutionOrder(180)]
    public sealed class TravelDirectionalLocomotion : MonoBehaviour
    {
        public TravelControls controls;
        /// <summary>
        /// strideYaw is the smoothed hip yaw in degrees. lowerRotation and upperRotation are
        /// overwritten for each pose, so they hold the angles of the last pose processed.
        /// </summary>
        public float response = 12, strideYaw, lowerRotation, upperRotation;
        public bool treatment = true;
        public Vector2 localTravel;
        readonly List<Pose> poses = new();
        Vector3 previous;
        bool ready;

        void Update() => Restore();
        void OnDisable() => Restore();
        void Restore()
        {
            // Only poses flagged as applied are reset, so a frame that added no yaw leaves the
            // bones untouched.
            foreach (var p in poses)
                if (p.applied && p.hips && p.spine)
                {
                    p.hips.localRotation = p.hipsBefore;
                    p.spine.localRotation = p.spineBefore;
                    p.applied = false;
                }
        }

        static int Dir(KeyCode plus, KeyCode minus) => (Input.GetKey(plus) ? 1 : 0) - (Input.GetKey(minus) ? 1 : 0);

        void LateUpdate()
        {
            if (!controls || !controls.Ready) return;
            if (!ready)
            {
                foreach (var s in controls.subjects)
                {
                    Transform Find(string name) => s.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
                    // Humanoid rigs use the Animator bone map and other rigs fall back to named
                    // transforms. A subject still missing either bone gets no pose.
                    var hips = s.animator.isHuman ? s.animator.GetBoneTransform(HumanBodyBones.Hips) : Find("bone_Waist");
                    var spine = s.animator.isHuman ? s.animator.GetBoneTransform(HumanBodyBones.Spine) : Find("bone_SpineLow");
                    if (!spine) spine = Find("bone_SpineUp");
                    if (hips && spine) poses.Add(new Pose { subject = s, hips = hips, spine = spine });
                }
                // Seeding previous with the current position makes the first delta zero instead of
                // a jump from the origin.
                previous = controls.Hero.position;
                ready = true;
            }
            var delta = controls.Hero.position - previous;
            previous = controls.Hero.position;
            // Dividing by at least 0.0001 s keeps a zero deltaTime from dividing by zero. Velocity
            // is converted into hero space, so x is sideways and z is forward.
            var local = controls.Hero.InverseTransformDirection(delta / Mathf.Max(.0001f, Time.deltaTime));
            localTravel = new(local.x, local.z);
            // Injected input wins under test. While the HUD is typing, an empty frame is used so
            // keystrokes do not steer.
            var input = controls.testInput ? controls.injected : TravelHud.Typing ? new TravelControls.InputFrame()
                : new TravelControls.InputFrame { forward = Dir(KeyCode.W, KeyCode.S), turn = Dir(KeyCode.D, KeyCode.A), strafe = Dir(KeyCode.E, KeyCode.Q), rightMouse = controls.cameraControl.RightHeld, bothMouse = controls.cameraControl.BothHeld };
            var movement = TravelControls.Movement(input);
            var travelling = controls.state == "Walk" || controls.state == "Run";
            var target = 0f;
            // Only forward or sideways movement sets a target. Atan2(x, y) gives 45 for movement
            // (1, 1) and 90 for a pure strafe, while backward movement leaves the target at 0.
            if (treatment && travelling && movement.sqrMagnitude > .01f && movement.y >= 0) target = Mathf.Clamp(Mathf.Atan2(movement.x, movement.y) * Mathf.Rad2Deg, -90, 90);
            // This smoothing does not depend on frame rate: with response 12 at 60 fps, each frame
            // closes about 18% of the remaining gap.
            strideYaw = Mathf.LerpAngle(strideYaw, target, 1 - Mathf.Exp(-response * Time.deltaTime));
            if (!travelling) strideYaw = 0;
            foreach (var p in poses)
            {
                // Below 0.01 degrees nothing is applied or flagged, so Restore has nothing to
                // undo.
                if (!p.subject.gameObject.activeInHierarchy || Mathf.Abs(strideYaw) < .01f) continue;
                p.hipsBefore = p.hips.localRotation;
                p.spineBefore = p.spine.localRotation;
                p.applied = true;
                var hipsBefore = p.hips.rotation;
                var upperBefore = p.spine.rotation;
                p.hips.rotation = Quaternion.AngleAxis(strideYaw, controls.Hero.up) * p.hips.rotation;
                // The spine is set from its world rotation captured before the hips turned, so up
                // to 65 degrees the torso keeps its old facing. Beyond that it turns by the
                // excess: 80 gives 15.
                var compensation = strideYaw - Mathf.Clamp(strideYaw, -65, 65);
                p.spine.rotation = Quaternion.AngleAxis(compensation, controls.Hero.up) * upperBefore;
                lowerRotation = Quaternion.Angle(hipsBefore, p.hips.rotation);
                upperRotation = Quaternion.Angle(upperBefore, p.spine.rotation);
            }
        }

        sealed class Pose
        {
            public NewVikingSubject subject;
            public Transform hips, spine;
            public Quaternion hipsBefore, spineBefore;
            public bool applied;
        }
    }
}
