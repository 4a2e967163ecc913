/*
 * Runs the local player's travel state machine: calling and riding a wolf, and walking to,
 * boarding and rowing an owned skiff. Initialize must run first. After that the caller feeds Tick
 * each frame; Tick detects damage, reads the Z, R and Escape keys, advances timed casts and drives
 * the boat, and while mounted it moves the hero's controller, returning true when the vehicle owns
 * movement. Boarding checks pass the shared Party and Raid sets to TravelBoat, and each wolf and
 * rider is built as a pair on layers 29 and 30.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using MeldeMex.LorbeVia.RegionV2;
namespace MeldeMex.LorbeVia.RegionV3 { public sealed class TravelVehicles:MonoBehaviour{public enum Mode{OnFoot,MountCasting,Mounted,Boarding,Rowing,Approaching} public TravelControls controls; public GameObject nordicWolfPrefab,classicWolfPrefab,boatPrefab;public RuntimeAnimatorController ridingController;public Mode mode=Mode.OnFoot;public float mountCastSeconds=1.5f,boardingSeconds=10,interactionRange=3,mountSpeedMultiplier=1.6f,dazeSeconds=4,dazeSpeedMultiplier=.5f;public TravelBoat boat;public float castProgress,mountedSpeed;public string message="";public readonly HashSet<string>Party=new HashSet<string>{"local-player"},Raid=new HashSet<string>();
 /// <summary>
 /// Wolves, animators and riders are parallel pairs: index 0 is the classic or reference copy on
 /// layer 30, and index 1 the copy on layer 29.
 /// </summary>
 GameObject[] wolves;Animator[] wolfAnimators;TravelRiderPose[] riders,companions;CharacterController capsule;float castTime,lastHealth,dazedUntil,mountVertical;Vector3 castStart;bool initialized;string wolfState="";
 /// <summary>
 /// VisibleRider is the layer-29 rider at index 1, or null without a pair; DazedFor is the daze
 /// time left, never below zero.
 /// </summary>
 public bool Active=>mode==Mode.Mounted||mode==Mode.Rowing;public bool Casting=>mode==Mode.MountCasting||mode==Mode.Boarding;public string CastLabel=>mode==Mode.Boarding?"Boarding skiff":"Calling wolf";public bool CompanionTest=>boat&&boat.Crewed;public float DazedFor=>Mathf.Max(0,dazedUntil-Time.time);public NewVikingSubject VisibleRider=>riders!=null&&riders.Length>1&&riders[1]?riders[1].subject:null;public TravelRiderPose[] Riders=>riders;public TravelRiderPose[] Companions=>companions;public GameObject[] Wolves=>wolves;
 /// <summary>
 /// Approaching is reset to OnFoot because BeginBoarding accepts only OnFoot. In reach, it starts
 /// the cast at once; otherwise the hero's position becomes the first progress checkpoint.
 /// </summary>
 public bool RequestBoarding(){if(!boat||controls.dead||(mode!=Mode.OnFoot&&mode!=Mode.Approaching)){Notify("Return on foot before boarding.");return false;}if(mode==Mode.Approaching)mode=Mode.OnFoot;if(WithinReach())return BeginBoarding();mode=Mode.Approaching;approachTime=stuckTime=0;approachProgress=controls.Hero.position;Notify("Approaching skiff. Movement or Escape cancels.");return true;}
/// <summary>
/// Replaces the caller's input by reference with an automated walk, so it must see the player's
/// real frame first.
/// </summary>
public void Approach(ref TravelControls.InputFrame input,float dt){if(mode!=Mode.Approaching)return;
 Vector2 requested=TravelControls.Movement(input);if(!boat||controls.dead||requested.sqrMagnitude>.001f||Mathf.Abs(input.turn)>.001f||Mathf.Abs(input.vertical)>.001f||input.jump||input.rightMouse){CancelCast("Approach cancelled.");return;}
 if(WithinReach()){mode=Mode.OnFoot;BeginBoarding();input=default;return;}approachTime+=dt;stuckTime+=dt;
 // Each horizontal move of more than .15 units past the checkpoint moves the checkpoint and clears
 // stuckTime.
 Vector3 progress=Vector3.ProjectOnPlane(controls.Hero.position-approachProgress,Vector3.up);if(progress.magnitude>.15f){approachProgress=controls.Hero.position;stuckTime=0f;}
 // For example, standing against a rock for 2.6 seconds, or walking 61 seconds in total, ends the
 // approach.
 if(stuckTime>2.5f||approachTime>60){CancelCast("The route to the skiff is blocked. Move around the obstacle and try again.");return;}
 // Turns at up to 300 degrees per second toward the nearest point of the hull's renderer bounds,
 // flattened to the ground plane, then walks forward.
 Bounds bounds=Find(boat.hull,"Hull").GetComponent<Renderer>().bounds;Vector3 toSkiff=Vector3.ProjectOnPlane(bounds.ClosestPoint(controls.Hero.position+Vector3.up*.65f)-controls.Hero.position,Vector3.up);if(toSkiff.sqrMagnitude>.01f)controls.Hero.rotation=Quaternion.RotateTowards(controls.Hero.rotation,Quaternion.LookRotation(toSkiff),300*dt);input=new TravelControls.InputFrame{forward=1,walk=controls.walking};
 // A hero swimming more than 1.12 units below the water line gets half-strength upward input.
 if(controls.swimming&&controls.Hero.position.y<controls.waterLevel-1.12f)input.vertical=.5f;}
 /// <summary>
 /// Takes the current health as the baseline so the first Tick sees no damage; Tick and BeginMount
 /// do nothing until this runs.
 /// </summary>
 float approachTime,stuckTime;Vector3 approachProgress;public void Initialize(TravelControls c){controls=c;capsule=c.Hero.GetComponent<CharacterController>();lastHealth=c.world.player.Health;initialized=true;}
 /// <summary>
 /// Pressing the mount key while already mounted dismounts instead of starting a cast.
 /// </summary>
 public void Notify(string s){message=s;if(controls.hud)controls.hud.Notify(s);} public bool BeginMount(){if(mode==Mode.Mounted){Dismount();return true;}
  if(!initialized||controls.dead||controls.swimming||mode!=Mode.OnFoot||!controls.Grounded){Notify("Stand on clear land to call your wolf.");return false;}
 mode=Mode.MountCasting;castTime=0;castStart=controls.Hero.position;castProgress=0;return true;}
 public bool BeginBoarding(){if(!boat||controls.dead||mode!=Mode.OnFoot){Notify("Return on foot before boarding.");return false;}
  if(!WithinReach()){Notify("Move closer to your skiff.");return false;}if(!TravelBoat.MayBoard(boat.Owner,"local-player",Party,Raid)){Notify("You must belong to the owner's party or raid.");return false;}
 mode=Mode.Boarding;castTime=0;castProgress=0;castStart=controls.Hero.position;Notify("Boarding skiff — stay still for ten seconds.");return true;}
 /// <summary>
 /// Measures from .65 above the feet to the hull bounds: with interactionRange 3, a gap of 2.9 is
 /// in reach and 3.1 is not.
 /// </summary>
 public bool WithinReach(){if(!boat)return false;Renderer r=Find(boat.hull,"Hull").GetComponent<Renderer>();Vector3 p=controls.Hero.position+Vector3.up*.65f;return Vector3.Distance(r.bounds.ClosestPoint(p),p)<=interactionRange;}
 /// <summary>
 /// In split screen, clicks on the left half of the screen are cast from the reference camera.
 /// </summary>
 public bool PointAtBoat(Vector2 screenPoint,out Ray ray){Camera cam=controls.cameraControl.GetComponent<Camera>();if(controls.world.split&&screenPoint.x<Screen.width*.5f)cam=controls.world.referenceCamera;ray=cam.ScreenPointToRay(screenPoint);
 // Takes the nearest hit, triggers included, that isn't a character controller. When nothing
 // qualifies, the default hit has no transform and the result is false.
 if(!boat)return false;Transform hit=Physics.RaycastAll(ray,100,~0,QueryTriggerInteraction.Collide).OrderBy(h=>h.distance).FirstOrDefault(h=>h.collider&&!h.collider.GetComponent<CharacterController>()).transform;return hit!=null&&hit.IsChildOf(boat.transform);}
 public void CancelCast(string reason="Boarding cancelled."){if(!Casting&&mode!=Mode.Approaching)return;mode=Mode.OnFoot;castTime=castProgress=0;Notify(reason);} 
 public void SummonBoat(){if(controls.dead||Active||Casting||mode==Mode.Approaching){Notify("Leave your current travel state first.");return;}if(!boat)CreateBoat();if(boat.Piloted){Notify("The skiff is occupied.");return;}bool saved=false;Vector3 oldPosition=boat.transform.position;
  // Tries rings 3 to 42 units out in 3-unit steps, with twelve headings 30 degrees apart starting
  // straight ahead. For example, the first candidate is 3 ahead and the thirteenth 6 ahead; the
  // first navigable one stops both loops.
  for(float range=3;range<=42&&!saved;range+=3)for(int offset=0;offset<12&&!saved;offset++){float yaw=(controls.Hero.eulerAngles.y+offset*30)*Mathf.Deg2Rad;Vector3 candidate=controls.Hero.position+new Vector3(Mathf.Sin(yaw),0,Mathf.Cos(yaw))*range;candidate.y=controls.waterLevel;Quaternion rotation=Quaternion.Euler(0,controls.Hero.eulerAngles.y,0);if(boat.Navigable(candidate,rotation)){boat.transform.SetPositionAndRotation(candidate,rotation);boat.gameObject.SetActive(true);saved=true;}}
 if(!saved){boat.transform.position=oldPosition;Notify("Reach a coast with enough water for the skiff.");return;}boat.Save();Notify("Your skiff is nearby. Right-click its hull to board.");}
 /// <summary>
 /// Builds two skiff copies under one kinematic, gravity-free root, each prefab turned 180 degrees
 /// under a Forward axis. Saltrock goes on layer 29 and Westfall on layer 30, and the Westfall hull
 /// collider excludes every layer from contacts.
 /// </summary>
 void CreateBoat(){GameObject root=new GameObject("Owned Crimson Skiff");Transform Model(string name){Transform t=new GameObject(name).transform;t.SetParent(root.transform,false);Transform axis=new GameObject("Forward axis").transform;axis.SetParent(t,false);axis.localRotation=Quaternion.Euler(0,180,0);Instantiate(boatPrefab,axis);return t;}boat=root.AddComponent<TravelBoat>();Rigidbody r=root.AddComponent<Rigidbody>();r.isKinematic=true;r.useGravity=false;Transform regular=Model("Saltrock skiff"),ancient=Model("Westfall skiff");Layer(regular,29);Layer(ancient,30);boat.Initialize(regular,ancient,controls.waterLevel);foreach(Transform visual in new[]{regular,ancient}){Transform h=Find(visual,"Hull");MeshCollider col=h.gameObject.AddComponent<MeshCollider>();col.sharedMesh=h.GetComponent<MeshFilter>().sharedMesh;col.convex=false;if(visual==ancient)col.excludeLayers=~0;}root.transform.position=new Vector3(-165,controls.waterLevel,-190);if(boat.Load())Notify("Your saved skiff and cargo are restored.");}
 /// <summary>
 /// Creates the boat at startup only when the save file exists relative to the data path.
 /// </summary>
 public void RestoreSavedBoat(){if(File.Exists(Path.Combine(Application.dataPath,"../AssetsRaw/SaltrockRegion/v03/LocalSave/owned-skiff.json")))CreateBoat();}
 /// <summary>
 /// The capsule grows to height 2.4, centre 1.22 and radius .45; Dismount restores 1.84, .93 and
 /// .28.
 /// </summary>
 void MountNow(){mode=Mode.Mounted;castProgress=0;mountVertical=0;wolfState="";dazedUntil=0;wolves=new GameObject[2];wolfAnimators=new Animator[2];riders=new TravelRiderPose[2];for(int i=0;i<2;i++){wolves[i]=new GameObject(i==0?"Black wolf mount":"Nordic wolf mount");wolves[i].transform.SetParent(controls.Hero,false);wolves[i].transform.localRotation=Quaternion.Euler(0,180,0);Instantiate(i==0?classicWolfPrefab:nordicWolfPrefab,wolves[i].transform);Layer(wolves[i].transform,i==0?30:29);wolfAnimators[i]=wolves[i].GetComponentInChildren<Animator>();riders[i]=CreateRider(i==0,Find(wolves[i].transform,"RiderSeat"),false);}HideFoot();capsule.height=2.4f;capsule.center=new Vector3(0,1.22f,0);capsule.radius=.45f;controls.state="Mounted";controls.cameraControl.focusHeight=2.1f;Notify("Mounted. Z dismounts; your usual movement and jump controls apply.");}
 TravelRiderPose CreateRider(bool reference,Transform seat,bool rowing){var subject=Instantiate(controls.classicPrefab);Layer(subject.transform,reference?30:29);subject.SetEquipment(controls.armor,false,false);var eq=subject.GetComponent<NewVikingEquipment>();eq.beltEquipped=controls.belt;eq.Apply();var pose=subject.gameObject.AddComponent<TravelRiderPose>();pose.Initialize(subject,ridingController);pose.seat=seat;pose.heading=rowing?boat.transform:controls.Hero;pose.rowing=rowing;pose.facing=rowing?180:0;return pose;}
 public void RefreshEquipment(){foreach(var pose in new[]{riders,companions})if(pose!=null)foreach(var rider in pose)if(rider){rider.subject.SetEquipment(controls.armor,false,false);var eq=rider.subject.GetComponent<NewVikingEquipment>();eq.beltEquipped=controls.belt;eq.Apply();}}
 /// <summary>
 /// Re-enables the capsule because BoardNow turned it off.
 /// </summary>
 public void ExitForDeathOrRevive(){CancelCast("Boarding cancelled.");if(mode==Mode.Mounted)Dismount();if(mode==Mode.Rowing){boat.Leave("local-player");ClearRiders();mode=Mode.OnFoot;capsule.enabled=true;ShowFoot();}}
 /// <summary>
 /// Reach and TryBoard are checked again because either can change during the cast. Rowing riders
 /// take station 1's grips, and the camera yaw lines up with the boat.
 /// </summary>
 void BoardNow(){if(!WithinReach()||!boat.TryBoard("local-player",Party,Raid,out string reason)){CancelCast("Boarding is no longer available.");return;}mode=Mode.Rowing;castProgress=0;capsule.enabled=false;HideFoot();controls.swimming=false;controls.submerged=false;controls.state="Rowing";controls.breath.ResetAir();riders=new TravelRiderPose[2];for(int i=0;i<2;i++){riders[i]=CreateRider(i==0,boat.Seat(false,i==0),true);riders[i].leftGrip=boat.Grip(1,false,i==0);riders[i].rightGrip=boat.Grip(1,true,i==0);}controls.cameraControl.focusHeight=1.15f;controls.cameraControl.yaw=boat.transform.eulerAngles.y;Notify("Aboard your skiff. Use Leave Boat to disembark.");}
 void HideFoot(){foreach(var s in controls.subjects)s.gameObject.SetActive(false);}void ShowFoot(){controls.state="Idle";controls.subjects[0].gameObject.SetActive(true);controls.SelectThird(controls.third);controls.Equipment();foreach(var s in controls.subjects)if(s.gameObject.activeSelf)s.SetState("Idle",0f,true);controls.cameraControl.focusHeight=1.35f;}
 void ClearRiders(){if(riders!=null)foreach(var r in riders)if(r)Destroy(r.gameObject);riders=null;if(companions!=null)foreach(var r in companions)if(r)Destroy(r.gameObject);companions=null;}
 public void Dismount(){if(mode!=Mode.Mounted)return;ClearRiders();if(wolves!=null)foreach(var w in wolves)if(w)Destroy(w);wolves=null;mode=Mode.OnFoot;capsule.height=1.84f;capsule.center=new Vector3(0,.93f,0);capsule.radius=.28f;ShowFoot();controls.Teleport(controls.Hero.position);Notify("Dismounted.");}
 /// <summary>
 /// Tries six boat-space spots, 1.45 out on each side at mid-ship and 1.7 fore and aft. Each stands
 /// on its layer-29 ground hit plus .06, never below one unit under the water line. A spot is kept
 /// only if a .29-radius capsule overlaps nothing but the hero.
 /// </summary>
 public bool LeaveBoat(){if(mode!=Mode.Rowing)return false;Vector3 safe=default;bool found=false;float[] sides={1,-1},along={0,-1.7f,1.7f};foreach(float side in sides)foreach(float fore in along){Vector3 candidate=boat.transform.TransformPoint(new Vector3(side*1.45f,2,fore));var hit=Physics.RaycastAll(candidate,Vector3.down,25,1<<29,QueryTriggerInteraction.Ignore).Where(h=>!h.transform.IsChildOf(boat.transform)).OrderBy(h=>h.distance).FirstOrDefault();candidate.y=hit.collider?Mathf.Max(hit.point.y+.06f,controls.waterLevel-1):controls.waterLevel-1;if(!Physics.OverlapCapsule(candidate+Vector3.up*.32f,candidate+Vector3.up*1.55f,.29f,1<<29,QueryTriggerInteraction.Ignore).Any(c=>!c.transform.IsChildOf(controls.Hero))){safe=candidate;found=true;break;}}if(!found){Notify("No clear place to disembark. Move the skiff away from obstacles.");return false;}boat.Leave("local-player");ClearRiders();mode=Mode.OnFoot;controls.Teleport(safe);ShowFoot();Notify("You left the skiff. Its position and cargo are saved.");return true;}
 public bool ToggleTestCompanion(){if(mode!=Mode.Rowing){Notify("Board first to test the second rowing station.");return false;}
  // Removing the test rower frees the second station, destroys its pair and drops it from Party.
  if(boat.Crewed){boat.Leave(boat.Second);if(companions!=null)foreach(var rider in companions)if(rider)Destroy(rider.gameObject);companions=null;Party.Remove("local-test-rower");return true;}
  Party.Add("local-test-rower");
  if(!boat.TryBoard("local-test-rower",Party,Raid,out string reason)){Notify(reason);return false;}
  companions=new TravelRiderPose[2];for(int i=0;i<2;i++){var pose=CreateRider(i==0,boat.Seat(true,i==0),true);pose.leftGrip=boat.Grip(0,false,i==0);pose.rightGrip=boat.Grip(0,true,i==0);companions[i]=pose;}
  Notify("Local crew preview: the second station is rowing. This is not online multiplayer.");return true;}
 /// <summary>
 /// While mounted, damage starts a daze that Tick uses to slow the wolf.
 /// </summary>
 public void OnDamage(){if(Casting||mode==Mode.Approaching)CancelCast("Interaction interrupted by damage.");if(mode==Mode.Mounted){dazedUntil=Time.time+dazeSeconds;Notify("Dazed — mount speed reduced.");}}
 /// <summary>
 /// Damage is inferred from any drop in health since the previous frame.
 /// </summary>
 public bool Tick(TravelControls.InputFrame input,float dt){if(!initialized)return false;float health=controls.world.player.Health;if(health<lastHealth)OnDamage();lastHealth=health;
 if(!controls.testInput&&!TravelHud.Typing){if(Input.GetKeyDown(KeyCode.Z))BeginMount();if(Input.GetKeyDown(KeyCode.R))SummonBoat();if(Input.GetKeyDown(KeyCode.Escape)&&(Casting||mode==Mode.Approaching))CancelCast("Boarding cancelled.");}
 // A cast breaks on movement, jump, drift over .25 units, death, or a boarding hero leaving reach.
 // Otherwise progress is elapsed time over duration: 4 s into a 10 s boarding gives .4.
 Vector2 move=TravelControls.Movement(input);if(Casting){if(controls.dead||move.sqrMagnitude>.001f||input.jump||Vector3.Distance(castStart,controls.Hero.position)>.25f||(mode==Mode.Boarding&&!WithinReach())){CancelCast("Interaction cancelled by movement.");}else{castTime+=dt;castProgress=Mathf.Clamp01(castTime/(mode==Mode.Boarding?boardingSeconds:mountCastSeconds));if(castProgress>=1){if(mode==Mode.Boarding)BoardNow();else MountNow();}}}
 if(boat)boat.Tick(mode==Mode.Rowing?move:Vector2.zero,controls.Hero.eulerAngles.y,controls.swimSpeed,dt);
 // Jump is suppressed until release so the press that leaves the boat doesn't also jump; otherwise
 // the hero is pinned to the boat.
 if(mode==Mode.Rowing){if(input.jump){if(LeaveBoat())controls.suppressJumpUntilRelease=true;return true;}controls.Hero.SetPositionAndRotation(boat.transform.position,boat.transform.rotation);controls.submerged=false;controls.swimming=false;return true;}
 // Speed is walk or run speed times 1.6, halved when dazed and times .55 backwards: run speed 5
 // gives 8, then 4, then 2.2. Sinking .8 below water outside a mine interior dismounts the wolf.
 if(mode!=Mode.Mounted)return false;if(controls.dead){ExitForDeathOrRevive();controls.dead=true;return false;}if(capsule.isGrounded&&mountVertical<0)mountVertical=-2;if(input.jump&&capsule.isGrounded)mountVertical=controls.jumpSpeed;mountVertical-=controls.gravity*dt;mountedSpeed=(input.walk?controls.walkSpeed:controls.runSpeed)*mountSpeedMultiplier*(DazedFor>0?dazeSpeedMultiplier:1);if(move.y<0)mountedSpeed*=.55f;Vector3 displacement=(controls.Hero.forward*move.y+controls.Hero.right*move.x)*mountedSpeed;capsule.Move((displacement+Vector3.up*mountVertical)*dt);string state=!capsule.isGrounded?(mountVertical>0?"Jump":"Fall"):move.sqrMagnitude<.01f?"Idle":input.walk?"Walk":"Run";if(wolfState!=state){wolfState=state;foreach(var animator in wolfAnimators)animator.CrossFadeInFixedTime(state,.16f,0,0);}if(controls.Hero.position.y<controls.waterLevel-.8f&&!MineInteriorRegion.IsDry(controls.Hero.position+Vector3.up*.6f)){Dismount();Notify("The wolf dismounts in deep water.");return false;}
 return true;}
 /// <summary>
 /// Find includes inactive children and returns null without a match; Layer also sets inactive
 /// parts.
 /// </summary>
 public static Transform Find(Transform root,string name){return root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name==name);}public static void Layer(Transform root,int layer){foreach(var t in root.GetComponentsInChildren<Transform>(true))t.gameObject.layer=layer;}
}}
