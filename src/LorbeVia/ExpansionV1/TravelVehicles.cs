/*
 * Runs a single hero's travel state machine for wolf mounts and an owned skiff. Requests such as
 * BeginMount, RequestBoarding and SummonBoat move the mode from OnFoot into a timed cast or an
 * automatic approach. Tick, called each frame after Initialize, advances casts and drives mounted
 * or rowing movement from the input frame, and Approach overwrites that frame while walking to the
 * hull. Each mount, rider and boat model is built twice, once on layer 30 and once on layer 29,
 * and both copies are posed together.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq;
using UnityEngine;
namespace MeldeMex.LorbeVia.ExpansionV1 {
 public sealed class TravelVehicles:MonoBehaviour {
  public enum Mode {OnFoot,MountCasting,Mounted,Boarding,Rowing,Approaching}
  public TravelControls controls; public GameObject nordicWolfPrefab,classicWolfPrefab,boatPrefab; public RuntimeAnimatorController ridingController;
  public Mode mode=Mode.OnFoot;
  public float mountCastSeconds=1.5f,boardingSeconds=10f,interactionRange=3f,mountSpeedMultiplier=1.6f,dazeSeconds=4f,dazeSpeedMultiplier=.5f;
  public TravelBoat boat; public float castProgress,mountedSpeed; public string message="";
  public readonly HashSet<string> Party=new HashSet<string>{"local-player"},Raid=new HashSet<string>();
  /// <summary>
  /// castStart anchors cast-movement checks; approachProgress is the last spot where approach
  /// progress was registered; wolfState caches the animator state last cross-faded.
  /// </summary>
  GameObject[] wolves; Animator[] wolfAnimators; TravelRiderPose[] riders,companions; CharacterController capsule; float castTime,lastHealth,dazedUntil,mountVertical; Vector3 castStart; bool initialized; string wolfState="";float approachTime,stuckTime;Vector3 approachProgress;
  /// <summary>
  /// True only while this component, not the on-foot controller, moves the hero.
  /// </summary>
  public bool Active=>mode==Mode.Mounted||mode==Mode.Rowing;
  public bool Casting=>mode==Mode.MountCasting||mode==Mode.Boarding;
  public string CastLabel=>mode==Mode.Boarding?"Boarding skiff":"Calling wolf";
  public bool CompanionTest=>boat&&boat.Crewed;
  public float DazedFor=>Mathf.Max(0,dazedUntil-Time.time);
  /// <summary>
  /// Index 1 is the rider built on layer 29.
  /// </summary>
  public NewVikingSubject VisibleRider=>(riders!=null&&riders.Length>1&&riders[1])?riders[1].subject:null;
  public TravelRiderPose[] Riders=>riders;
  public TravelRiderPose[] Companions=>companions;
  public GameObject[] Wolves=>wolves;
  /// <summary>
  /// Accepts OnFoot or Approaching; an approach is reset to OnFoot first because BeginBoarding
  /// requires OnFoot. Out of reach, it starts an approach and still returns true.
  /// </summary>
  public bool RequestBoarding(){
   if(!boat||controls.dead||mode!=Mode.OnFoot&&mode!=Mode.Approaching){Notify("Return on foot before boarding.");return false;}
   if(mode==Mode.Approaching)mode=Mode.OnFoot;
   if(WithinReach())return BeginBoarding();
   mode=Mode.Approaching;approachTime=stuckTime=0;approachProgress=controls.Hero.position;Notify("Approaching skiff. Movement or Escape cancels.");return true;}

  /// <summary>
  /// Any player input cancels the approach; otherwise the frame is replaced with a forward walk
  /// toward the hull.
  /// </summary>
  public void Approach(ref TravelControls.InputFrame input,float dt){
   if(mode!=Mode.Approaching)return;if(!boat||controls.dead||TravelControls.Movement(input).sqrMagnitude>.001f||Mathf.Abs(input.turn)>.001f||Mathf.Abs(input.vertical)>.001f||input.jump||input.rightMouse){CancelCast("Approach cancelled.");return;}
   // Clearing the frame stops this same input from cancelling the boarding cast that just began.
   if(WithinReach()){mode=Mode.OnFoot;BeginBoarding();input=default;return;}
   // Only horizontal progress counts, so bobbing in water does not reset the stuck timer.
   approachTime+=dt;stuckTime+=dt;var progress=Vector3.ProjectOnPlane(controls.Hero.position-approachProgress,Vector3.up);
   // Moving more than 0.15 m from the anchor resets both anchor and stuck timer; for example 0.1 m
   // gained over 2.6 s ends the approach.
   if(progress.magnitude>.15f)approachProgress=controls.Hero.position;if(progress.magnitude>.15f)stuckTime=0;
   if(stuckTime>2.5f||approachTime>60f){CancelCast("The route to the skiff is blocked. Move around the obstacle and try again.");return;}
   // Steers toward the nearest point of the hull's world bounding box, measured from 0.65 m above
   // the hero's feet, turning at most 300 degrees per second.
   var hb=Find(boat.hull,"Hull").GetComponent<Renderer>().bounds;var toward=hb.ClosestPoint(controls.Hero.position+Vector3.up*.65f)-controls.Hero.position;toward=Vector3.ProjectOnPlane(toward,Vector3.up);
   if(toward.sqrMagnitude>.01f)controls.Hero.rotation=Quaternion.RotateTowards(controls.Hero.rotation,Quaternion.LookRotation(toward),300*dt);
   input=new TravelControls.InputFrame{forward=1,walk=controls.walking};
   // When swimming more than 1.12 m below the surface, a rise input is added so the hero climbs
   // while advancing.
   if(controls.swimming&&controls.Hero.position.y<controls.waterLevel-1.12f)input.vertical=.5f;}


  /// <summary>
  /// Must precede Tick and BeginMount; lastHealth is seeded so the first Tick does not read a
  /// health drop.
  /// </summary>
  public void Initialize(TravelControls c){controls=c;capsule=c.Hero.GetComponent<CharacterController>();lastHealth=c.world.player.Health;initialized=true;}
  public void Notify(string s){message=s;if(controls.hud)controls.hud.Notify(s);}
  public bool BeginMount(){
   // The same request toggles, so calling it while mounted dismounts.
   if(mode==Mode.Mounted){Dismount();return true;}
   if(!initialized||controls.dead||controls.swimming||mode!=Mode.OnFoot||!controls.Grounded){Notify("Stand on clear land to call your wolf.");return false;}
   mode=Mode.MountCasting;castTime=0;castStart=controls.Hero.position;castProgress=0;
   return true;}
  public bool BeginBoarding(){
   if(!boat||controls.dead||mode!=Mode.OnFoot){Notify("Return on foot before boarding.");return false;}
   if(!WithinReach()){Notify("Move closer to your skiff.");return false;}
   // Party and raid membership is checked here and again by TryBoard when the cast ends.
   if(!TravelBoat.MayBoard(boat.Owner,"local-player",Party,Raid)){Notify("You must belong to the owner's party or raid.");return false;}
   mode=Mode.Boarding;castTime=0;castProgress=0;castStart=controls.Hero.position;Notify("Boarding skiff — stay still for ten seconds.");return true;}
  /// <summary>
  /// Uses the axis-aligned bounds of the Hull renderer, so on a turned boat the reach can exceed
  /// the hull's true outline.
  /// </summary>
  public bool WithinReach(){if(!boat)return false;var hb=Find(boat.hull,"Hull").GetComponent<Renderer>();var pt=controls.Hero.position+Vector3.up*.65f;return Vector3.Distance(hb.bounds.ClosestPoint(pt),pt)<=interactionRange;}
  public bool PointAtBoat(Vector2 screenPoint,out Ray ray){
   // In split view, the left half of the screen casts from the reference camera.
   var cam=controls.cameraControl.GetComponent<Camera>();if(controls.world.split&&screenPoint.x<Screen.width*.5f)cam=controls.world.referenceCamera;
   ray=cam.ScreenPointToRay(screenPoint);if(!boat)return false;
   // Takes the nearest hit, triggers included, that is not a CharacterController, so the hero's
   // capsule does not block the pick; no hit yields false.
   return Physics.RaycastAll(ray,100,~0,QueryTriggerInteraction.Collide).OrderBy(h=>h.distance).FirstOrDefault(h=>h.collider&&!h.collider.GetComponent<CharacterController>()).transform?.IsChildOf(boat.transform)??false;}
  /// <summary>
  /// No-op unless casting or approaching, so callers may invoke it unconditionally.
  /// </summary>
  public void CancelCast(string reason="Boarding cancelled."){if(!Casting&&mode!=Mode.Approaching)return;mode=Mode.OnFoot;castTime=castProgress=0;Notify(reason);}
  public void SummonBoat(){
   if(controls.dead||Active||Casting||mode==Mode.Approaching){Notify("Leave your current travel state first.");return;}
   if(!boat)CreateBoat();
   if(boat.Piloted){Notify("The skiff is occupied.");return;}
   bool placed=false;Vector3 old=boat.transform.position;
   // Searches rings 3 m to 42 m out in 3 m steps, 12 headings 30 degrees apart starting at the
   // hero's facing; the first navigable water-level point wins, e.g. 3 m straight ahead, and the
   // skiff takes the hero's yaw.
   for(float d=3;d<=42&&!placed;d+=3)for(int a=0;a<12&&!placed;a++){float yaw=(controls.Hero.eulerAngles.y+a*30)*Mathf.Deg2Rad;var p=controls.Hero.position+new Vector3(Mathf.Sin(yaw),0,Mathf.Cos(yaw))*d;p.y=controls.waterLevel;var rot=Quaternion.Euler(0,controls.Hero.eulerAngles.y,0);if(boat.Navigable(p,rot)){boat.transform.SetPositionAndRotation(p,rot);boat.gameObject.SetActive(true);placed=true;}}
   if(!placed){boat.transform.position=old;Notify("Reach a coast with enough water for the skiff.");return;}
   // The new position is persisted immediately.
   boat.Save();Notify("Your skiff is nearby. Right-click its hull to board.");}
  /// <summary>
  /// Builds two copies of the skiff prefab under one kinematic root; each sits under an axis turned
  /// 180 degrees, and the Load result may replace the default position.
  /// </summary>
  void CreateBoat(){
   var root=new GameObject("Owned Crimson Skiff");
   Transform Model(string name){var t=new GameObject(name).transform;t.SetParent(root.transform,false);var axis=new GameObject("Forward axis").transform;axis.SetParent(t,false);axis.localRotation=Quaternion.Euler(0,180,0);Instantiate(boatPrefab,axis);return t;}
   boat=root.AddComponent<TravelBoat>();root.AddComponent<Rigidbody>().isKinematic=true;root.GetComponent<Rigidbody>().useGravity=false;
   var a=Model("Saltrock skiff");var b=Model("Westfall skiff");Layer(a,29);Layer(b,30);boat.Initialize(a,b,controls.waterLevel);
   // Both hulls get non-convex mesh colliders; the layer-30 copy's collider excludes every layer.
   foreach(var body in new[]{a,b}){var hull=Find(body,"Hull");var mc=hull.gameObject.AddComponent<MeshCollider>();mc.sharedMesh=hull.GetComponent<MeshFilter>().sharedMesh;mc.convex=false;if(body==b)mc.excludeLayers=~0;}
   root.transform.position=new Vector3(-165,controls.waterLevel,-190);if(boat.Load())Notify("Your saved skiff and cargo are restored.");}
  public void RestoreSavedBoat(){
   // A skiff is only rebuilt when its save file exists next to the project data folder.
   bool any=File.Exists(Path.Combine(Application.dataPath,"../AssetsRaw/WestfallExpansion/v01/LocalSave/owned-skiff.json"));
   if(any)CreateBoat();}
  /// <summary>
  /// Spawns a classic wolf on layer 30 and a Nordic wolf on layer 29 as children of the hero, each
  /// with a rider on its RiderSeat.
  /// </summary>
  void MountNow(){
   mode=Mode.Mounted;castProgress=0;mountVertical=0;wolfState="";dazedUntil=0;
   wolves=new GameObject[2];wolfAnimators=new Animator[2];riders=new TravelRiderPose[2];
   for(int i=0;i<2;i++){
    wolves[i]=new GameObject(i==0?"Black wolf mount":"Nordic wolf mount");wolves[i].transform.SetParent(controls.Hero,false);wolves[i].transform.localRotation=Quaternion.Euler(0,180,0);
    Instantiate(i==0?classicWolfPrefab:nordicWolfPrefab,wolves[i].transform);Layer(wolves[i].transform,i==0?30:29);
    wolfAnimators[i]=wolves[i].GetComponentInChildren<Animator>();riders[i]=CreateRider(i==0,Find(wolves[i].transform,"RiderSeat"),false);}
   // The capsule grows to fit the wolf; Dismount restores the on-foot size.
   HideFoot();capsule.height=2.4f;capsule.center=new Vector3(0,1.22f,0);capsule.radius=.45f;controls.state="Mounted";controls.cameraControl.focusHeight=2.1f;
   Notify("Mounted. Z dismounts; your usual movement and jump controls apply.");}
  /// <summary>
  /// Rowing riders follow the boat's heading and face backward (180); mounted riders follow the
  /// hero's heading.
  /// </summary>
  TravelRiderPose CreateRider(bool reference,Transform seat,bool rowing){var r=Instantiate(controls.classicPrefab);Layer(r.transform,reference?30:29);r.SetEquipment(controls.armor,false,false);var eq=r.GetComponent<NewVikingEquipment>();eq.beltEquipped=controls.belt;eq.Apply();var pose=r.gameObject.AddComponent<TravelRiderPose>();pose.Initialize(r,ridingController);pose.seat=seat;pose.heading=rowing?boat.transform:controls.Hero;pose.rowing=rowing;pose.facing=rowing?180:0;return pose;}
  public void RefreshEquipment(){foreach(var set in new[]{riders,companions})if(set!=null)foreach(var pose in set)if(pose){pose.subject.SetEquipment(controls.armor,false,false);var eq=pose.subject.GetComponent<NewVikingEquipment>();eq.beltEquipped=controls.belt;eq.Apply();}}
  /// <summary>
  /// Leaves any cast, mount or boat and restores the on-foot hero.
  /// </summary>
  public void ExitForDeathOrRevive(){CancelCast();if(mode==Mode.Mounted)Dismount();else if(mode==Mode.Rowing){boat.Leave("local-player");ClearRiders();mode=Mode.OnFoot;capsule.enabled=true;ShowFoot();}}
  void BoardNow(){
   // Reach and permission are rechecked when the ten-second cast completes.
   if(!WithinReach()||!boat.TryBoard("local-player",Party,Raid,out var reason)){CancelCast("Boarding is no longer available.");return;}
   // The capsule is disabled because Tick then pins the hero to the boat transform.
   mode=Mode.Rowing;castProgress=0;capsule.enabled=false;HideFoot();controls.swimming=controls.submerged=false;controls.state="Rowing";controls.breath.ResetAir();
   // The player's riders take station 1 grips; the test companion uses station 0.
   riders=new TravelRiderPose[2];for(int r=0;r<2;r++){riders[r]=CreateRider(r==0,boat.Seat(false,r==0),true);riders[r].leftGrip=boat.Grip(1,false,r==0);riders[r].rightGrip=boat.Grip(1,true,r==0);}
   controls.cameraControl.focusHeight=1.15f;controls.cameraControl.yaw=boat.transform.eulerAngles.y;
   Notify("Aboard your skiff. Use Leave Boat to disembark.");}
  void HideFoot(){foreach(var s in controls.subjects)s.gameObject.SetActive(false);}
  /// <summary>
  /// Only the first subject is reactivated here; SelectThird and Equipment decide the rest before
  /// idling active ones.
  /// </summary>
  void ShowFoot(){controls.state="Idle";controls.subjects[0].gameObject.SetActive(true);controls.SelectThird(controls.third);controls.Equipment();foreach(var s in controls.subjects)if(s.gameObject.activeSelf)s.SetState("Idle",0,true);controls.cameraControl.focusHeight=1.35f;}
  void ClearRiders(){if(riders!=null)foreach(var r in riders)if(r)Destroy(r.gameObject);riders=null;if(companions!=null)foreach(var r in companions)if(r)Destroy(r.gameObject);companions=null;}
  public void Dismount(){
   if(mode!=Mode.Mounted)return;ClearRiders();
   if(wolves!=null)foreach(var w in wolves)if(w)Destroy(w);wolves=null;
   // Teleporting to the current position resyncs the controller after the capsule resize.
   mode=Mode.OnFoot;capsule.height=1.84f;capsule.center=new Vector3(0,.93f,0);capsule.radius=.28f;ShowFoot();
   controls.Teleport(controls.Hero.position);Notify("Dismounted.");}
  public bool LeaveBoat(){
   // Tries six spots 1.45 m beside the hull, first side then the other, each at middle, aft, then
   // fore, starting 2 m up.
   if(mode!=Mode.Rowing)return false;var target=Vector3.zero;bool found=false;
   foreach(float side in new[]{1f,-1f})foreach(float z in new[]{0f,-1.7f,1.7f}){
    var p=boat.transform.TransformPoint(new Vector3(side*1.45f,2,z));
    // Ground is sought only on layer 29, ignoring the skiff's own colliders, up to 25 m down.
    var down=Physics.RaycastAll(p,Vector3.down,25,1<<29,QueryTriggerInteraction.Ignore).Where(h=>!h.transform.IsChildOf(boat.transform)).OrderBy(h=>h.distance).FirstOrDefault();
    // Landing is 6 cm above ground but never lower than 1 m under the surface; with no ground, 1 m
    // under the surface.
    p.y=down.collider?Mathf.Max(down.point.y+.06f,controls.waterLevel-1):controls.waterLevel-1;
    // A spot is rejected if a 0.29 m capsule there touches any layer-29 collider not belonging to
    // the hero.
    if(Physics.OverlapCapsule(p+Vector3.up*.32f,p+Vector3.up*1.55f,.29f,1<<29,QueryTriggerInteraction.Ignore).Any(c=>!c.transform.IsChildOf(controls.Hero)))continue;
    target=p;found=true;break;}
   if(!found){Notify("No clear place to disembark. Move the skiff away from obstacles.");return false;}
   boat.Leave("local-player");ClearRiders();mode=Mode.OnFoot;controls.Teleport(target);ShowFoot();Notify("You left the skiff. Its position and cargo are saved.");return true;}
  public bool ToggleTestCompanion(){
   if(mode!=Mode.Rowing){Notify("Board first to test the second rowing station.");return false;}
   // Toggling off frees the second station, destroys its riders and drops the temporary party
   // member.
   if(boat.Crewed){boat.Leave(boat.Second);if(companions!=null)foreach(var c in companions)if(c)Destroy(c.gameObject);companions=null;Party.Remove("local-test-rower");return true;}
   // The test rower joins the party first so the boarding rule admits it.
   Party.Add("local-test-rower");
   if(!boat.TryBoard("local-test-rower",Party,Raid,out var reason)){Notify(reason);return false;}
   companions=new TravelRiderPose[2];for(int r=0;r<2;r++){var c=CreateRider(r==0,boat.Seat(true,r==0),true);c.leftGrip=boat.Grip(0,false,r==0);c.rightGrip=boat.Grip(0,true,r==0);companions[r]=c;}
   Notify("Local crew preview: the second station is rowing. This is not online multiplayer.");return true;}
  /// <summary>
  /// Damage interrupts casts and approaches; while mounted it dazes for dazeSeconds.
  /// </summary>
  public void OnDamage(){if(Casting||mode==Mode.Approaching)CancelCast("Interaction interrupted by damage.");if(mode==Mode.Mounted){dazedUntil=Time.time+dazeSeconds;Notify("Dazed — mount speed reduced.");}}
  /// <summary>
  /// Returns true when this component moved the hero this frame. Order matters: damage check,
  /// hotkeys, cast progress, boat update, then rowing or mounted movement.
  /// </summary>
  public bool Tick(TravelControls.InputFrame input,float dt){
   if(!initialized)return false;
   // Damage is inferred from any health drop since the previous Tick.
   float health=controls.world.player.Health;if(health<lastHealth)OnDamage();lastHealth=health;
   if(!controls.testInput&&!TravelHud.Typing){if(Input.GetKeyDown(KeyCode.Z))BeginMount();if(Input.GetKeyDown(KeyCode.R))SummonBoat();if(Input.GetKeyDown(KeyCode.Escape)){if(Casting|| mode==Mode.Approaching)CancelCast("Boarding cancelled.");}}
   var move=TravelControls.Movement(input);
   if(Casting){
    // Drifting more than 0.25 m from where the cast began also cancels it.
    if(controls.dead||move.sqrMagnitude>.001f||input.jump||Vector3.Distance(castStart,controls.Hero.position)>.25f||(mode==Mode.Boarding&&!WithinReach())){CancelCast("Interaction cancelled by movement.");}
    else{castTime+=dt;castProgress=Mathf.Clamp01(castTime/(mode==Mode.Boarding?boardingSeconds:mountCastSeconds));if(castProgress>=1){if(mode==Mode.Boarding)BoardNow();else MountNow();}}
   }
   // The boat updates every frame, with zero input unless rowing.
   if(boat)boat.Tick(mode==Mode.Rowing?move:Vector2.zero,controls.Hero.eulerAngles.y,controls.swimSpeed,dt);
   if(mode==Mode.Rowing){
    // Jump disembarks; the suppression flag is set on the controls only when leaving succeeds.
    if(input.jump){if(LeaveBoat())controls.suppressJumpUntilRelease=true;return true;}
    controls.Hero.SetPositionAndRotation(boat.transform.position,boat.transform.rotation);controls.submerged=controls.swimming=false;
    return true;
   }
   if(mode!=Mode.Mounted)return false;
   // The dead flag is set again after the exit so the hero stays dead.
   if(controls.dead){ExitForDeathOrRevive();controls.dead=true;return false;}
   // Holding a small downward speed on the ground keeps the capsule grounded.
   if(capsule.isGrounded&&mountVertical<0)mountVertical=-2;
   if(input.jump&&capsule.isGrounded)mountVertical=controls.jumpSpeed;
   mountVertical-=controls.gravity*dt;
   // For a run speed of 5 this gives 5 × 1.6 = 8, halved to 4 while dazed; backing up multiplies
   // by 0.55 more.
   mountedSpeed=(input.walk?controls.walkSpeed:controls.runSpeed)*mountSpeedMultiplier*(DazedFor>0?dazeSpeedMultiplier:1);
   if(move.y<0)mountedSpeed*=.55f;
   var velocity=controls.Hero.forward*move.y*mountedSpeed+controls.Hero.right*move.x*mountedSpeed;
   capsule.Move((velocity+Vector3.up*mountVertical)*dt);
   string state=!capsule.isGrounded?(mountVertical>0?"Jump":"Fall"):move.sqrMagnitude<.01f?"Idle":input.walk?"Walk":"Run";
   // Cross-fades both wolves only when the state changes.
   if(wolfState!=state){wolfState=state;foreach(var a in wolfAnimators)a.CrossFadeInFixedTime(state,.16f,0,0);}
   // Sinking 0.8 m below the surface forces a dismount.
   if(controls.Hero.position.y<controls.waterLevel-.8f){Dismount();Notify("The wolf dismounts in deep water.");return false;}
   return true;}

  /// <summary>
  /// Includes inactive children and returns the first name match, or null if none.
  /// </summary>
  public static Transform Find(Transform root,string name)=>root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name==name);
  /// <summary>
  /// Sets the layer on the root and every descendant, inactive ones included.
  /// </summary>
  public static void Layer(Transform root,int layer){foreach(var t in root.GetComponentsInChildren<Transform>(true))t.gameObject.layer=layer;}
 }
}
