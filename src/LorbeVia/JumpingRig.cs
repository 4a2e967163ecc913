/*
 * Takes over a world's player once the world reports ready and turns it into a movement test bed.
 * It hides the player's own renderers, HUD, canvases and mobs, reshapes the CharacterController
 * and spawns three character subjects under the hero. Each frame it drives walking, running,
 * jumping, swimming and death, and pushes one shared state name to the active subjects. Companion
 * components add curve-driven vertical offsets to a skeleton and switch belt renderers with armor.
 * A review component freezes several animators at fixed phases so that images can be captured and
 * pose metrics written to JSON.
 */
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace MeldeMex.LorbeVia { [DefaultExecutionOrder(150)] public sealed class MovementWorld:MonoBehaviour{public WestfallFoliageWorld world;public MovementSubject classicPrefab;public MovementSubject nordicPrefab;public MovementSubject thirdPrefab;public MovementSubject[]subjects;public bool third;public bool cloak;public bool weapon;public float waterLevel;public bool dead;public bool swimming;public float verticalSpeed;public Vector3 testDirection;public bool testRun;public bool testJump;public bool armor=true;public float walkSpeed=1.6f;public float runSpeed=4.2f;public float swimSpeed=2.2f;public string state="Idle";public bool Ready{get;private set;}CharacterController body;Transform hero;ExplorerCamera follow;Canvas[]legacyCanvases;float airborneAt,landUntil;bool airborne;Vector3 spawn;IEnumerator Start(){while(!world.Ready)yield return null;hero=world.player.transform;body=hero.GetComponent<CharacterController>();follow=world.player.cameraTransform.GetComponent<ExplorerCamera>();world.player.enabled=false;world.player.ClearTarget();foreach(var r in hero.GetComponentsInChildren<Renderer>(true))r.enabled=false;if(world.player.animator)world.player.animator.enabled=false;foreach(var mob in Object.FindObjectsByType<ExplorationMob>(FindObjectsInactive.Include,FindObjectsSortMode.None))mob.gameObject.SetActive(false);var combatHud=hero.GetComponent<ArenaHud>();if(combatHud)combatHud.enabled=false;legacyCanvases=Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include,FindObjectsSortMode.None);foreach(var canvas in legacyCanvases)canvas.enabled=false;body.height=1.84f;body.center=new Vector3(0,.93f,0);body.radius=.28f;body.stepOffset=.32f;body.slopeLimit=48;spawn=hero.position;subjects=new[]{Object.Instantiate(classicPrefab),Object.Instantiate(nordicPrefab),Object.Instantiate(thirdPrefab)};for(int i=0;i<subjects.Length;i++){subjects[i].transform.SetParent(hero,false);foreach(var t in subjects[i].GetComponentsInChildren<Transform>(true))t.gameObject.layer=i==0?30:29;}SelectThird(false);Equipment();follow.distance=5.5f;follow.pitch=18;follow.minDistance=2.2f;follow.maxDistance=16;follow.enabled=true;world.SetSplit(true);Ready=true;Debug.Log("NORDIC_MOVEMENT_WORLD_READY");}
/// <summary>
/// Subject 0 is never toggled here; only subjects 1 and 2 swap. Start calls this before Ready, so
/// only visibility changes then; afterwards the newly shown subject is given the current state with
/// zero blend time.
/// </summary>
public void SelectThird(bool enabled){third=enabled;if(subjects==null)return;subjects[1].gameObject.SetActive(!enabled);subjects[2].gameObject.SetActive(enabled);if(Ready)subjects[enabled?2:1].SetState(state,0,true);}
/// <summary>
/// Fields can be edited before Start has spawned the subjects, hence the null guard. The axe is
/// hidden while swimming, which is why Update calls this whenever the swim flag flips.
/// </summary>
public void Equipment(){if(subjects==null)return;foreach(var subject in subjects)subject.SetEquipment(armor,cloak,weapon&&!swimming);}
/// <summary>
/// While enabled, a CharacterController keeps its own position, so it is disabled around the write.
/// SyncTransforms lets physics queries in the same frame see the new spot.
/// </summary>
public void Teleport(Vector3 position){body.enabled=false;hero.position=position;body.enabled=true;verticalSpeed=0;airborne=false;dead=false;landUntil=0;Physics.SyncTransforms();}
public void Die(){dead=true;SetState("Death");}
public void Revive(){dead=false;SetState("Idle");}
/// <summary>
/// The equality check stops the per-frame calls from Update from restarting the 0.15 s crossfade.
/// Inactive subjects are skipped and catch up in SelectThird.
/// </summary>
void SetState(string value){if(state==value)return;state=value;foreach(var subject in subjects)if(subject.gameObject.activeSelf)subject.SetState(value,.15f,false);}
/// <summary>
/// The HUD and canvases are switched off again each frame in case they come back on. The key vector
/// is normalized, so diagonals are not faster, and rotated by camera yaw; a non-zero testDirection
/// overrides it, and testJump fires once. Swimming requires ground on layer 29 deeper than
/// waterLevel-1.35 and the hero below waterLevel-0.05. For example, with waterLevel 10, ground at
/// 8.5 and the hero at 9.9 it swims; ground at 9 keeps it walking.
/// </summary>
void Update(){if(!Ready)return;var combatHud=hero.GetComponent<ArenaHud>();if(combatHud&&combatHud.enabled)combatHud.enabled=false;foreach(var canvas in legacyCanvases)if(canvas&&canvas.enabled)canvas.enabled=false;if(Input.GetKeyDown(KeyCode.K))Die();if(Input.GetKeyDown(KeyCode.R))Revive();if(Input.GetKeyDown(KeyCode.Alpha3))SelectThird(!third);var move=new Vector2((Input.GetKey(KeyCode.D)?1:0)-(Input.GetKey(KeyCode.A)?1:0),(Input.GetKey(KeyCode.W)?1:0)-(Input.GetKey(KeyCode.S)?1:0));var rotation=Quaternion.Euler(0,follow.yaw,0);var move3=rotation*new Vector3(move.x,0,move.y).normalized;if(testDirection.sqrMagnitude>0)move3=testDirection.normalized;var run=Input.GetKey(KeyCode.LeftShift)||testRun;var jump=Input.GetKeyDown(KeyCode.Space)||testJump;testJump=false;bool canSwim=Physics.Raycast(hero.position+Vector3.up*3,Vector3.down,out var water,100,1<<29,QueryTriggerInteraction.Ignore)&&water.point.y<waterLevel-1.35f&&hero.position.y<waterLevel-.05f;if(canSwim!=swimming){swimming=canSwim;Equipment();}if(dead){move3=Vector3.zero;jump=false;}
// Turns at up to 540 degrees per second. Near-zero input is skipped because LookRotation needs a
// non-zero direction.
if(move3.sqrMagnitude>.01f&&!dead)hero.rotation=Quaternion.RotateTowards(hero.rotation,Quaternion.LookRotation(move3),540*Time.deltaTime);
// Swimming ignores gravity and pulls the body toward waterLevel-1 at five times the gap, capped at
// 3. A hero at y 7 with waterLevel 10 gives (9-7)*5=10, clamped to 3 up. Each active model then
// creeps by at most 0.08 per frame until its head sits 0.18 above the water. The early return
// skips jumping, landing and the fall reset.
if(swimming){verticalSpeed=0;airborne=false;body.Move((move3*swimSpeed+Vector3.up*Mathf.Clamp((waterLevel-1-hero.position.y)*5,-3,3))*Time.deltaTime);if(!dead)SetState(move3.sqrMagnitude>.01f?"Swim":"SwimIdle");for(int i=0;i<subjects.Length;i++){var head=subjects[i].animator.isHuman?subjects[i].animator.GetBoneTransform(HumanBodyBones.Head):FindBone(subjects[i].transform,"bone_Head");if(head&&subjects[i].gameObject.activeSelf){float lift=waterLevel+.18f-head.position.y;subjects[i].transform.localPosition+=Vector3.up*Mathf.Clamp(lift,-.08f,.08f);}
}return;}
// Eases any leftover swim offset back to zero at 4 units per second once out of the water.
foreach(var subject in subjects)subject.transform.localPosition=Vector3.MoveTowards(subject.transform.localPosition,Vector3.zero,4*Time.deltaTime);
bool grounded=body.isGrounded;
// A small constant downward speed keeps isGrounded reporting true on the next Move. The first
// grounded frame after being airborne opens a 0.24 s Land window.
if(grounded&&verticalSpeed<0){verticalSpeed=-2;if(airborne){airborne=false;landUntil=Time.time+.24f;}}
// Walking off a ledge: once descent exceeds 2.1 without a jump, airborneAt is backdated by 0.31 s.
// That is past the 0.30 s Jump window, so the state goes straight to Fall.
if(jump&&grounded&&!dead){verticalSpeed=6.2f;airborne=true;airborneAt=Time.time;landUntil=0;}if(!grounded&&!airborne&&verticalSpeed<-2.1f){airborne=true;airborneAt=Time.time-.31f;}
// With gravity 18 and a 6.2 launch, the apex comes after about 0.34 s.
verticalSpeed-=18*Time.deltaTime;body.Move((move3*(run?runSpeed:walkSpeed)+Vector3.up*verticalSpeed)*Time.deltaTime);
// Priority is airborne (Jump for 0.30 s, then Fall), then the Land window, then Run, Walk or Idle.
// A dead hero keeps Death.
if(!dead)SetState(airborne?Time.time-airborneAt<.30f?"Jump":"Fall":Time.time<landUntil?"Land":move3.sqrMagnitude>.01f?run?"Run":"Walk":"Idle");
// Falling through the world returns the hero to the position recorded in Start.
if(hero.position.y<-30)Teleport(spawn);
}
/// <summary>
/// Returns the first transform with that exact name among active descendants, or null if none
/// matches.
/// </summary>
static Transform FindBone(Transform root,string name){foreach(var t in root.GetComponentsInChildren<Transform>())if(t.name==name)return t;return null;}
void OnGUI(){if(!Ready)return;
GUI.skin.label.fontSize=14;GUI.Box(new Rect(12,Screen.height-122,Screen.width-24,78),"");GUI.Label(new Rect(24,Screen.height-116,900,24),"MODULAR VIKING • WASD move · Shift run · Space jump · walk into deep water to swim · K death · R revive");GUI.Label(new Rect(24,Screen.height-91,900,24),"Westfall: Classic skeleton + Classic clips    |    Saltrock: "+(third?"Classic skeleton + purchased clips":"Nordic skeleton + purchased clips")+"    |    "+state);
if(GUI.Button(new Rect(Screen.width-290,Screen.height-112,265,30),third?"Use Nordic rig (3)":"Try Classic rig + purchased clips (3)"))SelectThird(!third);
// Equipment is reapplied only when a toggle actually changed.
bool a=GUI.Toggle(new Rect(24,Screen.height-66,125,22),armor," Body armor"),b=GUI.Toggle(new Rect(158,Screen.height-66,90,22),cloak," Cloak"),c=GUI.Toggle(new Rect(264,Screen.height-66,110,22),weapon," Axe");if(a!=armor||b!=cloak||c!=weapon){armor=a;cloak=b;weapon=c;Equipment();}}}
[DefaultExecutionOrder(250)] public sealed class ClassicGaitContact:MonoBehaviour {
public AnimationCurve idle=new AnimationCurve(),walk=new AnimationCurve(),run=new AnimationCurve();
public AnimationCurve armorIdle=new AnimationCurve(),armorWalk=new AnimationCurve(),armorRun=new AnimationCurve();
Animator animator;Transform skeleton;RunewardNordicAppearance appearance;
/// <summary>
/// First throws unless a descendant named humanmale_skeleton exists. A MovementSubject on the same
/// object is also required.
/// </summary>
void Awake(){animator=GetComponent<Animator>();skeleton=GetComponentsInChildren<Transform>().First(t=>t.name=="humanmale_skeleton");appearance=GetComponent<MovementSubject>().appearance;}
/// <summary>
/// The curve is picked by state and armor, and the time wraps into one cycle, so normalizedTime 2.3
/// reads the curve at 0.3. States other than Idle, Walk and Run give 0.
/// </summary>
public float Offset(AnimatorStateInfo info){bool armor=appearance&&appearance.armorEquipped;AnimationCurve curve=info.IsName("Idle")?(armor?armorIdle:idle):info.IsName("Walk")?(armor?armorWalk:walk):info.IsName("Run")?(armor?armorRun:run):null;return curve==null?0:curve.Evaluate(Mathf.Repeat(info.normalizedTime,1));}
void LateUpdate(){Refresh();}
/// <summary>
/// During a transition the current and next offsets are blended by transition progress. The offset
/// lies along this object's up axis and is converted into the skeleton parent's space before it is
/// added.
/// </summary>
public void Refresh(){var info=animator.GetCurrentAnimatorStateInfo(0);float offset=Offset(info);if(animator.IsInTransition(0))offset=Mathf.Lerp(offset,Offset(animator.GetNextAnimatorStateInfo(0)),Mathf.Clamp01(animator.GetAnimatorTransitionInfo(0).normalizedTime));if(Mathf.Abs(offset)>.000001f)skeleton.localPosition+=skeleton.parent.InverseTransformVector(transform.up*offset);}
} [DefaultExecutionOrder(250)] public sealed class NewVikingEquipment:MonoBehaviour {
public bool beltEquipped=true;
public Renderer[] belt,waistUnderlay;
public RunewardNordicAppearance appearance;
/// <summary>
/// The belt shows only with armor and the belt flag. The underlay shows with armor and no belt, and
/// neither shows without armor. Null entries are skipped.
/// </summary>
public void Apply(){if(belt!=null)foreach(var renderer in belt)if(renderer)renderer.enabled=beltEquipped&&appearance.armorEquipped;
if(waistUnderlay!=null)foreach(var renderer in waistUnderlay)if(renderer)renderer.enabled=appearance.armorEquipped&&!beltEquipped;}
void LateUpdate(){Apply();}
}
public sealed class NordicGaitReview:MonoBehaviour {public Animator[]actors;public string[]labels;public Camera cameraView;public string state="Walk";public float yaw=180;public bool armor;
 /// <summary>
 /// Receives the output image path; it is set from code because the field is not serialized.
 /// </summary>
 [System.NonSerialized]public System.Action<string> capture;
 /// <summary>
 /// Restarts every actor at time zero and normal speed.
 /// </summary>
 public void SetState(string next){state=next;foreach(var actor in actors){actor.speed=1;actor.Play(next,0,0);}}
 public void Armor(bool value){armor=value;foreach(var actor in actors){var subject=actor.GetComponent<MovementSubject>();if(subject){subject.SetEquipment(value,false,false);subject.state=state;}}}
 /// <summary>
 /// Orbits a point 1.05 up at a 9-unit radius and 7 degrees of pitch. Angle 180 puts the camera at
 /// roughly (0, 2.15, 8.93), looking back toward negative z.
 /// </summary>
 public void View(float angle){yaw=angle;cameraView.transform.position=new Vector3(0,1.05f,0)+Quaternion.Euler(7,angle,0)*new Vector3(0,0,-9);cameraView.transform.LookAt(new Vector3(0,1.05f,0));}
 /// <summary>
 /// Animation events are turned off so that sampling fires none. The first actor's cloak renderers
 /// are hidden and it is scaled to 0.92.
 /// </summary>
 void Start(){foreach(var actor in actors)actor.fireEvents=false;foreach(var renderer in actors[0].GetComponentsInChildren<SkinnedMeshRenderer>())renderer.enabled=!renderer.name.Contains("Cloak");actors[0].transform.localScale=Vector3.one*.92f;labels[0]="Original human male + original motion";Armor(false);View(180);SetState("Walk");}
 public void Sample(float phase){
  // Speed 0 plus Update(0) evaluates the pose at the phase immediately. The contact offset is then
  // applied so that captures and metrics include it.
  foreach(var actor in actors){actor.speed=0;actor.Play(state,0,phase);actor.Update(0);var subject=actor.GetComponent<MovementSubject>();if(subject){subject.state=state;subject.RefreshPose();}var classic=actor.GetComponent<ClassicGaitContact>();if(classic&&classic.enabled)classic.Refresh();}
 }
 public System.Collections.IEnumerator Cycles(string path){
  Directory.CreateDirectory(path);string[] states={"Idle","Walk","Run"};float[] phases={0f,.125f,.25f,.375f,.5f,.625f,.75f,.875f};
  // Waiting for end of frame lets rendering finish before capture. File names use rounded
  // percentages, and Mathf.RoundToInt rounds halves to even, so 0.125 becomes Walk-12.png.
  foreach(var name in states){state=name;foreach(var phase in phases){Sample(phase);yield return new WaitForEndOfFrame();capture?.Invoke(path+"/"+name+"-"+Mathf.RoundToInt(phase*100)+".png");yield return null;}}
  SetState("Walk");File.WriteAllText(path+"/complete.txt","Eight samples per full gait cycle. Requires visual review.");
 }
 [System.Serializable] public class PoseRow{public string actor,clip;public float phase;public bool human;public float clipLength;public Vector3 hip,head,leftFoot,rightFoot,leftHand,rightHand;public float floor;}
 [System.Serializable] public class PoseReport{public PoseRow[]poses;}
 /// <summary>
 /// Nine phases are used, with 0.99 standing in for the cycle end.
 /// </summary>
 public void Metrics(string path){var rows=new System.Collections.Generic.List<PoseRow>();string[] clips={"Idle","Walk","Run","Jump","Fall","Land","Swim","SwimIdle","Death"};float[] phases={0f,.125f,.25f,.375f,.5f,.625f,.75f,.875f,.99f};
  // Bone positions are given in actor-local space, and a missing bone reads as zero. Floor is the
  // lowest baked vertex of the enabled skinned renderers relative to the actor root, placed with
  // unit scale. It stays positive infinity if no renderer is enabled. Each baked mesh is destroyed
  // after use.
  foreach(var clip in clips){state=clip;foreach(var phase in phases){Sample(phase);for(int a=0;a<actors.Length;a++){var actor=actors[a];Vector3 P(string bone){foreach(var t in actor.GetComponentsInChildren<Transform>())if(t.name==bone)return actor.transform.InverseTransformPoint(t.position);return Vector3.zero;}float floor=float.PositiveInfinity;foreach(var renderer in actor.GetComponentsInChildren<SkinnedMeshRenderer>())if(renderer.enabled){var mesh=new Mesh();renderer.BakeMesh(mesh);var matrix=Matrix4x4.TRS(renderer.transform.position,renderer.transform.rotation,Vector3.one);foreach(var vertex in mesh.vertices)floor=Mathf.Min(floor,matrix.MultiplyPoint3x4(vertex).y-actor.transform.position.y);Destroy(mesh);}var info=actor.GetCurrentAnimatorClipInfo(0);rows.Add(new PoseRow{actor=labels[a],clip=clip,phase=phase,human=actor.isHuman,clipLength=info.Length>0?info[0].clip.length:0,hip=P("bone_Root"),head=P("bone_Head"),leftFoot=P("bone_FootL"),rightFoot=P("bone_FootR"),leftHand=P("bone_HandL"),rightHand=P("bone_HandR"),floor=floor});}}}
  File.WriteAllText(path,JsonUtility.ToJson(new PoseReport{poses=rows.ToArray()},true));SetState("Walk");
 }
 void OnGUI(){GUI.Box(new Rect(12,12,Screen.width-24,96),"");GUI.Label(new Rect(24,18,1000,25),"GAIT REVIEW: original human male / previous Viking / corrected Viking");
  string[] states={"Idle","Walk","Run"};for(int a=0;a<states.Length;a++)if(GUI.Button(new Rect(24+a*95,50,90,28),states[a]))SetState(states[a]);
  if(GUI.Button(new Rect(330,50,100,28),"Front"))View(180);if(GUI.Button(new Rect(440,50,100,28),"Side"))View(90);if(GUI.Button(new Rect(550,50,100,28),"Back"))View(0);
  bool next=GUI.Toggle(new Rect(680,52,150,28),armor,"Viking armor");if(next!=armor)Armor(next);
  // GUI y runs downward, so screen y is flipped to place each label just under its actor.
  for(int a=0;a<actors.Length;a++){var spot=cameraView.WorldToScreenPoint(actors[a].transform.position);GUI.Label(new Rect(spot.x-165,Screen.height-spot.y+12,330,45),labels[a]);}}}
}
