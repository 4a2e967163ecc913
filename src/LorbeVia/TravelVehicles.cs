/*
 * Drives a character's travel states: calling and riding a pair of wolf mounts, walking to and
 * boarding a rowing skiff, and leaving either. The player starts OnFoot, and a timed cast
 * (MountCasting or Boarding) must finish undisturbed before MountNow or BoardNow switches to
 * Mounted or Rowing. Tick runs each frame: it detects damage from health drops, reads hotkeys,
 * advances casts, and moves the hero itself while mounted or rowing. SurfaceBreath separately
 * tracks underwater air and applies drowning damage.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq;
using UnityEngine;
namespace MeldeMex.LorbeVia {
public sealed class TravelVehicles:MonoBehaviour {
 public TravelControls controls; public GameObject nordicWolfPrefab,classicWolfPrefab,boatPrefab;
 public RuntimeAnimatorController ridingController;
 /// <summary>
 /// Mounted and Rowing count as Active; MountCasting and Boarding count as Casting; Approaching is
 /// an automatic walk toward the skiff that ends in BeginBoarding.
 /// </summary>
 public enum Mode{OnFoot,MountCasting,Mounted,Boarding,Rowing,Approaching}
 public Mode mode=Mode.OnFoot;
 public float mountCastSeconds=1.5f,boardingSeconds=10,interactionRange=3,mountSpeedMultiplier=1.6f,dazeSeconds=4,dazeSpeedMultiplier=.5f;
 public TravelBoat boat;
 public bool Active=>mode==Mode.Mounted||mode==Mode.Rowing;
 public bool Casting=>mode==Mode.MountCasting||mode==Mode.Boarding;
 public float castProgress;
 public float mountedSpeed;public string message="";
 public string CastLabel=>mode==Mode.Boarding?"Boarding skiff":"Calling wolf";
 /// <summary>
 /// MayBoard and TryBoard check membership in these sets; ToggleTestCompanion adds and removes
 /// "local-test-rower" in Party.
 /// </summary>
 public readonly HashSet<string> Party=new HashSet<string>{"local-player"},Raid=new HashSet<string>();
 public bool CompanionTest=>boat&&boat.Crewed;
 public float DazedFor=>Mathf.Max(0,dazedUntil-Time.time);
 /// <summary>
 /// Returns the subject of the second rider, the copy placed on layer 29, or null while no rider
 /// pair exists.
 /// </summary>
 public NewVikingSubject VisibleRider=>riders!=null&&riders.Length>1&&riders[1]?riders[1].subject:null;
 GameObject[] wolves;Animator[] wolfAnimators;TravelRiderPose[] riders,companions;CharacterController capsule;
 /// <summary>
 /// castStart is where a cast began, and moving more than 0.25 m from it cancels the cast;
 /// approachProgress is the last point where the approach made headway, and stuckTime is measured
 /// from it.
 /// </summary>
 float castTime,lastHealth,dazedUntil,mountVertical;Vector3 castStart;bool initialized;string wolfState="";float approachTime,stuckTime;Vector3 approachProgress;
 public TravelRiderPose[] Riders=>riders;public TravelRiderPose[] Companions=>companions;public GameObject[] Wolves=>wolves;
 public bool RequestBoarding() {
  // Approaching is accepted so a second request can restart the approach, and it is reset first
  // because BeginBoarding only accepts OnFoot.
  if(!boat||controls.dead||(mode!=Mode.OnFoot&&mode!=Mode.Approaching)){Notify("Return on foot before boarding.");return false;}
  if(mode==Mode.Approaching)mode=Mode.OnFoot;
  if(WithinReach())return BeginBoarding();
  mode=Mode.Approaching;approachTime=stuckTime=0;approachProgress=controls.Hero.position;Notify("Approaching skiff. Movement or Escape cancels.");return true;
 }
 /// <summary>
 /// Takes over the frame's input by ref, so the caller's movement code walks the hero toward the
 /// hull as if forward were held.
 /// </summary>
 public void Approach(ref TravelControls.InputFrame input,float dt) {
  if(mode!=Mode.Approaching)return;
  // This checks the caller's input before it is overwritten, so any real key or mouse input from
  // the player ends the approach.
  if(!boat||controls.dead||TravelControls.Movement(input).sqrMagnitude>.001f||Mathf.Abs(input.turn)>.001f||Mathf.Abs(input.vertical)>.001f||input.jump||input.rightMouse){CancelCast("Approach cancelled.");return;}
  if(WithinReach()){mode=Mode.OnFoot;BeginBoarding();input=default;return;}
  approachTime+=dt;stuckTime+=dt;
  // Progress means more than 0.15 m of horizontal travel since the last checkpoint, so standing
  // against a wall for 2.5 s cancels, and a 60 s ceiling bounds any approach.
  if(Vector3.ProjectOnPlane(controls.Hero.position-approachProgress,Vector3.up).magnitude>.15f){approachProgress=controls.Hero.position;stuckTime=0;}
  if(stuckTime>2.5f||approachTime>60){CancelCast("The route to the skiff is blocked. Move around the obstacle and try again.");return;}
  Bounds b=Find(boat.hull,"Hull").GetComponent<Renderer>().bounds;
  // The target is the nearest point of the hull's render bounds to a point 0.65 m above the feet,
  // flattened so the hero only turns about the vertical axis, at up to 300 degrees per second.
  Vector3 target=b.ClosestPoint(controls.Hero.position+Vector3.up*.65f);Vector3 to=Vector3.ProjectOnPlane(target-controls.Hero.position,Vector3.up);
  if(to.sqrMagnitude>.01f)controls.Hero.rotation=Quaternion.RotateTowards(controls.Hero.rotation,Quaternion.LookRotation(to),300*dt);
  input=new TravelControls.InputFrame{forward=1,walk=controls.walking};
  // While swimming more than 1.12 m below the surface, half upward input lifts the hero toward the
  // waterline.
  if(controls.swimming&&controls.Hero.position.y<controls.waterLevel-1.12f)input.vertical=.5f;
 }
 public void Initialize(TravelControls c){controls=c;capsule=c.Hero.GetComponent<CharacterController>();lastHealth=c.world.player.Health;initialized=true;}
 public void Notify(string s){message=s;if(controls.hud)controls.hud.Notify(s);}
 public bool BeginMount(){
  if(mode==Mode.Mounted){Dismount();return true;}
  // Calling the wolf while mounted instead dismounts, which makes the Z key a toggle.
  if(!initialized||controls.dead||controls.swimming||mode!=Mode.OnFoot||!controls.Grounded){Notify("Stand on clear land to call your wolf.");return false;}
  mode=Mode.MountCasting;castTime=0;castStart=controls.Hero.position;castProgress=0;return true;
 }
 public bool BeginBoarding(){
  if(!boat||controls.dead||mode!=Mode.OnFoot){Notify("Return on foot before boarding.");return false;}
  if(!WithinReach()){Notify("Move closer to your skiff.");return false;}
  // The recorded owner is checked up front so a cast is not started that TryBoard would refuse ten
  // seconds later.
  if(!TravelBoat.MayBoard(boat.Owner,"local-player",Party,Raid)){Notify("You must belong to the owner's party or raid.");return false;}
  mode=Mode.Boarding;castTime=0;castProgress=0;castStart=controls.Hero.position;Notify("Boarding skiff — stay still for ten seconds.");return true;
 }
 public bool WithinReach(){
  if(!boat)return false;Renderer hull=Find(boat.hull,"Hull").GetComponent<Renderer>();
  // Example: with interactionRange 3, a raised point 3.5 m from the nearest point of the hull
  // bounds is out of reach.
  Vector3 p=controls.Hero.position+Vector3.up*.65f;return Vector3.Distance(hull.bounds.ClosestPoint(p),p)<=interactionRange;
 }
 public bool PointAtBoat(Vector2 screenPoint,out Ray ray){
  // In split view, points on the left half of the screen are cast from the reference camera
  // instead of the main one.
  Camera c=controls.cameraControl.GetComponent<Camera>(); if(controls.world.split&&screenPoint.x<Screen.width*.5f)c=controls.world.referenceCamera;
  ray=c.ScreenPointToRay(screenPoint);if(!boat)return false;
  RaycastHit[] hits=Physics.RaycastAll(ray,100,~0,QueryTriggerInteraction.Collide);
  // Hits are sorted nearest first and character capsules are skipped, so the hero's own capsule
  // does not hide the hull; the result is true only when that first remaining hit belongs to the
  // skiff.
  return hits.OrderBy(h=>h.distance).FirstOrDefault(h=>h.collider&&!h.collider.GetComponent<CharacterController>()).transform?.IsChildOf(boat.transform)??false;
 }
 /// <summary>
 /// Does nothing unless a cast or approach is running, so it can be called freely from damage,
 /// death and Escape.
 /// </summary>
 public void CancelCast(string reason="Boarding cancelled."){if(!Casting&&mode!=Mode.Approaching)return;mode=Mode.OnFoot;castTime=castProgress=0;Notify(reason);}
 public void SummonBoat(){
  if(controls.dead||Active||Casting||mode==Mode.Approaching){Notify("Leave your current travel state first.");return;}
  if(!boat)CreateBoat();if(boat.Piloted){Notify("The skiff is occupied.");return;}
  bool placed=false;Vector3 previous=boat.transform.position;
  // Searches 14 rings from 3 to 42 m, 3 m apart, and 12 bearings 30 degrees apart starting at the
  // hero's facing, taking the first spot on the water surface that the boat reports navigable, at
  // most 168 probes.
  for(float d=3;d<=42&&!placed;d+=3)for(int a=0;a<12&&!placed;a++){
   float r=(controls.Hero.eulerAngles.y+a*30)*Mathf.Deg2Rad;Vector3 p=controls.Hero.position+new Vector3(Mathf.Sin(r),0,Mathf.Cos(r))*d;p.y=controls.waterLevel;
   Quaternion q=Quaternion.Euler(0,controls.Hero.eulerAngles.y,0);if(boat.Navigable(p,q)){boat.transform.SetPositionAndRotation(p,q);boat.gameObject.SetActive(true);placed=true;}
  }
  if(!placed){boat.transform.position=previous;Notify("Reach a coast with enough water for the skiff.");return;}
  boat.Save();Notify("Your skiff is nearby. Right-click its hull to board.");
 }
 void CreateBoat(){
  // Each model is nested under a child turned 180 degrees so the prefab's front lines up with the
  // skiff's forward axis.
  GameObject root=new GameObject("Owned Crimson Skiff");Transform Model(string name){Transform t=new GameObject(name).transform;t.SetParent(root.transform,false);Transform a=new GameObject("Forward axis").transform;a.SetParent(t,false);a.localRotation=Quaternion.Euler(0,180,0);Instantiate(boatPrefab,a);return t;}
  boat=root.AddComponent<TravelBoat>();var rb=root.AddComponent<Rigidbody>();rb.isKinematic=true;rb.useGravity=false;
  Transform hunt=Model("Saltrock skiff");Transform game=Model("Westfall skiff");Layer(hunt,29);Layer(game,30);boat.Initialize(hunt,game,controls.waterLevel);
  // Both hulls get mesh colliders, but the Westfall one excludes every layer from contact, leaving
  // the Saltrock hull as the one that collides.
  foreach(Transform variant in new[]{hunt,game}){Transform h=Find(variant,"Hull");var c=h.gameObject.AddComponent<MeshCollider>();c.sharedMesh=h.GetComponent<MeshFilter>().sharedMesh;c.convex=false;if(variant==game)c.excludeLayers=~0;}
  // The fixed spawn position is used only when Load finds no saved state to apply over it.
  root.transform.position=new Vector3(-165,controls.waterLevel,-190);if(boat.Load())Notify("Your saved skiff and cargo are restored.");
 }
 public void RestoreSavedBoat(){
  // A boat is built at startup only if its save file exists beside the project data folder.
  if(File.Exists(Path.Combine(Application.dataPath,"../AssetsRaw/TravelStudy/v01/LocalSave/owned-skiff.json")))CreateBoat();
 }
 void MountNow(){
  mode=Mode.Mounted;castProgress=0;mountVertical=0;wolfState="";dazedUntil=0;
  wolves=new GameObject[2];wolfAnimators=new Animator[2];riders=new TravelRiderPose[2];
  for(int i=0;i<2;i++){
   // Index 0 is the black wolf on layer 30 with the reference rider, and index 1 the Nordic wolf
   // on layer 29; both are parented to the hero, so they follow its movement.
   wolves[i]=new GameObject(i==0?"Black wolf mount":"Nordic wolf mount");wolves[i].transform.SetParent(controls.Hero,false);wolves[i].transform.localRotation=Quaternion.Euler(0,180,0);Instantiate(i==0?classicWolfPrefab:nordicWolfPrefab,wolves[i].transform);
   Layer(wolves[i].transform,i==0?30:29);wolfAnimators[i]=wolves[i].GetComponentInChildren<Animator>();riders[i]=CreateRider(i==0,Find(wolves[i].transform,"RiderSeat"),false);
  }
  // The controller capsule is enlarged to fit the mount; Dismount restores the on-foot size.
  HideFoot();capsule.height=2.4f;capsule.center=new Vector3(0,1.22f,0);capsule.radius=.45f;controls.state="Mounted";controls.cameraControl.focusHeight=2.1f;Notify("Mounted. Z dismounts; your usual movement and jump controls apply.");
 }
 TravelRiderPose CreateRider(bool reference,Transform seat,bool rowing){
  var s=Instantiate(controls.classicPrefab);Layer(s.transform,reference?30:29);s.SetEquipment(controls.armor,false,false);var g=s.GetComponent<NewVikingEquipment>();g.beltEquipped=controls.belt;g.Apply();
  // Rowing riders face backwards (180) and take their heading from the boat, while mounted riders
  // follow the hero.
  var p=s.gameObject.AddComponent<TravelRiderPose>();p.Initialize(s,ridingController);p.seat=seat;p.heading=rowing?boat.transform:controls.Hero;p.rowing=rowing;p.facing=rowing?180:0;return p;
 }
 public void RefreshEquipment(){foreach(TravelRiderPose[] set in new[] {riders,companions})if(set!=null)foreach(var p in set)if(p){p.subject.SetEquipment(controls.armor,false,false);var g=p.subject.GetComponent<NewVikingEquipment>();g.beltEquipped=controls.belt;g.Apply();}}
 /// <summary>
 /// Leaving the boat here skips the search for a clear exit that LeaveBoat performs.
 /// </summary>
 public void ExitForDeathOrRevive(){CancelCast("Boarding cancelled.");if(mode==Mode.Mounted)Dismount();if(mode==Mode.Rowing){boat.Leave("local-player");ClearRiders();mode=Mode.OnFoot;capsule.enabled=true;ShowFoot();}}
 void BoardNow(){
  string reason;
  // Reach and seat availability are checked again because either can change during the ten-second
  // cast.
  if(!WithinReach()||!boat.TryBoard("local-player",Party,Raid,out reason)){CancelCast("Boarding is no longer available.");return;}
  mode=Mode.Rowing;castProgress=0;capsule.enabled=false;HideFoot();controls.swimming=controls.submerged=false;controls.state="Rowing";controls.breath.ResetAir();
  // The player's rider pair uses the non-crew seats and grip set 1, and ToggleTestCompanion's crew
  // uses the crew seats and grip set 0.
  riders=new TravelRiderPose[2];for(int i=0;i<2;i++){riders[i]=CreateRider(i==0,boat.Seat(false,i==0),true);riders[i].leftGrip=boat.Grip(1,false,i==0);riders[i].rightGrip=boat.Grip(1,true,i==0);}
  controls.cameraControl.focusHeight=1.15f;controls.cameraControl.yaw=boat.transform.eulerAngles.y;Notify("Aboard your skiff. Use Leave Boat to disembark.");
 }
 void HideFoot(){foreach(var s in controls.subjects)s.gameObject.SetActive(false);}
 void ShowFoot(){controls.state="Idle";controls.subjects[0].gameObject.SetActive(true);controls.SelectThird(controls.third);controls.Equipment();foreach(var s in controls.subjects)if(s.gameObject.activeSelf)s.SetState("Idle",0,true);controls.cameraControl.focusHeight=1.35f;}
 void ClearRiders(){if(riders!=null)foreach(var p in riders)if(p)Destroy(p.gameObject);riders=null;if(companions!=null)foreach(var p in companions)if(p)Destroy(p.gameObject);companions=null;}
 public void Dismount(){
  if(mode!=Mode.Mounted)return;ClearRiders();if(wolves!=null)foreach(var w in wolves)if(w)Destroy(w);wolves=null;
  // Teleport to the current position is applied after the capsule is resized back to on-foot
  // dimensions.
  mode=Mode.OnFoot;capsule.height=1.84f;capsule.center=new Vector3(0,.93f,0);capsule.radius=.28f;ShowFoot();controls.Teleport(controls.Hero.position);Notify("Dismounted.");
 }
 public bool LeaveBoat(){
  if(mode!=Mode.Rowing)return false;Vector3 exit=default;bool ok=false;
  // Probes six points, 1.45 m to either side of the hull at the middle and 1.7 m fore and aft,
  // starting 2 m above the hull.
  foreach(float side in new[]{1f,-1f})foreach(float front in new[]{0f,-1.7f,1.7f}){
   Vector3 probe=boat.transform.TransformPoint(new Vector3(side*1.45f,2,front));
   // Only layer 29 is hit, and the boat's own colliders are skipped, so the nearest remaining
   // surface within 25 m below is the landing ground.
   var h=Physics.RaycastAll(probe,Vector3.down,25,(1<<29),QueryTriggerInteraction.Ignore).Where(x=>!x.transform.IsChildOf(boat.transform)).OrderBy(x=>x.distance).FirstOrDefault();
   // The exit height is floored at 1 m below the waterline, so a spot over deep water puts the
   // hero there rather than on the seabed.
   if(!h.collider)continue;probe.y=Mathf.Max(h.point.y+.06f,controls.waterLevel-1);
   // A capsule of 0.29 m radius from 0.32 to 1.55 m above the spot must overlap nothing on layer
   // 29 except the hero's own colliders.
   if(Physics.OverlapCapsule(probe+Vector3.up*.32f,probe+Vector3.up*1.55f,.29f,(1<<29),QueryTriggerInteraction.Ignore).Any(c=>!c.transform.IsChildOf(controls.Hero))){continue;}
   exit=probe;ok=true;break;
  }
  if(!ok){Notify("No clear place to disembark. Move the skiff away from obstacles.");return false;}
  boat.Leave("local-player");ClearRiders();mode=Mode.OnFoot;controls.Teleport(exit);ShowFoot();Notify("You left the skiff. Its position and cargo are saved.");return true;
 }
 public bool ToggleTestCompanion(){
  if(mode!=Mode.Rowing){Notify("Board first to test the second rowing station.");return false;}
  // A second call removes the test rower from the boat and the party, so the toggle leaves no
  // extra party member behind.
  if(boat.Crewed){boat.Leave(boat.Second);if(companions!=null)foreach(var p in companions)if(p)Destroy(p.gameObject);companions=null;Party.Remove("local-test-rower");return true;}
  Party.Add("local-test-rower");string reason;if(!boat.TryBoard("local-test-rower",Party,Raid,out reason)){Notify(reason);return false;}
  companions=new TravelRiderPose[2];for(int i=0;i<2;i++){var p=CreateRider(i==0,boat.Seat(true,i==0),true);p.leftGrip=boat.Grip(0,false,i==0);p.rightGrip=boat.Grip(0,true,i==0);companions[i]=p;}
  Notify("Local crew preview: the second station is rowing. This is not online multiplayer.");return true;
 }
 /// <summary>
 /// Damage interrupts any cast or approach; while mounted it also starts a daze that halves mount
 /// speed for dazeSeconds.
 /// </summary>
 public void OnDamage(){if(Casting||mode==Mode.Approaching)CancelCast("Interaction interrupted by damage.");if(mode==Mode.Mounted){dazedUntil=Time.time+dazeSeconds;Notify("Dazed — mount speed reduced.");}}
 /// <summary>
 /// Returns true on frames where this component moved the hero itself (rowing or mounted), and
 /// false otherwise.
 /// </summary>
 public bool Tick(TravelControls.InputFrame input,float dt){
  if(!initialized)return false;
  // Damage is detected as any drop in health since the previous tick, whatever caused it.
  float health=controls.world.player.Health;if(health<lastHealth)OnDamage();lastHealth=health;
  if(!controls.testInput&&!TravelHud.Typing&&Input.GetKeyDown(KeyCode.Z))BeginMount();
  if(!controls.testInput&&!TravelHud.Typing&&Input.GetKeyDown(KeyCode.R))SummonBoat();
  if(!controls.testInput&&!TravelHud.Typing&&Input.GetKeyDown(KeyCode.Escape)&&(Casting||mode==Mode.Approaching))CancelCast("Boarding cancelled.");
  Vector2 m=TravelControls.Movement(input);
  if(Casting){
   // Example: with mountCastSeconds 1.5 and three frames of 0.5 s, castProgress reaches 1 on the
   // third frame and MountNow runs.
   if(controls.dead||m.sqrMagnitude>.001f||input.jump||Vector3.Distance(castStart,controls.Hero.position)>.25f||(mode==Mode.Boarding&&!WithinReach()))CancelCast("Interaction cancelled by movement.");
   else{castTime+=dt;castProgress=Mathf.Clamp01(castTime/(mode==Mode.Boarding?boardingSeconds:mountCastSeconds));if(castProgress>=1){if(mode==Mode.Boarding)BoardNow();else MountNow();}}
  }
  // The boat is ticked even when nobody rows it, but it gets movement input only in Rowing mode.
  if(boat)boat.Tick(mode==Mode.Rowing?m:Vector2.zero,controls.Hero.eulerAngles.y,controls.swimSpeed,dt);
  if(mode==Mode.Rowing){controls.Hero.SetPositionAndRotation(boat.transform.position,boat.transform.rotation);controls.submerged=controls.swimming=false;return true;}
  if(mode!=Mode.Mounted)return false;
  // The dead flag is set again after the exit so it stays true whatever the exit steps changed.
  if(controls.dead){ExitForDeathOrRevive();controls.dead=true;return false;}
  // Holding vertical speed at -2 while grounded keeps the capsule pressed to the ground instead of
  // letting gravity build up.
  if(capsule.isGrounded&&mountVertical<0)mountVertical=-2;
  if(input.jump&&capsule.isGrounded)mountVertical=controls.jumpSpeed;
  mountVertical-=controls.gravity*dt;
  // Example: runSpeed 6 gives 6 × 1.6 = 9.6; dazed halves that to 4.8; moving backwards multiplies
  // by 0.55 to 2.64.
  mountedSpeed=(input.walk?controls.walkSpeed:controls.runSpeed)*mountSpeedMultiplier*(DazedFor>0?dazeSpeedMultiplier:1);if(m.y<0)mountedSpeed*=.55f;
  Vector3 motion=(controls.Hero.forward*m.y+controls.Hero.right*m.x)*mountedSpeed;
  capsule.Move((motion+Vector3.up*mountVertical)*dt);
  string state=!capsule.isGrounded?(mountVertical>0?"Jump":"Fall"):(m.sqrMagnitude<.01f?"Idle":(input.walk?"Walk":"Run"));
  // Both wolf animators are cross-faded only when the state name changes, so an animation is not
  // restarted every frame.
  if(wolfState!=state){wolfState=state;foreach(var a in wolfAnimators)a.CrossFadeInFixedTime(state,.16f,0);}
  // Sinking more than 0.8 m below the water surface ends the ride.
  if(controls.Hero.position.y<controls.waterLevel-.8f){Dismount();Notify("The wolf dismounts in deep water.");return false;}
  return true;
 }
 /// <summary>
 /// Inactive children are searched too, and the first transform with that exact name wins; null if
 /// none matches.
 /// </summary>
 public static Transform Find(Transform root,string name)=>root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name==name);
 public static void Layer(Transform root,int layer){foreach(var t in root.GetComponentsInChildren<Transform>(true))t.gameObject.layer=layer;}
}

/// <summary>
/// Tracks seconds of air: it drains one second per second underwater, refills at refillPerSecond
/// above water, and once empty takes damageFraction of maximum health every damageInterval seconds.
/// </summary>
public sealed class SurfaceBreath:MonoBehaviour {
 public float capacity=60,remaining=60,refillPerSecond=15,damageInterval=2,damageFraction=.10f;
 SurfaceControls owner;float damageClock;
 public bool IsDrowning=>remaining<=0&&owner&&owner.submerged&&!owner.dead;
 /// <summary>
 /// The 0.1 floor on capacity keeps the ratio finite when capacity is zero.
 /// </summary>
 public float Fraction=>Mathf.Clamp01(remaining/Mathf.Max(.1f,capacity));
 public int damageTicks;
 public void Initialize(SurfaceControls controls){owner=controls;ResetAir();}
 public void ResetAir(){remaining=capacity;damageClock=0;}
 public void Tick(bool underwater,float dt){
  if(!owner||owner.dead||dt<=0)return;
  if(!underwater){remaining=Mathf.Min(capacity,remaining+refillPerSecond*dt);damageClock=0;return;}
  // Example: 0.3 s of air left with dt 0.5 uses up the 0.3, leaving 0.2 s that counts toward
  // drowning in the same frame.
  float held=Mathf.Min(remaining,dt);remaining-=held;float drowningTime=dt-held;
  if(remaining>0)return;damageClock+=drowningTime;
  // The loop applies one hit per full interval, so a long frame can deal several; each hit removes
  // 10% of maximum health by default, clamped at zero, and Die is called when health reaches zero.
  while(damageClock>=damageInterval&&!owner.dead){
   damageClock-=damageInterval;var p=owner.world.player;
   p.ApplyServerVitals(Mathf.Max(0,p.Health-p.MaxHealth*damageFraction),p.Mana,p.Level,p.MaxHealth);
   damageTicks++;if(p.Health<=0)owner.Die();
  }
 }
}
}
