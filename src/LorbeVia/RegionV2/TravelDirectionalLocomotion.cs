/*
 * Each frame, twists the hips of every tracked subject toward the hero's movement input while it
 * walks or runs, and keeps the spine facing its animated direction unless the twist passes 65
 * degrees. Update restores the bone rotations saved in the previous LateUpdate, so offsets never
 * build up. The animator then poses the bones and LateUpdate applies a fresh twist on top. Bone
 * lookup runs once, on the first frame the controls report Ready.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace MeldeMex.LorbeVia.RegionV2 { [DefaultExecutionOrder(180)] public sealed class TravelDirectionalLocomotion : MonoBehaviour { sealed class Pose { public NewVikingSubject subject; public Transform hips,spine; public Quaternion hipsBefore,spineBefore; public bool applied; } public TravelControls controls; readonly List<Pose> poses=new(); public bool treatment=true; public float response=12; public float strideYaw,lowerRotation,upperRotation; public Vector2 localTravel; Vector3 previous; bool ready;
 void Update() => Restore();
 void OnDisable() => Restore(); void Restore() { foreach(var p in poses) if(p.applied && p.hips && p.spine){ p.hips.localRotation=p.hipsBefore;p.spine.localRotation=p.spineBefore;p.applied=false;} }
 /// <summary>
 /// Finds hips and spine through the humanoid mapping, or by bone name otherwise, with
 /// "bone_SpineUp" as the spine fallback. Subjects missing either bone are skipped, and previous is
 /// seeded so the first velocity is zero.
 /// </summary>
 void LateUpdate()
 { if(!controls || !controls.Ready)return;if(!ready){foreach(var s in controls.subjects){Transform F(string n)=>s.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name==n);Transform h=s.animator.isHuman?s.animator.GetBoneTransform(HumanBodyBones.Hips):F("bone_Waist"),sp=s.animator.isHuman?s.animator.GetBoneTransform(HumanBodyBones.Spine):F("bone_SpineLow");if(!sp)sp=F("bone_SpineUp");if(h&&sp)poses.Add(new Pose{subject=s,hips=h,spine=sp});}previous=controls.Hero.position;ready=true;}
  // Hero velocity in its own local space, per second. The Max guard stops a division by zero when
  // deltaTime is 0.
  var delta=controls.Hero.position-previous;previous=controls.Hero.position;var local=controls.Hero.InverseTransformDirection(delta/Mathf.Max(.0001f,Time.deltaTime));localTravel=new Vector2(local.x,local.z);
  var input=controls.testInput?controls.injected:TravelHud.Typing?new TravelControls.InputFrame():new TravelControls.InputFrame{forward=(Input.GetKey(KeyCode.W)?1:0)-(Input.GetKey(KeyCode.S)?1:0),turn=(Input.GetKey(KeyCode.D)?1:0)-(Input.GetKey(KeyCode.A)?1:0),strafe=(Input.GetKey(KeyCode.E)?1:0)-(Input.GetKey(KeyCode.Q)?1:0),rightMouse=controls.cameraControl.RightHeld,bothMouse=controls.cameraControl.BothHeld};
  // Target yaw is the input angle, clamped to ±90, and is applied only when moving clearly and not
  // backward. For example m=(1,1) gives 45. At response 12 and 60 fps each frame closes about 18%
  // of the gap.
  var m=TravelControls.Movement(input);bool walking=controls.state=="Walk"||controls.state=="Run";float target=0;if(treatment&&walking&&m.sqrMagnitude>.01f&&m.y>=0)target=Mathf.Clamp(Mathf.Atan2(m.x,m.y)*Mathf.Rad2Deg,-90,90);strideYaw=Mathf.LerpAngle(strideYaw,target,1-Mathf.Exp(-response*Time.deltaTime));if(!walking)strideYaw=0;
  // left is the yaw past ±65: 80 gives 15, so only 15 degrees reach the spine's world rotation.
  // lowerRotation and upperRotation keep the last pose processed.
  foreach(var p in poses){if(!p.subject.gameObject.activeInHierarchy||Mathf.Abs(strideYaw)<.01f)continue;p.hipsBefore=p.hips.localRotation;p.spineBefore=p.spine.localRotation;p.applied=true;var oh=p.hips.rotation;var os=p.spine.rotation;p.hips.rotation=Quaternion.AngleAxis(strideYaw,controls.Hero.up)*p.hips.rotation;var left=strideYaw-Mathf.Clamp(strideYaw,-65,65);p.spine.rotation=Quaternion.AngleAxis(left,controls.Hero.up)*os;lowerRotation=Quaternion.Angle(oh,p.hips.rotation);upperRotation=Quaternion.Angle(os,p.spine.rotation);}}
}}
