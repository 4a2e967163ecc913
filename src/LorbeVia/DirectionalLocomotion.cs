/*
 * Adds a procedural yaw to each tracked subject's hips, and to the spine past 65 degrees, toward
 * the direction the player is steering, then takes it off again on the next frame. LateUpdate
 * finds the bones once, measures hero velocity, reads input, eases strideYaw toward the input
 * angle and records each bone's local rotation before twisting it. Update and OnDisable put those
 * saved rotations back, so each frame's twist starts from the animated pose and never builds up.
 */
using System;using System.Collections.Generic;using UnityEngine;
namespace MeldeMex.LorbeVia{
 [DefaultExecutionOrder(180)] public sealed class DirectionalLocomotion:MonoBehaviour{
  sealed class Pose{public NewVikingSubject subject;public Transform hips,spine;public Quaternion hipsBefore,spineBefore;public bool applied;}
  public VoyageControls controls;public bool treatment=true;public float response=12;public float strideYaw,lowerRotation,upperRotation;public Vector2 localTravel;
  readonly List<Pose> poses=new List<Pose>();Vector3 previous;bool ready;
  void Update(){Restore();}
  void OnDisable(){Restore();}
  /// <summary>
  /// Only poses flagged as applied are restored, and destroyed bones are skipped. Clearing the flag
  /// stops a stale saved rotation from being written twice.
  /// </summary>
  void Restore(){foreach(var pose in poses)if(pose.applied&&pose.hips&&pose.spine){pose.hips.localRotation=pose.hipsBefore;pose.spine.localRotation=pose.spineBefore;pose.applied=false;}}
  void LateUpdate(){if(!controls||!controls.Ready)return;
   // Humanoid rigs get their bones from the animator mapping, while other rigs are searched by
   // name. The spine falls back from bone_SpineLow to bone_SpineUp, and a subject missing either
   // bone is left out. previous is seeded here so the first velocity is zero.
   if(!ready){foreach(var s in controls.subjects){Transform Find(string name)=>System.Linq.Enumerable.FirstOrDefault(s.GetComponentsInChildren<Transform>(true),t=>t.name==name);var h=s.animator.isHuman?s.animator.GetBoneTransform(HumanBodyBones.Hips):Find("bone_Waist");var backBone=s.animator.isHuman?s.animator.GetBoneTransform(HumanBodyBones.Spine):Find("bone_SpineLow"); if(!backBone)backBone=Find("bone_SpineUp"); if(h&&backBone)poses.Add(new Pose{subject=s,hips=h,spine=backBone});}previous=controls.Hero.position;ready=true;}
   // The Max keeps a zero deltaTime from dividing by zero. localTravel is hero velocity in the
   // hero's own axes.
   var delta=controls.Hero.position-previous;previous=controls.Hero.position;var local=controls.Hero.InverseTransformDirection(delta/Mathf.Max(.0001f,Time.deltaTime));localTravel=new Vector2(local.x,local.z);
   // Injected test input wins over everything else. While the HUD is typing, the input is all
   // zero. Otherwise W/S, D/A and E/Q each give -1, 0 or 1.
   var input=controls.testInput?controls.injected:VoyageHud.Typing?default(VoyageControls.InputFrame):new VoyageControls.InputFrame{forward=(Input.GetKey(KeyCode.W)?1:0)-(Input.GetKey(KeyCode.S)?1:0),turn=(Input.GetKey(KeyCode.D)?1:0)-(Input.GetKey(KeyCode.A)?1:0),strafe=(Input.GetKey(KeyCode.E)?1:0)-(Input.GetKey(KeyCode.Q)?1:0),rightMouse=controls.cameraControl.RightHeld,bothMouse=controls.cameraControl.BothHeld};
   var movement=VoyageControls.Movement(input);bool grounded=controls.state=="Walk"||controls.state=="Run";float targetYaw=0;
   // Moving forward-right at (1,1) gives atan2(1,1) = 45°. A pure strafe of (1,0) gives 90°. Any
   // backward motion (y < 0) leaves the target at 0.
   if(treatment&&grounded&&movement.sqrMagnitude>.01f&&movement.y>=0)targetYaw=Mathf.Clamp(Mathf.Atan2(movement.x,movement.y)*Mathf.Rad2Deg,-90,90);
   // The blend factor does not depend on frame rate: with response 12 at 60 fps it is 1 - e^-0.2 ≈
   // 0.18 per frame. Any state other than Walk or Run snaps the yaw to 0.
   strideYaw=Mathf.LerpAngle(strideYaw,targetYaw,1-Mathf.Exp(-response*Time.deltaTime));if(!grounded)strideYaw=0;
   // Inactive subjects and a near-zero yaw skip the twist, and applied stays false for them.
   foreach(var pose in poses){if(!pose.subject.gameObject.activeInHierarchy||Mathf.Abs(strideYaw)<.01f)continue;pose.hipsBefore=pose.hips.localRotation;pose.spineBefore=pose.spine.localRotation;pose.applied=true;
    // Only the yaw beyond ±65° reaches the spine: at strideYaw 80 upperYaw is 15, and at 40 it is
    // 0. lowerRotation and upperRotation end up holding the last pose's angles.
    var hips=pose.hips.rotation;var spine=pose.spine.rotation;pose.hips.rotation=Quaternion.AngleAxis(strideYaw,controls.Hero.up)*pose.hips.rotation;var upperYaw=strideYaw-Mathf.Clamp(strideYaw,-65,65);pose.spine.rotation=Quaternion.AngleAxis(upperYaw,controls.Hero.up)*spine;lowerRotation=Quaternion.Angle(hips,pose.hips.rotation);upperRotation=Quaternion.Angle(spine,pose.spine.rotation);}
  }
 }
}
