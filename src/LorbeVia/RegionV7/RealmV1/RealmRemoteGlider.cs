/*
 * Shows a glider canopy above a remote character and pulls the character's arms up to grip it.
 * Receive sets the entity and whether the glider is open. Each LateUpdate loads the canopy on its
 * first open, fades its scale in or out, and banks it from the yaw turn rate. It then draws each
 * hand toward a handle on the canopy with a two-bone solve and refreshes the subject's pose.
 */
using System.Linq;
using UnityEngine;
namespace MeldeMex.LorbeVia.RegionV7.RealmV1 {
    [DefaultExecutionOrder(395)]
    public sealed class RealmRemoteGlider:MonoBehaviour {
        RealmEntity entity;bool opened;Transform canopy;float blend,bank,lastYaw;
        public void Receive(RealmEntity e,bool active){entity=e;opened=active;}
        void LateUpdate(){
            if(!entity||!entity.subject)return;
            // The prefab is loaded only while opened is true; if loading fails, it is tried again
            // next frame.
            if(!canopy){ if(!opened)return;GameObject prefab=Resources.Load<GameObject>("Glider/v01/Ironwing");if(!prefab)return;canopy=Instantiate(prefab,transform).transform;
                foreach(Transform t in canopy.GetComponentsInChildren<Transform>(true))t.gameObject.layer=29;lastYaw=transform.eulerAngles.y;}
            // Blend rises at 4.5 per second, so it is full after about 0.22 s, and falls faster at
            // 6.5 per second.
            blend=Mathf.MoveTowards(blend,opened?1:0,Time.deltaTime*(opened?4.5f:6.5f));canopy.gameObject.SetActive(blend>0);
            if(blend<=0)return;float turn=Mathf.DeltaAngle(lastYaw,transform.eulerAngles.y)/Mathf.Max(.001f,Time.deltaTime);lastYaw=transform.eulerAngles.y;
            // The turn rate is in degrees per second: a 90°/s right turn gives a target bank of
            // -9°, capped at ±12°, with frame-rate-independent smoothing.
            bank=Mathf.Lerp(bank,Mathf.Clamp(-turn*.1f,-12f,12f),1-Mathf.Exp(-5*Time.deltaTime));float eased=Mathf.SmoothStep(0,1,blend);
            canopy.localPosition=new Vector3(0,2.04f,.13f);canopy.localRotation=Quaternion.Euler(-5+Mathf.Sin(Time.time*1.4f)*.8f,0,bank);canopy.localScale=Vector3.one*Mathf.Lerp(.07f,1,eased);
            NewVikingSubject s=entity.subject; if(!s.gameObject.activeInHierarchy) return;
            Transform[] bones=s.GetComponentsInChildren<Transform>();
            foreach(bool right in new[]{false,true}){string side=right?"R":"L";Transform FindBone(string classic,string nordic)=>bones.FirstOrDefault(t=>t.name==(s.classicRig?classic:nordic));
                Transform upper=FindBone("bone_Arm"+side,"upper_arm."+side),lower=FindBone("bone_Forearm"+side,"forearm."+side),hand=FindBone("bone_Hand"+side,"hand."+side);
                // The target moves from the hand's current position to the handle as eased grows,
                // so the arms rise with the canopy.
                if(upper&&lower&&hand){Vector3 handle=canopy.TransformPoint(new Vector3(right?.32f:-.32f,0,0));Vector3 pole=transform.TransformPoint(new Vector3(right?.75f:-.75f,1.6f,.5f));Solve(upper,lower,hand,Vector3.Lerp(hand.position,handle,eased),pole);}
            }
            s.RefreshPose();
        }
        static void Solve(Transform upper,Transform lower,Transform hand,Vector3 target,Vector3 pole){
            float a=Vector3.Distance(upper.position,lower.position),b=Vector3.Distance(lower.position,hand.position); if(a<.001f||b<.001f)return;
            // Reach is clamped between |a-b| and just under a+b, so a triangle with these sides
            // always exists.
            Vector3 to=target-upper.position;float reach=Mathf.Clamp(to.magnitude,Mathf.Abs(a-b)+.001f,a+b-.008f);Vector3 dir=to.normalized;
            Vector3 bend=Vector3.ProjectOnPlane(pole-upper.position,dir).normalized;if(bend.sqrMagnitude<.1f)bend=Vector3.Cross(dir,Vector3.forward).normalized;
            // By the law of cosines, along is the elbow's distance along the shoulder-target line.
            float along=(a*a+reach*reach-b*b)/(2*reach);Vector3 elbow=upper.position+dir*along+bend*Mathf.Sqrt(Mathf.Max(0,a*a-along*along));
            // The upper bone is rotated first because that moves the lower bone and hand, which
            // the next line reads.
            upper.rotation=Quaternion.FromToRotation(lower.position-upper.position,elbow-upper.position)*upper.rotation;
            lower.rotation=Quaternion.FromToRotation(hand.position-lower.position,target-lower.position)*lower.rotation;
        }
    }
}
