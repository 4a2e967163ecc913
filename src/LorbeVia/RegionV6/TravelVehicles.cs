/*
 * Runs the local player's travel states: calling a wolf mount, walking to an owned skiff, boarding
 * it, and rowing it. Initialize must run first; Tick is then called each frame with the frame's
 * input. Tick interrupts timed casts on damage or movement, advances them into MountNow or
 * BoardNow, simulates the boat, and moves the hero itself while mounted or rowing. When Tick
 * returns true, this component has handled the frame's movement. Approach works separately by
 * rewriting the caller's input by reference so that ordinary walking carries the hero to the hull.
 * Mounts, riders and skiff models are each built as a pair, one copy on layer 30 and one on layer
 * 29.
 */
using System.Collections.Generic;
using System.Linq;
using MeldeMex.LorbeVia.RegionV5;
using DistantLands.Cozy;
using StylizedWater3;
using UnityEngine;
namespace MeldeMex.LorbeVia.RegionV6
{
 // RegionV6 has no TravelBoat of its own; the parent namespace's study boat (a 486 m square) would shadow the imported V5 one.
 using TravelBoat = MeldeMex.LorbeVia.RegionV5.TravelBoat;
 public sealed class TravelVehicles:MonoBehaviour
 {
  public enum Mode{OnFoot,MountCasting,Mounted,Boarding,Rowing,Approaching}
  /// <summary>
  /// Cast durations are in seconds; interactionRange is measured in metres from the hull's bounding
  /// box.
  /// </summary>
  public TravelControls controls; public GameObject nordicWolfPrefab,classicWolfPrefab,boatPrefab; public RuntimeAnimatorController ridingController; public Mode mode=Mode.OnFoot; public float mountCastSeconds=1.5f,boardingSeconds=10,interactionRange=3,mountSpeedMultiplier=1.6f,dazeSeconds=4,dazeSpeedMultiplier=.5f;
  /// <summary>
  /// castProgress runs from 0 to 1 during a cast. Party starts with the local player's id, and
  /// boarding checks it together with Raid.
  /// </summary>
  public TravelBoat boat; public float castProgress,mountedSpeed; public string message=""; public readonly HashSet<string> Party=new() { "local-player"},Raid=new(); GameObject[] wolves; Animator[] wolfAnimators; TravelRiderPose[] riders,companions;
  CharacterController capsule;float castTime,lastHealth,dazedUntil,mountVertical;Vector3 castStart;bool initialized;string wolfState="";
  /// <summary>
  /// approachProgress is the last position where the approach made real headway; stuckTime counts
  /// the time since then.
  /// </summary>
  float approachTime,stuckTime;Vector3 approachProgress;
  public bool Active=>mode is Mode.Mounted or Mode.Rowing;public bool Casting=>mode is Mode.MountCasting or Mode.Boarding;
  public string CastLabel=>mode==Mode.Boarding?"Boarding skiff":"Calling wolf";
  /// <summary>
  /// VisibleRider is the second rider, which is the layer-29 copy.
  /// </summary>
  public bool CompanionTest=>boat&&boat.Crewed;public float DazedFor=>Mathf.Max(0,dazedUntil-Time.time);public NewVikingSubject VisibleRider=>riders is { Length:>1}&&riders[1]?riders[1].subject:null;
  public TravelRiderPose[] Riders=>riders;public TravelRiderPose[] Companions=>companions;public GameObject[] Wolves=>wolves;
  /// <summary>
  /// Starting from Approaching resets to OnFoot so that BeginBoarding's mode check passes. Out of
  /// reach, it starts an approach with fresh timers and still returns true.
  /// </summary>
  public bool RequestBoarding(){if(!boat||controls.dead||mode is not(Mode.OnFoot or Mode.Approaching)){Notify("Return on foot before boarding.");return false;}if(mode==Mode.Approaching)mode=Mode.OnFoot;if(WithinReach())return BeginBoarding();
   mode=Mode.Approaching;approachTime=stuckTime=0;approachProgress=controls.Hero.position;Notify("Approaching skiff. Movement or Escape cancels.");return true;}
  /// <summary>
  /// Any stick, turn, vertical, jump or right-mouse input cancels the approach, as do a missing
  /// boat or death. On arrival, the input is cleared so the hero does not also walk this frame.
  /// </summary>
  public void Approach(ref TravelControls.InputFrame input,float dt){if(mode!=Mode.Approaching)return;var moving=!boat||controls.dead||TravelControls.Movement(input).sqrMagnitude>.001f||Mathf.Abs(input.turn)>.001f||Mathf.Abs(input.vertical)>.001f||input.jump||input.rightMouse;if(moving){CancelCast("Approach cancelled.");return;}if(WithinReach()){mode=Mode.OnFoot;BeginBoarding();input=default;return;}
  // Horizontal movement of more than 0.15 from the checkpoint moves the checkpoint and resets the
  // stuck timer.
  approachTime+=dt;stuckTime+=dt;var progress=Vector3.ProjectOnPlane(controls.Hero.position-approachProgress,Vector3.up);if(progress.magnitude>.15f){approachProgress=controls.Hero.position;stuckTime=0;}
  // The approach gives up after 2.5 s without headway or 60 s in total.
  if(stuckTime>2.5f||approachTime>60f){CancelCast("The route to the skiff is blocked. Move around the obstacle and try again.");return;}
  // The hero turns toward the closest point of the hull's bounding box at up to 300 degrees per
  // second.
  var bounds=Find(boat.hull,"Hull").GetComponent<Renderer>().bounds;var point=bounds.ClosestPoint(controls.Hero.position+Vector3.up*.65f);var start=Vector3.ProjectOnPlane(point-controls.Hero.position,Vector3.up);if(start.sqrMagnitude>.01f)controls.Hero.rotation=Quaternion.RotateTowards(controls.Hero.rotation,Quaternion.LookRotation(start),300*dt);
  // The synthetic input walks forward. When swimming more than 1.12 below the water level, the
  // hero also rises at half strength.
  input=new(){forward=1,walk=controls.walking};if(controls.swimming&&controls.Hero.position.y<controls.waterLevel-1.12f)input.vertical=.5f;}
  /// <summary>
  /// Capturing the current health here keeps Tick from treating the first frame as damage.
  /// </summary>
  public void Initialize(TravelControls c){controls=c;capsule=c.Hero.GetComponent<CharacterController>();lastHealth=c.world.player.Health;initialized=true;}
  public void Notify(string s){message=s;if(controls.hud)controls.hud.Notify(s);}
  public bool BeginMount()
  {if(mode==Mode.Mounted){Dismount();return true;}
   if(!initialized||controls.dead||controls.swimming||mode!=Mode.OnFoot||!controls.Grounded){Notify("Stand on clear land to call your wolf.");return false;}
   mode=Mode.MountCasting;castTime=0;castStart=controls.Hero.position;castProgress=0;return true;}

