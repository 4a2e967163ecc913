/*
 * Procedural pieces for a travel map and riding view. TravelRiderPose takes a character that has
 * been set up through Initialize. In each LateUpdate it snaps the character's hips onto a seat
 * and, while rowing, leans the torso toward the oar grips. It then bends the legs and arms with
 * the two-bone Solve. The MaskableGraphic classes build flat UI meshes scaled by their
 * RectTransform. TravelSurvivalReadout only holds values for display.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
namespace MeldeMex.LorbeVia.ExpansionV2 {
 [DefaultExecutionOrder(230)] public sealed class TravelRiderPose:MonoBehaviour{
  public NewVikingSubject subject; public Transform seat,leftGrip,rightGrip,heading; public bool rowing; public float facing,leftError,rightError;
  Transform hips,chest,spine; Transform[] arms,elbows,hands,thighs,knees,feet;
  /// <summary>
  /// Call this before LateUpdate can act, because hips stays null until then. Bones are matched by
  /// exact name, including inactive children, and any that are missing stay null. AlwaysAnimate
  /// keeps the Ride clip driving the bones even when the character is off screen.
  /// </summary>
  public void Initialize(NewVikingSubject s,RuntimeAnimatorController controller){Transform Find(string n)=>s.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name==n);subject=s;var w=s.GetComponent<TwoHandSwordFit>();if(w)w.enabled=false;s.animator.runtimeAnimatorController=controller;s.state="Ride";s.animator.Play("Ride",0,0);s.animator.applyRootMotion=false;s.animator.cullingMode=AnimatorCullingMode.AlwaysAnimate;hips=Find("bone_Waist");chest=Find("bone_SpineUp");spine=Find("bone_SpineLow")??chest;arms=new[]{Find("bone_ArmL"),Find("bone_ArmR")};elbows=new[]{Find("bone_ForearmL"),Find("bone_ForearmR")};hands=new[]{Find("bone_HandL"),Find("bone_HandR")};thighs=new[]{Find("bone_LegL"),Find("bone_LegR")};knees=new[]{Find("bone_CalfL"),Find("bone_CalfR")};feet=new[]{Find("bone_FootL"),Find("bone_FootR")};}
  /// <summary>
  /// The hips are placed 0.1 above the seat by moving the whole root by the gap between them, so
  /// the animated hip offset is kept.
  /// </summary>
  void LateUpdate(){if(!seat||!subject||!hips)return;transform.rotation=Quaternion.Euler(0,(heading?heading.eulerAngles.y:seat.eulerAngles.y)+facing,0);transform.position+=seat.position+Vector3.up*.1f-hips.position;
   // Lean angle = atan2(grip midpoint's forward distance from hips − 0.10, 0.55), clamped to
   // −8…42°; a midpoint 0.65 ahead gives 45°, clamped to 42°. The spine's world pose is saved
   // before the hips turn, so the spine gets exactly one rotation about the hips.
   if(rowing&&leftGrip&&rightGrip){var mid=(leftGrip.position+rightGrip.position)*.5f;var q=Quaternion.AngleAxis(Mathf.Clamp(Mathf.Atan2(Vector3.Dot(mid-hips.position,transform.forward)-.10f,.55f)*Mathf.Rad2Deg,-8,42),transform.right);var wp=spine.position;var wr=spine.rotation;hips.rotation=q*hips.rotation;spine.SetPositionAndRotation(hips.position+q*(wp-hips.position),q*wr);}
   // Index 0 is left (s = −1). Rowing feet sit 0.22 out, 0.52 forward and 0.21 down; otherwise
   // 0.38, 0.18 and 0.62. The hand target is shifted so a point 0.035 along the hand's up axis
   // lands on the grip. The leftover gap is stored as leftError/rightError, which update only
   // while rowing.
   for(int i=0;i<2;i++){float s=i==0?-1:1;Vector3 foot=seat.position+transform.right*(s*(rowing?.22f:.38f))+transform.forward*(rowing?.52f:.18f)+Vector3.down*(rowing?.21f:.62f);if(thighs[i]&&knees[i]&&feet[i])Solve(thighs[i],knees[i],feet[i],foot,feet[i].rotation,transform.forward);var gr=i==0?leftGrip:rightGrip;if(rowing&&gr&&hands[i]){var sh=hands[i].position+hands[i].up*.035f;var grip=gr.position-(sh-hands[i].position);Solve(arms[i],elbows[i],hands[i],grip,hands[i].rotation,transform.forward+transform.right*s*.4f);float err=Vector3.Distance(hands[i].position+hands[i].up*.035f,gr.position);if(i==0)leftError=err;else rightError=err;}}
   subject.RefreshPose();}
  /// <summary>
  /// Two-bone IK by the law of cosines. The reach d is clamped just inside |a−b|…a+b, so the square
  /// root stays real and the limb never locks straight. With a = b = 0.4 and d = 0.6: x = 0.3 and y
  /// ≈ 0.265. If the bend hint is nearly parallel to the reach, upper.right becomes the pole. The
  /// end keeps the rotation passed in.
  /// </summary>
  public static void Solve(Transform upper,Transform lower,Transform end,Vector3 goal,Quaternion rotation,Vector3 bend){if(!upper||!lower||!end)return;Vector3 p0=upper.position,p1=lower.position,p2=end.position;float a=Vector3.Distance(p0,p1),b=Vector3.Distance(p1,p2);Vector3 axis=goal-p0;if(axis.sqrMagnitude<.000001f)return;float d=Mathf.Clamp(axis.magnitude,Mathf.Abs(a-b)+.002f,a+b-.002f);axis.Normalize();Vector3 pole=Vector3.ProjectOnPlane(bend,axis).normalized;if(pole.sqrMagnitude<.1f)pole=Vector3.ProjectOnPlane(upper.right,axis).normalized;float x=(a*a+d*d-b*b)/(2*d),y=Mathf.Sqrt(Mathf.Max(0,a*a-x*x));var joint=p0+axis*x+pole*y;upper.rotation=Quaternion.FromToRotation(p1-p0,joint-p0)*upper.rotation;lower.rotation=Quaternion.FromToRotation(end.position-lower.position,p0+axis*d-lower.position)*lower.rotation;end.rotation=rotation;}
 }
 /// <summary>
 /// Fan of five triangles from a centre vertex to a flat-topped outline that comes to a point at
 /// the bottom, centred on the pivot.
 /// </summary>
 [RequireComponent(typeof(CanvasRenderer))] public sealed class TravelShield:MaskableGraphic{ protected override void OnPopulateMesh(VertexHelper v){v.Clear();var p=new[]{new Vector2(-.40f,.40f),new Vector2(.40f,.40f),new Vector2(.35f,-.1f),new Vector2(0f,-.5f),new Vector2(-.35f,-.1f)};var r=rectTransform.rect;v.AddVert(Vector3.zero,color,Vector2.zero);foreach(var q in p)v.AddVert(new Vector3(q.x*r.width,q.y*r.height),color,Vector2.zero);for(int i=0;i<5;i++)v.AddTriangle(0,i+1,(i+1)%5+1);} }
 [RequireComponent(typeof(CanvasRenderer))] public sealed class TravelSurvivalGlyph:MaskableGraphic{
  /// <summary>
  /// Using the smaller side keeps the glyph square in any rect.
  /// </summary>
  public bool food; protected override void OnPopulateMesh(VertexHelper v){ v.Clear();float size=Mathf.Min(rectTransform.rect.width,rectTransform.rect.height);
   // Each stroke is a quad from a to b. The endpoints scale with size, but the thickness stays in
   // raw units.
   void rad(Vector2 a,Vector2 b,float thickness=1.5f){a*=size;b*=size;var p=Vector2.Perpendicular((b-a).normalized);var n=p*thickness/2f;int i=v.currentVertCount;v.AddVert(a-n,color,Vector2.zero);v.AddVert(a+n,color,Vector2.zero);v.AddVert(b+n,color,Vector2.zero);v.AddVert(b-n,color,Vector2.zero);v.AddTriangle(i,i+1,i+2);v.AddTriangle(i,i+2,i+3);}
   // Seven strokes, then return so the other glyph is not drawn too.
   if(food){rad(new Vector2(-.2f,-.42f),new Vector2(-.2f,.42f));rad(new Vector2(-.33f,.42f),new Vector2(-.33f,.16f));rad(new Vector2(-.07f,.42f),new Vector2(-.07f,.16f));rad(new Vector2(-.33f,.16f),new Vector2(-.07f,.16f));rad(new Vector2(.25f,-.42f),new Vector2(.25f,.42f));rad(new Vector2(.25f,.42f),new Vector2(.38f,0f));rad(new Vector2(.38f,0f),new Vector2(.25f,0f));return;}
   // Six spokes 60° apart, each with two side branches forking from 0.26 along it.
   for(int i=0;i<6;i++){float a=i*Mathf.PI/3;var p=new Vector2(Mathf.Cos(a),Mathf.Sin(a));var o=Vector2.Perpendicular(p);rad(Vector2.zero,p*.44f);rad(p*.26f,p*.37f+o*.12f);rad(p*.26f,p*.37f-o*.12f);} }
 }
 /// <summary>
 /// Clear drops only the flags and leaves the last values in place.
 /// </summary>
 public sealed class TravelSurvivalReadout:MonoBehaviour{public bool HasData,MockData=true;[Range(0,1)]public float ColdExposure,FoodRemaining;public float ProtectionPoints;public string ColdStage="",HungerStage="",TemperatureTrend="",Factors="";public bool ColdDanger,HungerDanger;public void Clear(){HasData=false;ColdDanger=HungerDanger=false;}
  /// <summary>
  /// Fixed sample values; danger swaps in high cold and low food.
  /// </summary>
  public void SetPreview(bool danger=false){HasData=true;MockData=true;ColdExposure=danger?.78f:.22f;FoodRemaining=danger?.12f:.76f;ProtectionPoints=24;ColdDanger=HungerDanger=danger;ColdStage=danger?"Hypothermic":"Cold";HungerStage=danger?"Hungry":"Fed";TemperatureTrend="Cooling down";Factors="Preview values only — no survival penalties.\nExample: coastal wind; 24 protection points from gear.";}}
 /// <summary>
 /// Arrow with a notch at (0, −0.2), built from two triangles that share the tip.
 /// </summary>
 [RequireComponent(typeof(CanvasRenderer))] public sealed class TravelMapPointer:MaskableGraphic{ protected override void OnPopulateMesh(VertexHelper v){v.Clear();var r=rectTransform.rect;var p=new[]{new Vector2(0,.5f),new Vector2(-.38f,-.42f),new Vector2(0,-.2f),new Vector2(.38f,-.42f)};for(int i=0;i<4;i++)v.AddVert(new Vector3(p[i].x*r.width,p[i].y*r.height),color,Vector2.zero);v.AddTriangle(0,1,2);v.AddTriangle(0,2,3);} }
 /// <summary>
 /// Vertices 0–3 form the hull quad and 4–6 form the sail triangle.
 /// </summary>
 public sealed class TravelSkiffMarker:MaskableGraphic{ protected override void OnPopulateMesh(VertexHelper v){v.Clear();var r=rectTransform.rect;foreach(var q in new[]{new Vector2(-.48f,-.08f),new Vector2(-.28f,-.35f),new Vector2(.28f,-.35f),new Vector2(.48f,-.08f),new Vector2(-.05f,-.05f),new Vector2(-.05f,.46f),new Vector2(.34f,.04f)})v.AddVert(new Vector3(q.x*r.width,q.y*r.height),color,Vector2.zero);v.AddTriangle(0,1,2);v.AddTriangle(0,2,3);v.AddTriangle(4,5,6);} }
}
