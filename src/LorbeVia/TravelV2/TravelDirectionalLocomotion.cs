/*
 * After animation runs, twists each subject's hips toward the direction the input is heading.
 * LateUpdate computes a stride yaw from the same input mapping as TravelControls. It rotates the
 * hips around the hero's up axis, and the spine keeps only the part of the twist beyond ±65
 * degrees. Update and OnDisable restore the saved animated rotations, so the twist never builds
 * up.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MeldeMex.LorbeVia.TravelV2 {
[DefaultExecutionOrder(180)]
public sealed class TravelDirectionalLocomotion : MonoBehaviour {
    private sealed class Pose { public NewVikingSubject subject; public Transform hips,spine; public Quaternion hipsBefore,spineBefore; public bool applied; }
    private readonly List<Pose> poses=new List<Pose>();
    private Vector3 previous; private bool ready;
    public TravelControls controls; public float strideYaw,lowerRotation,upperRotation,response=12f;
    public bool treatment=true;
    public Vector2 localTravel;
    private void Update(){ Restore(); }
    private void OnDisable(){ Restore(); }
    /// <summary>
    /// Restores only poses marked applied, so frames with no twist leave the animation untouched.
    /// </summary>
    private void Restore(){foreach(var p in poses)if(p.applied&&p.hips&&p.spine){p.hips.localRotation=p.hipsBefore;p.spine.localRotation=p.spineBefore;p.applied=false;}}
    private void LateUpdate(){ if(!controls||!controls.Ready)return;
        if(!ready){foreach(var s in controls.subjects){Transform Find(string name)=>s.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name==name);
            Transform h=s.animator.isHuman?s.animator.GetBoneTransform(HumanBodyBones.Hips):Find("bone_Waist"),sp=s.animator.isHuman?s.animator.GetBoneTransform(HumanBodyBones.Spine):Find("bone_SpineLow");
            if(!sp)sp=Find("bone_SpineUp");
            // Bones are looked up once, after controls are Ready. Subjects missing either bone are
            // left out.
            if(h&&sp)poses.Add(new Pose{subject=s,hips=h,spine=sp});}previous=controls.Hero.position;ready=true;}
        Vector3 travel=controls.Hero.position-previous;previous=controls.Hero.position;
        // localTravel is the measured velocity in the hero's space; it is exposed but not used
        // here.
        Vector3 local=controls.Hero.InverseTransformDirection(travel/Mathf.Max(.0001f,Time.deltaTime));localTravel=new Vector2(local.x,local.z);
        TravelControls.InputFrame input=controls.testInput?controls.injected:(TravelHud.Typing?new TravelControls.InputFrame():new TravelControls.InputFrame{
            forward=(Input.GetKey(KeyCode.W)?1:0)-(Input.GetKey(KeyCode.S)?1:0),turn=(Input.GetKey(KeyCode.D)?1:0)-(Input.GetKey(KeyCode.A)?1:0),
            strafe=(Input.GetKey(KeyCode.E)?1:0)-(Input.GetKey(KeyCode.Q)?1:0),rightMouse=controls.cameraControl.RightHeld,bothMouse=controls.cameraControl.BothHeld});
        Vector2 m=TravelControls.Movement(input); bool tracked=controls.state=="Walk"||controls.state=="Run"; float target=0;
        // Backing up gives no twist. Forward plus strafe right gives atan2(0.707, 0.707) = 45
        // degrees.
        if(treatment&&tracked&&m.sqrMagnitude>.01f)target=m.y<0?0:Mathf.Clamp(Mathf.Atan2(m.x,m.y)*Mathf.Rad2Deg,-90,90);
        // Outside Walk and Run, the yaw snaps to 0 instead of easing.
        strideYaw=Mathf.LerpAngle(strideYaw,target,1-Mathf.Exp(-response*Time.deltaTime));if(!tracked)strideYaw=0;
        foreach(var p in poses){if(!p.subject.gameObject.activeInHierarchy||Mathf.Abs(strideYaw)<.01f)continue;
            p.hipsBefore=p.hips.localRotation;p.spineBefore=p.spine.localRotation;p.applied=true;
            Quaternion hipsRotation=p.hips.rotation, spineRotation=p.spine.rotation;
            p.hips.rotation=Quaternion.AngleAxis(strideYaw,controls.Hero.up)*p.hips.rotation;
            // The target is clamped to ±90, so the remainder is at most 25; at 80 degrees, 15 go
            // to the spine.
            float remainder=strideYaw-Mathf.Clamp(strideYaw,-65,65);
            // Sets the spine from its pre-twist world rotation, undoing any hip twist it inherited
            // except the remainder.
            p.spine.rotation=Quaternion.AngleAxis(remainder,controls.Hero.up)*spineRotation;
            lowerRotation=Quaternion.Angle(hipsRotation,p.hips.rotation);upperRotation=Quaternion.Angle(spineRotation,p.spine.rotation);}
    }
}
}