  /// <summary>
  /// Reach and the owner's party/raid rule are checked at the start; BoardNow checks them again
  /// when the cast ends.
  /// </summary>
  public bool BeginBoarding(){if(!boat||controls.dead||mode!=Mode.OnFoot){Notify("Return on foot before boarding.");return false;}if(!WithinReach()){Notify("Move closer to your skiff.");return false;}
   if(!TravelBoat.MayBoard(boat.Owner,"local-player",Party,Raid)){Notify("You must belong to the owner's party or raid.");return false;}
   mode=Mode.Boarding;castTime=0;castProgress=0;castStart=controls.Hero.position;Notify("Boarding skiff — stay still for ten seconds.");return true;}

  /// <summary>
  /// Distance is measured from a point 0.65 above the hero's feet to the hull renderer's
  /// axis-aligned bounds. For example, standing 2.5 m beside any part of a long hull counts as in
  /// reach.
  /// </summary>
  public bool WithinReach(){if(!boat)return false;var b=Find(boat.hull,"Hull").GetComponent<Renderer>().bounds;var player=controls.Hero.position+Vector3.up*.65f;return Vector3.Distance(b.ClosestPoint(player),player)<=interactionRange;}

  /// <summary>
  /// In split screen, clicks on the left half are cast from the reference camera. The ray is filled
  /// in even when there is no boat.
  /// </summary>
  public bool PointAtBoat(Vector2 screenPoint,out Ray ray)
  {var source=controls.cameraControl.GetComponent<Camera>();if(controls.world.split&&screenPoint.x<Screen.width*.5f)source=controls.world.referenceCamera;ray=source.ScreenPointToRay(screenPoint);if(!boat)return false;
   // Hits are sorted by distance, triggers included, and CharacterController hits are skipped. The
   // result is true only when the nearest remaining hit is part of the boat's hierarchy.
   var hit=Physics.RaycastAll(ray,100,~0,QueryTriggerInteraction.Collide).OrderBy(h=>h.distance).FirstOrDefault(h=>h.collider&&!h.collider.GetComponent<CharacterController>());return hit.transform?.IsChildOf(boat.transform)??false;}
  /// <summary>
  /// This does nothing unless a cast or approach is running, so the death and damage paths can call
  /// it freely.
  /// </summary>
  public void CancelCast(string reason="Boarding cancelled."){if(!Casting&&mode!=Mode.Approaching)return;mode=Mode.OnFoot;castTime=castProgress=0;Notify(reason);}
  public void SummonBoat(){if(controls.dead||Active||Casting||mode==Mode.Approaching){Notify("Leave your current travel state first.");return;}
   if(!boat)CreateBoat();if(boat.Piloted){Notify("The skiff is occupied.");return;}
   // The search tries rings from 3 m to 42 m in 3 m steps. Each ring has 12 headings 30 degrees
   // apart, starting from the hero's facing, so the first try is 3 m straight ahead. The first
   // spot at water level that the boat reports navigable wins, and the skiff takes the hero's yaw.
   var placed=false;var old=boat.transform.position;for(float distance=3;distance<=42&&!placed;distance+=3)for(int i=0;i<12&&!placed;i++){var angle=(controls.Hero.eulerAngles.y+i*30)*Mathf.Deg2Rad;var target=controls.Hero.position+new Vector3(Mathf.Sin(angle),0,Mathf.Cos(angle))*distance;target.y=controls.waterLevel;var rotation=Quaternion.Euler(0,controls.Hero.eulerAngles.y,0);if(boat.Navigable(target,rotation)){boat.transform.SetPositionAndRotation(target,rotation);boat.gameObject.SetActive(true);placed=true;}}
   if(!placed){boat.transform.position=old;Notify("Reach a coast with enough water for the skiff.");return;}
   // The new placement is persisted right away.
   boat.Save();Notify("Your skiff is nearby. Right-click its hull to board.");}

