/*
 * Builds small travel-screen pieces: UI graphics that draw their shapes as vertices scaled to
 * their RectTransform, a rider pose component that seats a character skeleton and bends its limbs,
 * and a holder for survival readout values. The graphics rebuild their mesh in OnPopulateMesh and
 * keep no state apart from the glyph's food flag. TravelRiderPose needs Initialize before its
 * LateUpdate does anything, then places the body on the seat, applies any rowing lean, solves each
 * limb with the shared Solve helper and finally calls subject.RefreshPose.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
namespace MeldeMex.LorbeVia.TravelV2 {
/// <summary>
/// Points are fractions of the rect's width and height around the local origin; vertices 0–3 form a
/// trapezoid hull from two triangles, and 4–6 form a single sail triangle above it.
/// </summary>
public sealed class TravelSkiffMarker:MaskableGraphic { protected override void OnPopulateMesh(VertexHelper v){v.Clear();Rect r=rectTransform.rect;Vector2[]p={new(-.48f,-.08f),new(-.28f,-.35f),new(.28f,-.35f),new(.48f,-.08f),new(-.05f,-.05f),new(-.05f,.46f),new(.34f,.04f)};foreach(var q in p)v.AddVert(new Vector3(q.x*r.width,q.y*r.height),color,Vector2.zero);v.AddTriangle(0,1,2);v.AddTriangle(0,2,3);v.AddTriangle(4,5,6);}}
/// <summary>
/// Four points make an arrowhead with a notched base: the tip, two back corners and the notch at
/// (0,-.2), filled as two triangles that share the tip-to-notch edge.
/// </summary>
[RequireComponent(typeof(CanvasRenderer))] public sealed class TravelMapPointer:MaskableGraphic { protected override void OnPopulateMesh(VertexHelper v){v.Clear();Rect r=rectTransform.rect;Vector2[]p={new(0,.5f),new(-.38f,-.42f),new(0,-.2f),new(.38f,-.42f)};for(int i=0;i<4;i++)v.AddVert(new Vector3(p[i].x*r.width,p[i].y*r.height),color,Vector2.zero);v.AddTriangle(0,1,2);v.AddTriangle(0,2,3);} }
[DefaultExecutionOrder(230)] public sealed class TravelRiderPose:MonoBehaviour { public NewVikingSubject subject; public Transform seat,leftGrip,rightGrip,heading; public bool rowing; public float facing; public float leftError,rightError; Transform hips,chest,spine;Transform[]arms,elbows,hands,thighs,knees,feet;
 /// <summary>
 /// Find searches every child, inactive ones included, for an exact name and yields null on no
 /// match, so a missing bone stays null; spine falls back to chest. Root motion is off and culling
 /// is AlwaysAnimate, so the bone edits in LateUpdate still run while the character is off screen.
 /// </summary>
 public void Initialize(NewVikingSubject s,RuntimeAnimatorController controller){subject=s;var sword=s.GetComponent<TwoHandSwordFit>();if(sword)sword.enabled=false;s.animator.runtimeAnimatorController=controller;s.state="Ride";s.animator.Play("Ride",0,0);s.animator.applyRootMotion=false;s.animator.cullingMode=AnimatorCullingMode.AlwaysAnimate;Transform Find(string n)=>s.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name==n);hips=Find("bone_Waist");chest=Find("bone_SpineUp");spine=Find("bone_SpineLow")??chest;arms=new Transform[]{Find("bone_ArmL"),Find("bone_ArmR")};elbows=new Transform[]{Find("bone_ForearmL"),Find("bone_ForearmR")};hands=new Transform[]{Find("bone_HandL"),Find("bone_HandR")};thighs=new Transform[]{Find("bone_LegL"),Find("bone_LegR")};knees=new Transform[]{Find("bone_CalfL"),Find("bone_CalfR")};feet=new Transform[]{Find("bone_FootL"),Find("bone_FootR")};}
 /// <summary>
 /// Without a seat, a subject or a hips bone found by Initialize, the pose is left alone.
 /// </summary>
 void LateUpdate(){if(!seat||!subject||!hips)return;
 transform.rotation=Quaternion.Euler(0,(heading?heading.eulerAngles.y:seat.eulerAngles.y)+facing,0);
 // Keep the skeleton physically seated, then edit individual bones afterwards.
 transform.position+=seat.position+Vector3.up*.1f-hips.position;
 if(rowing&&leftGrip&&rightGrip){
  // Lean is the angle whose opposite side is the grip midpoint's forward distance from the hips
  // minus .1 and whose adjacent side is .55: a distance of .65 gives 45° and is clamped to 42, and
  // .1 gives 0°. The spine is placed from its pose before the hips turned, pivoted on the hips by
  // the same lean.
  Vector3 g=(leftGrip.position+rightGrip.position)*.5f, d=g-hips.position; float lean=Mathf.Atan2(Vector3.Dot(d,transform.forward)-.1f,.55f)*Mathf.Rad2Deg; Quaternion q=Quaternion.AngleAxis(Mathf.Clamp(lean,-8,42),transform.right); var oldPos=spine.position;var oldRot=spine.rotation;hips.rotation=q*hips.rotation;spine.SetPositionAndRotation(hips.position+q*(oldPos-hips.position),q*oldRot);}
 // Foot goals sit closer, further forward and higher while rowing. Each hand target is moved back
 // by the palm offset, so the point .035 along the hand's up axis lands on the grip. The residual
 // gap goes into leftError or rightError, and these only change while rowing.
 for(int i=0;i<2;i++){float side=i==0?-1:1;Vector3 drivenNaturalGoal=seat.position+transform.right*side*(rowing?.22f:.38f)+transform.forward*(rowing?.52f:.18f)+Vector3.down*(rowing?.21f:.62f);if(thighs[i]&&knees[i]&&feet[i])Solve(thighs[i],knees[i],feet[i],drivenNaturalGoal,feet[i].rotation,transform.forward);Transform grip=i==0?leftGrip:rightGrip;if(!rowing||!grip||!hands[i])continue;Vector3 palmOffset=hands[i].position+hands[i].up*.035f;Vector3 targetWrist=grip.position-(palmOffset-hands[i].position);Solve(arms[i],elbows[i],hands[i],targetWrist,hands[i].rotation,transform.forward+transform.right*side*.4f);float err=Vector3.Distance(hands[i].position+hands[i].up*.035f,grip.position);if(i==0)leftError=err;else rightError=err;} subject.RefreshPose();}
 /// <summary>
 /// Two-bone solve by the law of cosines. The reach is clamped .002 inside the limb's range; with
 /// L1=L2=.3 and L=.4, along is .2 and the side offset is about .224. If bend is nearly parallel to
 /// the axis, the upper bone's right vector is the pole. The end aims at the clamped point, not at
 /// an out-of-reach goal.
 /// </summary>
 public static void Solve(Transform upper,Transform lower,Transform end,Vector3 goal,Quaternion rotation,Vector3 bend){if(!upper||!lower||!end)return;Vector3 a=upper.position,b=lower.position;float L1=Vector3.Distance(a,b),L2=Vector3.Distance(b,end.position);Vector3 axis=goal-a;if(axis.sqrMagnitude<1e-6f)return;float L=Mathf.Clamp(axis.magnitude,Mathf.Abs(L1-L2)+.002f,L1+L2-.002f);axis.Normalize();Vector3 pole=Vector3.ProjectOnPlane(bend,axis).normalized;if(pole.sqrMagnitude<.1f)pole=Vector3.ProjectOnPlane(upper.right,axis).normalized;float along=(L1*L1+L*L-L2*L2)/(2*L),height=Mathf.Sqrt(Mathf.Max(0,L1*L1-along*along));Vector3 elbow=a+axis*along+pole*height;upper.rotation=Quaternion.FromToRotation(b-a,elbow-a)*upper.rotation;lower.rotation=Quaternion.FromToRotation(end.position-lower.position,a+axis*L-lower.position)*lower.rotation;end.rotation=rotation;}}
/// <summary>
/// Fan from the centre vertex to five rim points; for i=4 the index (i+1)%5+1 wraps to 1, closing
/// the shape with triangle (0,5,1).
/// </summary>
[RequireComponent(typeof(CanvasRenderer))] public sealed class TravelShield:MaskableGraphic { protected override void OnPopulateMesh(VertexHelper v){v.Clear();Vector2[]p={new(-.4f,.4f),new(.4f,.4f),new(.35f,-.1f),new(0,-.5f),new(-.35f,-.1f)};Rect r=rectTransform.rect;v.AddVert(Vector3.zero,color,Vector2.zero);foreach(var q in p)v.AddVert(new Vector3(q.x*r.width,q.y*r.height),color,Vector2.zero);for(int i=0;i<5;i++)v.AddTriangle(0,i+1,(i+1)%5+1);} }
/// <summary>
/// Coordinates are scaled by the smaller side, so the glyph keeps its proportions in a non-square
/// rect.
/// </summary>
[RequireComponent(typeof(CanvasRenderer))] public sealed class TravelSurvivalGlyph:MaskableGraphic { public bool food; protected override void OnPopulateMesh(VertexHelper v){v.Clear();float size=Mathf.Min(rectTransform.rect.width,rectTransform.rect.height);if(food){
   // Food draws a fork on the left and a blade on the right; otherwise six spokes 60° apart, each
   // with two side branches.
   Line(new Vector2(-.20f,-.42f),new Vector2(-.20f,.42f),1.5f);
   Line(new Vector2(-.33f,.42f),new Vector2(-.33f,.16f),1.5f);
   Line(new Vector2(-.07f,.42f),new Vector2(-.07f,.16f),1.5f);
   Line(new Vector2(-.33f,.16f),new Vector2(-.07f,.16f),1.5f);
   Line(new Vector2(.25f,-.42f),new Vector2(.25f,.42f),1.5f);
   Line(new Vector2(.25f,.42f),new Vector2(.38f,0),1.5f);
   Line(new Vector2(.38f,0),new Vector2(.25f,0),1.5f);
  } else { for(int i=0;i<6;i++){float a=i*Mathf.PI/3;Vector2 d=new(Mathf.Cos(a),Mathf.Sin(a));Vector2 n=Vector2.Perpendicular(d);Line(Vector2.zero,d*.44f);Line(d*.26f,d*.37f+n*.12f);Line(d*.26f,d*.37f-n*.12f);} }
  // Each segment is a quad offset half the thickness to either side, and thickness is not scaled
  // by size. Indices start at currentVertCount so quads append after earlier ones.
  void Line(Vector2 a,Vector2 b,float thickness=1.5f){a*=size;b*=size;var n=Vector2.Perpendicular((b-a).normalized)*thickness/2;int s=v.currentVertCount;v.AddVert(a-n,color,Vector2.zero);v.AddVert(a+n,color,Vector2.zero);v.AddVert(b+n,color,Vector2.zero);v.AddVert(b-n,color,Vector2.zero);v.AddTriangle(s,s+1,s+2);v.AddTriangle(s,s+2,s+3);} } }
/// <summary>
/// Clear resets only HasData and the danger flags, so the other values stay as they were.
/// SetPreview fills fixed sample values and sets MockData.
/// </summary>
public sealed class TravelSurvivalReadout:MonoBehaviour { public bool HasData; [Range(0,1)]public float ColdExposure,FoodRemaining; public float ProtectionPoints; public bool ColdDanger,HungerDanger;public void Clear(){HasData=false;ColdDanger=HungerDanger=false;}public void SetPreview(bool danger=false){HasData=true;MockData=true;ColdExposure=danger?.78f:.22f;FoodRemaining=danger?.12f:.76f;ProtectionPoints=24;ColdDanger=HungerDanger=danger;ColdStage=danger?"Hypothermic":"Cold";HungerStage=danger?"Hungry":"Fed";TemperatureTrend="Cooling down";Factors="Preview values only — no survival penalties.\nExample: coastal wind; 24 protection points from gear.";}
 public bool MockData=true;public string ColdStage="";public string HungerStage="";public string TemperatureTrend="";public string Factors="";}
}
