/*
 * Turns each tracked character's hips toward the direction of travel while walking or running, and
 * passes any turn beyond 65 degrees on to the spine. LateUpdate finds the bones once the controls
 * are ready, smooths a yaw target from the movement input, and writes world rotations on top of
 * the animated pose. Update and OnDisable put back the local rotations saved before that write, so
 * each frame's offset starts from the unmodified pose.
 */
using System.Collections.Generic;
using UnityEngine;
namespace MeldeMex.LorbeVia{[DefaultExecutionOrder(180)]public sealed class TravelDirectionalLocomotion:MonoBehaviour{public TravelControls controls;public float response=12f;public bool treatment=true;public float strideYaw,lowerRotation,upperRotation;public Vector2 localTravel;class Pose{public NewVikingSubject subject;public Transform hips,spine;public Quaternion hipsBefore,spineBefore;public bool applied;}readonly List<Pose> poses=new();Vector3 previous;bool ready;
void Update(){Restore();}
void OnDisable(){Restore();}
/// <summary>
/// Only poses marked applied are reset, so a bone skipped this frame keeps whatever the animation
/// set.
/// </summary>
void Restore(){foreach(Pose p in poses)if(p.applied&&p.hips&&p.spine){p.hips.localRotation=p.hipsBefore;p.spine.localRotation=p.spineBefore;p.applied=false;}}
/// <summary>
/// Bones are looked up once: humanoid rigs use Hips and Spine, other rigs search by name, and a
/// character missing either bone gets no pose. previous starts at the hero's current position, so
/// the first delta is zero.
/// </summary>
void LateUpdate(){if(!controls||!controls.Ready)return;if(!ready){foreach(NewVikingSubject s in controls.subjects){Transform Find(string name)=>System.Linq.Enumerable.FirstOrDefault(s.GetComponentsInChildren<Transform>(true),t=>t.name==name);Transform hipsBone=s.animator.isHuman?s.animator.GetBoneTransform(HumanBodyBones.Hips):Find("bone_Waist");Transform upper=s.animator.isHuman?s.animator.GetBoneTransform(HumanBodyBones.Spine):Find("bone_SpineLow");if(!upper)upper=Find("bone_SpineUp");if(hipsBone&&upper)poses.Add(new Pose{subject=s,hips=hipsBone,spine=upper});}previous=controls.Hero.position;ready=true;}
// The Max guards against a zero frame time. Input with a backward component targets zero yaw. The
// smoothing is frame-rate independent: with response 12 at 60 fps, each frame closes about 0.18 of
// the remaining angle.
Vector3 delta=controls.Hero.position-previous;previous=controls.Hero.position;Vector3 local=controls.Hero.InverseTransformDirection(delta/Mathf.Max(.0001f,Time.deltaTime));localTravel=new(local.x,local.z);var input=controls.testInput?controls.injected:TravelHud.Typing?default:new TravelControls.InputFrame{forward=(Input.GetKey(KeyCode.W)?1:0)-(Input.GetKey(KeyCode.S)?1:0),turn=(Input.GetKey(KeyCode.D)?1:0)-(Input.GetKey(KeyCode.A)?1:0),strafe=(Input.GetKey(KeyCode.E)?1:0)-(Input.GetKey(KeyCode.Q)?1:0),rightMouse=controls.cameraControl.RightHeld,bothMouse=controls.cameraControl.BothHeld};Vector2 movement=TravelControls.Movement(input);bool moving=controls.state=="Walk"||controls.state=="Run";float target=0f;if(treatment&&moving&&movement.sqrMagnitude>.01f&&movement.y>=0)target=Mathf.Clamp(Mathf.Atan2(movement.x,movement.y)*Mathf.Rad2Deg,-90f,90f);strideYaw=Mathf.LerpAngle(strideYaw,target,1-Mathf.Exp(-response*Time.deltaTime));if(!moving)strideYaw=0;
foreach(Pose p in poses){if(!p.subject.gameObject.activeInHierarchy||Mathf.Abs(strideYaw)<.01f)continue;p.hipsBefore=p.hips.localRotation;p.spineBefore=p.spine.localRotation;p.applied=true;Quaternion beforeHips=p.hips.rotation;Quaternion beforeSpine=p.spine.rotation;
// The spine is rebuilt from its world rotation captured before the hips turned, so it gains only
// the part beyond ±65 degrees. For example, a yaw of 80 turns the hips 80 and the spine 15, while
// a yaw of 40 leaves the spine at its earlier world rotation.
p.hips.rotation=Quaternion.AngleAxis(strideYaw,controls.Hero.up)*p.hips.rotation;float upper=strideYaw-Mathf.Clamp(strideYaw,-65,65);p.spine.rotation=Quaternion.AngleAxis(upper,controls.Hero.up)*beforeSpine;lowerRotation=Quaternion.Angle(beforeHips,p.hips.rotation);upperRotation=Quaternion.Angle(beforeSpine,p.spine.rotation);}}
}}