  void CreateBoat(){
   var root=new GameObject("Owned Crimson Skiff");
   // Each prefab sits under a child turned 180 degrees about Y, so the model faces opposite to the
   // root's forward.
   Transform Model(string name){var t=new GameObject(name).transform;t.SetParent(root.transform,false);var m=new GameObject("Forward axis").transform;m.SetParent(t,false);m.localRotation=Quaternion.Euler(0,180,0);Instantiate(boatPrefab,m);return t;}
   // The body is kinematic without gravity, so the boat moves only by setting its transform.
   boat=root.AddComponent<TravelBoat>();var body=root.AddComponent<Rigidbody>();body.isKinematic=true;body.useGravity=false;var saltrock=Model("Saltrock skiff");var westfall=Model("Westfall skiff");Layer(saltrock,29);Layer(westfall,30);boat.Initialize(saltrock,westfall,controls.waterLevel);boat.SavePath=System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath,"../AssetsRaw/SaltrockRegion/v06/LocalSave/owned-skiff.json"));
   // Both hulls get non-convex mesh colliders, but the layer-30 copy's collider excludes every
   // layer.
   foreach(var model in new[]{saltrock,westfall}){var hull=Find(model,"Hull");var col=hull.gameObject.AddComponent<MeshCollider>();col.sharedMesh=hull.GetComponent<MeshFilter>().sharedMesh;col.convex=false;if(model==westfall)col.excludeLayers=~0;}
   // A default position is set first; a successful Load may replace it.
   root.transform.position=new(-165,controls.waterLevel,-190);if(boat.Load())Notify("Your saved skiff and cargo are restored.");}

  /// <summary>
  /// This path has to match the SavePath assigned in CreateBoat.
  /// </summary>
  public void RestoreSavedBoat(){if(System.IO.File.Exists(System.IO.Path.Combine(Application.dataPath,"../AssetsRaw/SaltrockRegion/v06/LocalSave/owned-skiff.json")))CreateBoat();}

  /// <summary>
  /// Two wolves are parented to the hero. The classic wolf and the reference rider go on layer 30,
  /// and the nordic wolf goes on layer 29.
  /// </summary>
  void MountNow()
  {mode=Mode.Mounted;castProgress=0;mountVertical=0;wolfState="";dazedUntil=0;
   wolves=new GameObject[2];wolfAnimators=new Animator[2];riders=new TravelRiderPose[2];
   for(int i=0;i<2;i++)
   {
    wolves[i]=new GameObject(i==0?"Black wolf mount":"Nordic wolf mount");wolves[i].transform.SetParent(controls.Hero,false);
    wolves[i].transform.localRotation=Quaternion.Euler(0,180,0);Instantiate(i==0?classicWolfPrefab:nordicWolfPrefab,wolves[i].transform);
    Layer(wolves[i].transform,i==0?30:29);wolfAnimators[i]=wolves[i].GetComponentInChildren<Animator>();
    riders[i]=CreateRider(i==0,Find(wolves[i].transform,"RiderSeat"),false);
   }
   // The capsule grows to 2.4 m with a 0.45 radius to cover the wolf; Dismount restores 1.84 m and
   // 0.28.
   HideFoot();capsule.height=2.4f;
   capsule.center=new(0,1.22f,0);capsule.radius=.45f;
   controls.state="Mounted";controls.cameraControl.focusHeight=2.1f;Notify("Mounted. Z dismounts; your usual movement and jump controls apply.");
  }

  /// <summary>
  /// Each rider clones the classic prefab and copies the hero's armor and belt. Rowing riders
  /// follow the boat's heading and face 180 degrees.
  /// </summary>
  TravelRiderPose CreateRider(bool reference,Transform seat,bool rowing)
  {var subject=Instantiate(controls.classicPrefab);Layer(subject.transform,reference?30:29);
   subject.SetEquipment(controls.armor,false,false);var equipment=subject.GetComponent<NewVikingEquipment>();equipment.beltEquipped=controls.belt;equipment.Apply();
   var pose=subject.gameObject.AddComponent<TravelRiderPose>();pose.Initialize(subject,ridingController);pose.seat=seat;
   pose.heading=rowing?boat.transform:controls.Hero;pose.rowing=rowing;pose.facing=rowing?180:0;return pose;
  }

  public void RefreshEquipment()
  {foreach(var set in new[]{riders,companions})if(set!=null)foreach(var rider in set)if(rider){rider.subject.SetEquipment(controls.armor,false,false);var e=rider.subject.GetComponent<NewVikingEquipment>();e.beltEquipped=controls.belt;e.Apply();}}

  /// <summary>
  /// The order is cancel, dismount, then leave the boat. Unlike LeaveBoat, leaving here skips the
  /// search for a landing spot and simply re-enables the capsule.
  /// </summary>
  public void ExitForDeathOrRevive()
  {CancelCast("Boarding cancelled.");if(mode==Mode.Mounted)Dismount();if(mode==Mode.Rowing){boat.Leave("local-player");ClearRiders();mode=Mode.OnFoot;capsule.enabled=true;ShowFoot();}}

  void BoardNow()
  {if(!WithinReach()||!boat.TryBoard("local-player",Party,Raid,out _)){CancelCast("Boarding is no longer available.");return;}
   // The capsule is disabled so Tick can pin the hero to the boat without collisions. Swimming
   // state and breath are reset.
   mode=Mode.Rowing;castProgress=0;capsule.enabled=false;HideFoot();controls.swimming=false;controls.submerged=false;controls.state="Rowing";controls.breath.ResetAir();
   // The local player takes the non-second seat and grip index 1. The test companion uses the
   // other seat and grip 0.
   riders=new TravelRiderPose[2];for(int i=0;i<2;i++){riders[i]=CreateRider(i==0,boat.Seat(false,i==0),true);riders[i].leftGrip=boat.Grip(1,false,i==0);riders[i].rightGrip=boat.Grip(1,true,i==0);}
   controls.cameraControl.focusHeight=1.15f;controls.cameraControl.yaw=boat.transform.eulerAngles.y;Notify("Aboard your skiff. Use Leave Boat to disembark.");}

  void HideFoot(){foreach(var subject in controls.subjects)subject.gameObject.SetActive(false);}
  void ShowFoot(){controls.state="Idle";controls.subjects[0].gameObject.SetActive(true);controls.SelectThird(controls.third);controls.Equipment();foreach(var subject in controls.subjects)if(subject.gameObject.activeSelf)subject.SetState("Idle",0,true);controls.cameraControl.focusHeight=1.35f;}
  /// <summary>
  /// Both rider sets are destroyed and their references nulled, so later checks see them gone.
  /// </summary>
  void ClearRiders(){if(riders!=null)foreach(var r in riders)if(r)Destroy(r.gameObject);riders=null;if(companions!=null)foreach(var r in companions)if(r)Destroy(r.gameObject);companions=null;}
  public void Dismount()
  {if(mode!=Mode.Mounted)return;ClearRiders();if(wolves!=null)foreach(var wolf in wolves)if(wolf)Destroy(wolf);wolves=null;
   mode=Mode.OnFoot;capsule.height=1.84f;capsule.center=new(0,.93f,0);capsule.radius=.28f;ShowFoot();
   // After the capsule shrinks, the hero is teleported to its own current position.
   controls.Teleport(controls.Hero.position);Notify("Dismounted.");
  }

  public bool LeaveBoat()
  {if(mode!=Mode.Rowing){return false;}
   Vector3 target=default;bool found=false;
   // Up to six candidates are tried: 1.45 m to each side, at the middle and 1.7 m fore and aft,
   // starting 2 m up. Each is cast down 25 m against layer 29, ignoring the boat itself.
   foreach(var side in new[]{1f,-1f})foreach(var lengthwise in new[]{0,-1.7f,1.7f}){var raw=boat.transform.TransformPoint(new(side*1.45f,2,lengthwise));var hit=Physics.RaycastAll(raw,Vector3.down,25,1<<29,QueryTriggerInteraction.Ignore).Where(h=>!h.transform.IsChildOf(boat.transform)).OrderBy(h=>h.distance).FirstOrDefault();
    // The height is the ground plus 0.06, but never below waterLevel - 1, which is also used when
    // nothing is hit. A candidate whose 0.29-radius capsule overlaps nothing but the hero becomes
    // the target.
    raw.y=hit.collider?Mathf.Max(hit.point.y+.06f,controls.waterLevel-1):controls.waterLevel-1;if(!Physics.OverlapCapsule(raw+Vector3.up*.32f,raw+Vector3.up*1.55f,.29f,1<<29,QueryTriggerInteraction.Ignore).Any(c=>!c.transform.IsChildOf(controls.Hero))){target=raw;found=true;break;}}
   if(!found){Notify("No clear place to disembark. Move the skiff away from obstacles.");return false;}
   boat.Leave("local-player");ClearRiders();mode=Mode.OnFoot;controls.Teleport(target);ShowFoot();Notify("You left the skiff. Its position and cargo are saved.");return true;
  }

  public bool ToggleTestCompanion()
  {if(mode!=Mode.Rowing){Notify("Board first to test the second rowing station.");return false;}
   // Toggling off removes the test rower from both the boat and the party.
   if(boat.Crewed){boat.Leave(boat.Second);if(companions!=null)foreach(var r in companions)if(r)Destroy(r.gameObject);companions=null;Party.Remove("local-test-rower");return true;}
   // The test id is added to Party first, so it passes the party check in TryBoard.
   Party.Add("local-test-rower");if(!boat.TryBoard("local-test-rower",Party,Raid,out var reason)){Notify(reason);return false;}companions=new TravelRiderPose[2];
   for(int i=0;i<2;i++){var pose=CreateRider(i==0,boat.Seat(true,i==0),true);pose.leftGrip=boat.Grip(0,false,i==0);pose.rightGrip=boat.Grip(0,true,i==0);companions[i]=pose;}
   Notify("Local crew preview: the second station is rowing. This is not online multiplayer.");return true;}

  /// <summary>
  /// Damage cancels any cast or approach. While mounted, it also applies a daze for dazeSeconds,
  /// during which mount speed is scaled by dazeSpeedMultiplier.
  /// </summary>
  public void OnDamage(){if(Casting||mode==Mode.Approaching)CancelCast("Interaction interrupted by damage.");if(mode==Mode.Mounted){dazedUntil=Time.time+dazeSeconds;Notify("Dazed — mount speed reduced.");}}

  public bool Tick(TravelControls.InputFrame input,float dt)
  {
   if(!initialized)return false;
   // Any drop in health since the last frame counts as damage.
   if(controls.world.player.Health<lastHealth)OnDamage();
   lastHealth=controls.world.player.Health;
   // Keys are read only when the input is not scripted and the HUD is not taking text. Z also
   // dismounts, because BeginMount does that when already mounted.
   if(!controls.testInput&&!TravelHud.Typing){if(Input.GetKeyDown(KeyCode.Z))BeginMount();if(Input.GetKeyDown(KeyCode.R))SummonBoat();if(Input.GetKeyDown(KeyCode.Escape))if(Casting||mode==Mode.Approaching)CancelCast();}
    Vector2 m=TravelControls.Movement(input);
   if(Casting)
   {
    // A cast breaks on death, stick input, jump, drifting more than 0.25 m from where it started,
    // or, when boarding, losing reach.
    if(controls.dead||m.sqrMagnitude>.001f||input.jump||Vector3.Distance(castStart,controls.Hero.position)>.25f||(mode==Mode.Boarding&&!WithinReach()))CancelCast("Interaction cancelled by movement.");
    else{castTime+=dt;castProgress=Mathf.Clamp01(castTime/(mode==Mode.Boarding?boardingSeconds:mountCastSeconds));if(castProgress>=1)if(mode==Mode.Boarding)BoardNow();else MountNow();}
   }
   // The boat is simulated every frame; it gets steering input only while rowing.
   if(boat)boat.Tick(mode==Mode.Rowing?m:Vector2.zero,controls.Hero.eulerAngles.y,controls.swimSpeed,dt);
   if(mode==Mode.Rowing)
   {
    // Leaving the boat sets suppressJumpUntilRelease so the held jump does not repeat on foot. The
    // frame is claimed even if no landing spot was found.
    if(input.jump){if(LeaveBoat())controls.suppressJumpUntilRelease=true;return true;}
    controls.Hero.SetPositionAndRotation(boat.transform.position,boat.transform.rotation);controls.submerged=false;controls.swimming=false;return true;
   }
   if(mode!=Mode.Mounted)return false;
   // The dead flag is set again after the exit path before returning.
   if(controls.dead){ExitForDeathOrRevive();controls.dead=true;return false;}
   // While grounded, vertical speed is held at -2 so it does not build up and the capsule stays
   // pressed to the ground.
   if(capsule.isGrounded&&mountVertical<0)mountVertical=-2;
   if(input.jump&&capsule.isGrounded)mountVertical=controls.jumpSpeed;mountVertical-=controls.gravity*dt;
   // For example, a run speed of 5 gives 8 m/s mounted, or 4 m/s while dazed. Moving backward
   // scales that by a further 0.55.
   mountedSpeed=(input.walk?controls.walkSpeed:controls.runSpeed)*mountSpeedMultiplier*(DazedFor>0?dazeSpeedMultiplier:1);
   if(m.y<0)mountedSpeed*=.55f;
   var motion=(controls.Hero.forward*m.y+controls.Hero.right*m.x)*mountedSpeed;capsule.Move((motion+Vector3.up*mountVertical)*dt);
   var state=!capsule.isGrounded?(mountVertical>0?"Jump":"Fall"):m.sqrMagnitude<.01f?"Idle":input.walk?"Walk":"Run";
   // Wolf animators are crossfaded only when the state name changes.
   if(wolfState!=state){wolfState=state;foreach(var animator in wolfAnimators)animator.CrossFadeInFixedTime(state,.16f,0);}
   // Falling more than 0.8 below the water level dismounts the hero, unless a point 0.6 m above
   // the hero lies inside a mine interior region.
   if(controls.Hero.position.y<controls.waterLevel-.8f&&!MineInteriorRegion.IsDry(controls.Hero.position+Vector3.up*.6f)){Dismount();Notify("The wolf dismounts in deep water.");return false;}
   return true;
  }
  /// <summary>
  /// The search includes inactive children and returns the first name match, or null.
  /// </summary>
  public static Transform Find(Transform root,string name)=>root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name==name);
  public static void Layer(Transform root,int layer){foreach(var t in root.GetComponentsInChildren<Transform>(true))t.gameObject.layer=layer;}
 }
}
