/*
 * After animation runs, this seats a character on a mount and poses its limbs. Initialize must be
 * called first, because it sets the controller and finds the bones by name; until then hips is
 * null and LateUpdate does nothing. Each frame the body is turned to the heading plus facing and
 * moved so the hips sit on the seat. While rowing, the torso leans toward the oar grips. Solve
 * then bends the legs to foot targets and the arms to the grips, the distance each hand misses by
 * is stored, and RefreshPose is called.
 */
using System.Linq;
using UnityEngine;
namespace MeldeMex.LorbeVia.ExpansionV1 {
    [DefaultExecutionOrder(230)]
    public sealed class TravelRiderPose:MonoBehaviour{
        public NewVikingSubject subject;
        public Transform seat,leftGrip,rightGrip,heading;
        public bool rowing;
        public float facing,leftError,rightError;
        Transform hips,chest,spine;Transform[] arms,elbows,hands,thighs,knees,feet;
        public void Initialize(NewVikingSubject s, RuntimeAnimatorController controller){
            // Searches every child, including inactive ones, and returns the first exact name
            // match or null.
            Transform Find(string n)=>s.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name==n);
            subject=s;var sword=s.GetComponent<TwoHandSwordFit>();if(sword)sword.enabled=false;
            s.animator.runtimeAnimatorController=controller;s.state="Ride";s.animator.Play("Ride",0,0f);
            // AlwaysAnimate keeps the bones updating while the character is off screen.
            s.animator.applyRootMotion=false;s.animator.cullingMode=AnimatorCullingMode.AlwaysAnimate;
            hips=Find("bone_Waist");chest=Find("bone_SpineUp");spine=Find("bone_SpineLow")??chest;
            arms=new[]{Find("bone_ArmL"),Find("bone_ArmR")};elbows=new[]{Find("bone_ForearmL"),Find("bone_ForearmR")};
            hands=new[]{Find("bone_HandL"),Find("bone_HandR")};thighs=new[]{Find("bone_LegL"),Find("bone_LegR")};
            knees=new[]{Find("bone_CalfL"),Find("bone_CalfR")};feet=new[]{Find("bone_FootL"),Find("bone_FootR")};
        }
        void LateUpdate(){
            if(!seat||!subject||!hips)return;
            transform.rotation=Quaternion.Euler(0,(heading?heading.eulerAngles.y:seat.eulerAngles.y)+facing,0);
            // This runs after the rotation because turning the body moves the hips, and the offset
            // puts the hips 0.1 above the seat.
            transform.position+=seat.position+Vector3.up*.1f-hips.position;
            if(rowing&&leftGrip&&rightGrip){
                var t=(leftGrip.position+rightGrip.position)*.5f-hips.position;
                // A forward reach of 0.65 gives atan2(0.55, 0.55), which is 45°, and the clamp
                // cuts it to 42. A reach of 0.1 gives 0°.
                float lean=Mathf.Clamp(Mathf.Atan2(Vector3.Dot(t,transform.forward)-.1f,.55f)*57.29578f,-8,42);
                var q=Quaternion.AngleAxis(lean,transform.right);
                // The spine pose is saved before the hips turn and then rotated by q about the
                // hips, so the spine gets the same lean whether or not it is a child of the hips.
                var upOld=spine.position;var rotOld=spine.rotation;
                hips.rotation=q*hips.rotation;
                spine.SetPositionAndRotation(hips.position+q*(upOld-hips.position),q*rotOld);
            }
            for(int side=0;side<2;side++){
                int sgn=side==0?-1:1;
                // Side 0 is left (sgn -1). When rowing, the foot target is 0.22 to the side, 0.52
                // forward and 0.21 down; otherwise it is 0.38, 0.18 and 0.62.
                var foot=seat.position+transform.right*(sgn*(rowing?.22f:.38f))+transform.forward*(rowing?.52f:.18f)+Vector3.down*(rowing?.21f:.62f);
                if(thighs[side]&&knees[side]&&feet[side])Solve(thighs[side],knees[side],feet[side],foot,feet[side].rotation,transform.forward);
                var grip=side==0?leftGrip:rightGrip;if(!rowing||!grip||!hands[side])continue;
                // The hand's contact point is 0.035 along its up axis, so the wrist target is
                // moved back by that offset and the contact point lands on the grip.
                var tip=hands[side].position+hands[side].up*.035f;var wrist=grip.position-(tip-hands[side].position);
                Solve(arms[side],elbows[side],hands[side],wrist,hands[side].rotation,transform.forward+transform.right*sgn*.4f);
                // This is measured after solving, so it stays above zero when the grip is out of
                // reach.
                float e=Vector3.Distance(hands[side].position+hands[side].up*.035f,grip.position);
                if(side==0)leftError=e;else rightError=e;
            }
            subject.RefreshPose();
        }
        /// <summary>
        /// Two-bone solver: it places the middle joint by the law of cosines and bends it toward
        /// the bend vector.
        /// </summary>
        public static void Solve(Transform upper,Transform lower,Transform end,Vector3 goal,Quaternion rotation,Vector3 bend){
            if(!upper||!lower||!end)return;
            var a=upper.position;var b=lower.position;float l1=Vector3.Distance(a,b),l2=Vector3.Distance(b,end.position);
            var dir=goal-a;if(dir.sqrMagnitude<.000001f)return;
            // The distance is clamped to avoid a flat triangle. With l1 .3 and l2 .25, a goal .7
            // away becomes .548, and the limb straightens toward it.
            float distance=Mathf.Clamp(dir.magnitude,Mathf.Abs(l1-l2)+.002f,l1+l2-.002f);dir.Normalize();
            // If bend runs nearly along dir, its projection is too short to use, and upper.right
            // is used instead.
            var pole=Vector3.ProjectOnPlane(bend,dir).normalized;if(pole.sqrMagnitude<.1f)pole=Vector3.ProjectOnPlane(upper.right,dir).normalized;
            // Worked example: with l1 .3, l2 .25 and distance .5, along is .2775 and height is
            // about .114.
            float along=(l1*l1+distance*distance-l2*l2)/(2*distance);
            float height=Mathf.Sqrt(Mathf.Max(0,l1*l1-along*along));
            var elbowPosition=a+dir*along+pole*height;
            // The upper bone turns first because that turn moves the lower joint, and the lower
            // bone's aim is measured afterwards.
            upper.rotation=Quaternion.FromToRotation(b-a,elbowPosition-a)*upper.rotation;
            lower.rotation=Quaternion.FromToRotation(end.position-lower.position,a+dir*distance-lower.position)*lower.rotation;end.rotation=rotation;
        }
    }
}
