/*
 * Turns each character's hips and lower spine toward the direction the travel controls are
 * steering, for presentation only. During LateUpdate the pose is changed after animation. During
 * the next Update it is restored from stored local rotations, so a twist never builds up over
 * frames. The first ready frame gathers the hip and spine bones of every subject. Later frames
 * measure the hero's speed, read the input, smooth a yaw angle, and apply that yaw while the state
 * is Walk or Run.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV4 {
    /// <summary>Presentation-only directional spine twist. This owns no state-machine transition and no world speed.</summary>
    [DefaultExecutionOrder(180)]
    public sealed class TravelDirectionalLocomotion : MonoBehaviour {
        public TravelControls controls; public float response=12f,strideYaw,lowerRotation,upperRotation; public Vector2 localTravel; public bool treatment=true;
        readonly List<Pose> poses=new();
        Vector3 previous; bool ready;
        /// <summary>
        /// Undoing the previous frame's twist here leaves LateUpdate to apply a single fresh twist.
        /// </summary>
        void Update() { Restore(); }
        void OnDisable() { Restore(); }
        void Restore() { foreach (var p in poses) if (p.applied && p.hips && p.spine) { p.hips.localRotation=p.hipsBefore; p.spine.localRotation=p.spineBefore; p.applied=false; } }
        void LateUpdate() {
            if (!controls||!controls.Ready) return;
            if (!ready) {
                foreach (var s in controls.subjects) {
                    // Searches inactive children too and returns the first transform with an exact
                    // name match.
                    Transform Find(string name)=>s.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name==name);
                    var hips=s.animator.isHuman?s.animator.GetBoneTransform(HumanBodyBones.Hips):Find("bone_Waist");
                    var spine=s.animator.isHuman?s.animator.GetBoneTransform(HumanBodyBones.Spine):Find("bone_SpineLow");
                    // A missing low spine bone falls back to bone_SpineUp, and subjects without
                    // both bones get no pose.
                    if (!spine) spine=Find("bone_SpineUp"); if (hips&&spine) poses.Add(new Pose{subject=s,hips=hips,spine=spine});
                }
                // Starting previous at the current position makes the first measured delta zero.
                previous=controls.Hero.position; ready=true;
            }
            var delta=controls.Hero.position-previous; previous=controls.Hero.position;
            // The clamp on deltaTime keeps a zero frame time from dividing by zero. localTravel
            // keeps the sideways (x) and forward (z) speed in the hero's own frame.
            var world=delta/Mathf.Max(0.0001f,Time.deltaTime); var local=controls.Hero.InverseTransformDirection(world); localTravel=new Vector2(local.x,local.z);
            // Test runs use the injected frame. While the HUD is typing, an empty frame is used so
            // that keys do not move the character.
            var input=controls.testInput?controls.injected:(TravelHud.Typing?new TravelControls.InputFrame():new TravelControls.InputFrame{forward=(Input.GetKey(KeyCode.W)?1:0)-(Input.GetKey(KeyCode.S)?1:0),turn=(Input.GetKey(KeyCode.D)?1:0)-(Input.GetKey(KeyCode.A)?1:0),strafe=(Input.GetKey(KeyCode.E)?1:0)-(Input.GetKey(KeyCode.Q)?1:0),rightMouse=controls.cameraControl.RightHeld,bothMouse=controls.cameraControl.BothHeld});
            var movement=TravelControls.Movement(input); bool moving=controls.state=="Walk"||controls.state=="Run";
            float target=0f;
            // Target yaw is atan2(x, y) in degrees: movement (1,1) gives 45 and (1,0) gives 90,
            // clamped to ±90. Backward movement (y < 0) keeps the target at 0.
            if (treatment && moving && movement.sqrMagnitude>0.01f && movement.y >= 0f) target=Mathf.Clamp(Mathf.Atan2(movement.x,movement.y)*Mathf.Rad2Deg,-90,90);
            // The exponential lerp is frame-rate independent: at 60 fps with response 12 it closes
            // about 18% of the gap each frame.
            strideYaw=Mathf.LerpAngle(strideYaw,target,1-Mathf.Exp(-response*Time.deltaTime)); if (!moving) strideYaw=0;
            foreach (var p in poses) {
                // Skipped poses stay unmarked, so Restore leaves them alone.
                if (!p.subject.gameObject.activeInHierarchy || Mathf.Abs(strideYaw)<0.01f) continue;
                p.hipsBefore=p.hips.localRotation;p.spineBefore=p.spine.localRotation;p.applied=true;
                var beforeLower=p.hips.rotation; var beforeUpper=p.spine.rotation;
                var axis=controls.Hero.up;
                p.hips.rotation=Quaternion.AngleAxis(strideYaw,axis)*p.hips.rotation;
                // Only yaw beyond ±65 reaches the spine: 80 gives 15, and 45 gives 0.
                float upper=strideYaw-Mathf.Clamp(strideYaw,-65,65);
                // Using beforeUpper, captured before the hips turned, sets the spine's world
                // rotation to its old one turned by only the excess.
                p.spine.rotation=Quaternion.AngleAxis(upper,axis)*beforeUpper;
                // These readouts are overwritten per pose, so they show the last processed
                // subject.
                lowerRotation=Quaternion.Angle(beforeLower,p.hips.rotation);
                upperRotation=Quaternion.Angle(beforeUpper,p.spine.rotation);
            }
        }
        class Pose { public NewVikingSubject subject; public Transform hips,spine; public Quaternion hipsBefore,spineBefore; public bool applied; }
    }
}
