/*
 * Builds small travel-map UI glyphs and seats a rigged lord on a travel seat. Four MaskableGraphic
 * classes rebuild their meshes in OnPopulateMesh from hard-coded points scaled by their
 * RectTransform size. TravelRiderPose is set up once through Initialize, which finds bones by name
 * and switches the animator to a riding state. After that, each LateUpdate moves the body onto the
 * seat, can lean it and place its hands on grips, and bends arms and legs through the shared
 * two-bone Solve. TravelSurvivalReadout only holds values, which SetPreview fills with sample
 * figures and Clear marks as absent.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
namespace MeldeMex.LorbeVia.RegionV4
{
 /// <summary>
 /// Seven vertices are scaled by the rect size around the pivot: the first four form a low quad
 /// from two triangles, and the last three form a separate upright triangle.
 /// </summary>
 public sealed class TravelSkiffMarker:MaskableGraphic{protected override void OnPopulateMesh(VertexHelper v){v.Clear();var r=rectTransform.rect;Vector2[] p={new Vector2(-.48f,-.08f),new Vector2(-.28f,-.35f),new Vector2(.28f,-.35f),new Vector2(.48f,-.08f),new Vector2(-.05f,-.05f),new Vector2(-.05f,.46f),new Vector2(.34f,.04f)};foreach(var q in p)v.AddVert(new Vector3(q.x*r.width,q.y*r.height),color,Vector2.zero);v.AddTriangle(0,1,2);v.AddTriangle(0,2,3);v.AddTriangle(4,5,6);}}
 /// <summary>Small triangle pointer graphic.</summary>
 [RequireComponent(typeof(CanvasRenderer))]
 public sealed class TravelMapPointer:MaskableGraphic{protected override void OnPopulateMesh(VertexHelper vertexHelper){vertexHelper.Clear();var r=rectTransform.rect;var p=new[]{new Vector2(0,.5f),new Vector2(-.38f,-.42f),new Vector2(0,-.2f),new Vector2(.38f,-.42f)};for(int i=0;i<4;i++)vertexHelper.AddVert(new Vector3(p[i].x*r.width,p[i].y*r.height),color,Vector2.zero);vertexHelper.AddTriangle(0,1,2);vertexHelper.AddTriangle(0,2,3);}}
 /// <summary>Presents the ordinary two-handed lord as seated. No meshes, rigs or animations are created here; the seat(s) are plain scene Transforms.</summary>
 [DefaultExecutionOrder(230)]
 public sealed class TravelRiderPose:MonoBehaviour
 {
  /// <summary>
  /// When heading is set, its yaw replaces the seat's. facing adds degrees on top of that yaw, and
  /// the two error fields hold last frame's knuckle-to-grip distances.
  /// </summary>
  public NewVikingSubject subject; public Transform seat,leftGrip,rightGrip,heading; public bool rowing; public float facing,leftError,rightError;
  Transform hips,chest,spine; Transform[] arms,elbows,hands,thighs,knees,feet;
  public void Initialize(NewVikingSubject s,RuntimeAnimatorController controller)
  {
   Transform Find(string n)=>s.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name==n);
   subject=s;var fit=s.GetComponent<TwoHandSwordFit>(); if(fit) fit.enabled=false;
   // AlwaysAnimate keeps the animator evaluating off screen, and turning root motion off leaves
   // placement to LateUpdate.
   s.animator.runtimeAnimatorController=controller; s.state="Ride"; s.animator.Play("Ride",0,0); s.animator.applyRootMotion=false; s.animator.cullingMode=UnityEngine.AnimatorCullingMode.AlwaysAnimate;
   // Find also searches inactive children and yields null for a missing name; spine falls back to
   // chest so the lean step still has a bone to move.
   hips=Find("bone_Waist"); chest=Find("bone_SpineUp"); spine=Find("bone_SpineLow")??chest;
   arms=new[]{Find("bone_ArmL"),Find("bone_ArmR")}; elbows=new[]{Find("bone_ForearmL"),Find("bone_ForearmR")}; hands=new[]{Find("bone_HandL"),Find("bone_HandR")};
   thighs=new[]{Find("bone_LegL"),Find("bone_LegR")}; knees=new[]{Find("bone_CalfL"),Find("bone_CalfR")}; feet=new[]{Find("bone_FootL"),Find("bone_FootR")};
  }
  /// <summary>
  /// This runs after the animator has posed the bones, so its edits override the Ride clip every
  /// frame.
  /// </summary>
  void LateUpdate()
  {
   if(!seat||!subject||!hips) return;
   transform.rotation=Quaternion.Euler(0,(heading?heading.eulerAngles.y:seat.eulerAngles.y)+facing,0);
   // The whole body shifts by the gap between the hips and a point 0.1 above the seat, so the hips
   // land there whatever the clip did.
   transform.position+=seat.position+Vector3.up*.1f-hips.position;
   if(rowing&&leftGrip&&rightGrip)
   {
    // target is the midpoint of the grips. If it lies 0.65 ahead of the hips, atan2(0.55, 0.55)
    // gives 45 degrees, which is clamped to 42; at 0.10 ahead the lean is zero.
    var target=leftGrip.position+rightGrip.position; target.Scale(.5f*Vector3.one);
    // A seated back lean allows the backswing while hands stay at one fixed oar height.
    var lean=Quaternion.AngleAxis(Mathf.Clamp(Mathf.Atan2(Vector3.Dot(target-hips.position,transform.forward)-.10f,.55f)*Mathf.Rad2Deg,-8f,42f),transform.right);
    // The spine pose is read before the hips turn and then rebuilt rotated about the hips, so it
    // ends up leaned whether or not it inherits the hips' rotation.
    var c=spine.position; var r=spine.rotation; hips.rotation=lean*hips.rotation; spine.SetPositionAndRotation(hips.position+lean*(c-hips.position),lean*r);
   }
   for(int i=0;i<2;i++)
   {
    float side=i==0?-1:1;
    // side is -1 for left and +1 for right. Rowing sets the feet 0.22 out, 0.52 forward and 0.21
    // below the seat, while sitting uses 0.38, 0.18 and 0.62.
    var foot=seat.position+transform.right*(side*(rowing?.22f:.38f))+transform.forward*(rowing?.52f:.18f)+Vector3.down*(rowing?.21f:.62f);
    // Knees bend toward the body's forward, and each foot keeps its animated rotation.
    if(thighs[i]&&knees[i]&&feet[i]) Solve(thighs[i],knees[i],feet[i],foot,feet[i].rotation,transform.forward);
    var grip=i==0?leftGrip:rightGrip;
    if(rowing&&grip&&hands[i])
    {
     // Find the wrist origin which puts the knuckle centre where the authored grip sits.
     var knuckle=hands[i].position+hands[i].up*.035f;
     // Offsetting the grip by the current hand-to-knuckle vector gives the wrist goal; this holds
     // because Solve restores the hand's rotation.
     var wrist=grip.position-(knuckle-hands[i].position);
     // The bend hint pushes each elbow outward by 0.4 toward its own side.
     Solve(arms[i],elbows[i],hands[i],wrist,hands[i].rotation,transform.forward+transform.right*side*.4f);
     // The residual stays nonzero when a grip is out of reach and Solve clamps the distance.
     var err=Vector3.Distance(hands[i].position+hands[i].up*.035f,grip.position); if(i==0)leftError=err;else rightError=err;
    }
   }
   subject.RefreshPose();
  }
  /// <summary>
  /// Turns upper and lower so end reaches goal, or as near as the bone lengths allow, with the
  /// middle joint bowed toward bend; end then takes rotation.
  /// </summary>
  public static void Solve(Transform upper,Transform lower,Transform end,Vector3 goal,Quaternion rotation,Vector3 bend)
  {
   if(!upper||!lower||!end)return; var a=upper.position;var b=lower.position;var l=Vector3.Distance(a,b);var m=Vector3.Distance(b,end.position);
   // A goal on the root joint gives no direction, so nothing moves. The distance is clamped 0.002
   // inside the reachable range so the triangle never flattens.
   var axis=goal-a; if(axis.sqrMagnitude<.000001f)return; var d=Mathf.Clamp(axis.magnitude,Mathf.Abs(l-m)+.002f,l+m-.002f); axis.Normalize();
   // When bend is nearly parallel to the axis its projection vanishes, so the upper bone's right
   // axis is used instead.
   var bd=Vector3.ProjectOnPlane(bend,axis).normalized; if(bd.sqrMagnitude<.1f)bd=Vector3.ProjectOnPlane(upper.right,axis).normalized;
   // By the law of cosines, x is how far along the axis the middle joint sits and y is its offset
   // toward bd; for l=m=0.3 and d=0.4, x=0.2 and y≈0.224.
   float x=(l*l+d*d-m*m)/(2*d),y=Mathf.Sqrt(Mathf.Max(0,l*l-x*x));var mid=a+axis*x+bd*y;
   // The second rotation reads lower and end after upper has turned, and aims end at the clamped
   // goal point on the axis.
   upper.rotation=Quaternion.FromToRotation(b-a,mid-a)*upper.rotation; lower.rotation=Quaternion.FromToRotation(end.position-lower.position,a+axis*d-lower.position)*lower.rotation;end.rotation=rotation;
  }
 }
 /// <summary>
 /// The shape is a fan from a centre vertex over a five-point outline; the wrap (i+1)%5+1 makes the
 /// last triangle 0,5,1, which closes it.
 /// </summary>
 [RequireComponent(typeof(CanvasRenderer))]
 public sealed class TravelShield:MaskableGraphic{protected override void OnPopulateMesh(VertexHelper v){v.Clear();var p=new[]{new Vector2(-.4f,.4f),new Vector2(.4f,.4f),new Vector2(.35f,-.1f),new Vector2(0,-.5f),new Vector2(-.35f,-.1f)};var r=rectTransform.rect;v.AddVert(Vector3.zero,color,Vector2.zero);foreach(var q in p)v.AddVert(new Vector3(q.x*r.width,q.y*r.height),color,Vector2.zero);for(int i=0;i<5;i++)v.AddTriangle(0,i+1,((i+1)%5)+1);}} 
 /// <summary>Tiny readable symbols for food and cold.</summary>
 [RequireComponent(typeof(CanvasRenderer))] public sealed class TravelSurvivalGlyph:MaskableGraphic{public bool food;protected override void OnPopulateMesh(VertexHelper v)
 {
  // Each stroke is a quad 1.5 units wide, with endpoints given as fractions of the smaller rect
  // side; n0 offsets indices past the strokes already added.
  v.Clear();float size=Mathf.Min(rectTransform.rect.width,rectTransform.rect.height);System.Action<Vector2,Vector2> line=(a,b)=>{a*=size;b*=size;var n=Vector2.Perpendicular((b-a).normalized)*1.5f/2;int n0=v.currentVertCount;v.AddVert(a-n,color,Vector2.zero);v.AddVert(a+n,color,Vector2.zero);v.AddVert(b+n,color,Vector2.zero);v.AddVert(b-n,color,Vector2.zero);v.AddTriangle(n0,n0+1,n0+2);v.AddTriangle(n0,n0+2,n0+3);};
  // The food branch draws seven straight strokes; the other branch draws six spokes at 60-degree
  // steps, each with two branches forking 0.12 to either side.
  if(food){line(new Vector2(-.2f,-.42f),new Vector2(-.2f,.42f));line(new Vector2(-.33f,.42f),new Vector2(-.33f,.16f));line(new Vector2(-.07f,.42f),new Vector2(-.07f,.16f));line(new Vector2(-.33f,.16f),new Vector2(-.07f,.16f));line(new Vector2(.25f,-.42f),new Vector2(.25f,.42f));line(new Vector2(.25f,.42f),new Vector2(.38f,0));line(new Vector2(.38f,0),new Vector2(.25f,0));}
  else for(int i=0;i<6;i++){float a=i*Mathf.PI/3;var u=new Vector2(Mathf.Cos(a),Mathf.Sin(a));var side=Vector2.Perpendicular(u);line(Vector2.zero,u*.44f);line(u*.26f,u*.37f+side*.12f);line(u*.26f,u*.37f-side*.12f);}
 }}
 public sealed class TravelSurvivalReadout:MonoBehaviour
 {
  /// <summary>
  /// Range only limits the inspector; code can assign any value.
  /// </summary>
  public bool HasData,MockData=true;[Range(0,1)]public float ColdExposure,FoodRemaining;public float ProtectionPoints;public bool ColdDanger,HungerDanger;
  public string ColdStage="",HungerStage="",TemperatureTrend="",Factors="";
  /// <summary>
  /// Only the presence and danger flags reset; the numbers and stage texts keep their last values.
  /// </summary>
  public void Clear(){HasData=false;ColdDanger=HungerDanger=false;}
  /// <summary>
  /// danger switches to high exposure and low food and raises both danger flags.
  /// </summary>
  public void SetPreview(bool danger=false){HasData=true;MockData=true;ColdExposure=danger?.78f:.22f;FoodRemaining=danger?.12f:.76f;ProtectionPoints=24;ColdDanger=HungerDanger=danger;ColdStage=danger?"Hypothermic":"Cold";HungerStage=danger?"Hungry":"Fed";TemperatureTrend="Cooling down";Factors="Preview values only — no survival penalties.\nExample: coastal wind; 24 protection points from gear.";}
 }
}
