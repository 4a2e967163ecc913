/*
 * Runs a third-person travel mode on top of an existing world player. TravelControls waits in its
 * Start coroutine until the world is ready, hides the old player visuals, UI and mobs, puts three
 * avatar models under the hero, and wires up the camera, breath, underwater view, vehicles and HUD
 * before it sets Ready. Each Update builds one input frame, lets vehicles take it first, then
 * either swims or walks and jumps with gravity, and pushes the state name to the active avatars.
 * TravelDirectionalLocomotion runs later in the frame, twists hips and spine toward the strafe
 * direction, and undoes the twist next Update. TravelDockGlyph draws line-art icons into a UI
 * mesh.
 */
using DistantLands.Cozy;
using UnityEngine;

namespace MeldeMex.LorbeVia.ExpansionV2 {
/// <summary>
/// Order 150 puts this before TravelDirectionalLocomotion (180), so that component's LateUpdate
/// reads this frame's state and position.
/// </summary>
[DefaultExecutionOrder(150)]
public sealed class TravelControls:MonoBehaviour {
 public WestfallFoliageWorld world;
 public NewVikingSubject classicPrefab,nordicPrefab,thirdPrefab;
 public NewVikingSubject[] subjects;
 public TravelCamera cameraControl;
 public TravelHud hud;
 /// <summary>
 /// Ready turns true only at the end of setup in Start; Update, LateUpdate and the locomotion
 /// component do nothing until then.
 /// </summary>
 public bool armor=true,belt=true,weapon=true,third,dead,swimming,walking;public bool Ready{get;private set;}
 public string state="Idle";public float walkSpeed=1.6f,runSpeed=4.2f,swimSpeed=2.2f;
 public float jumpSpeed=7.95f, gravity=19.3f, waterLevel, verticalSpeed; bool waterLeap;
 public bool WaterLeap=>waterLeap;
 public TravelBreath breath;
 public TravelEnvironment underwaterView;
 public TravelVehicles vehicles;
 public bool submerged,testInput,suppressJumpUntilRelease;
 public float surfaceJumpSpeed=7.95f,swimPitch;
 /// <summary>
 /// freeSwim means the swimmer moves vertically by input; otherwise swimming steers the hero toward
 /// one metre below waterLevel.
 /// </summary>
 bool surfaceJumpArmed=true,freeSwim;float poseAge;string lastSwimPose;
 [System.Serializable]public struct InputFrame{public float forward,turn,strafe,vertical;public bool rightMouse,bothMouse,jump,walk;}
 public InputFrame injected;
 CharacterController body;Transform hero;
 Canvas[] legacy;Vector3 spawn,airVelocity;bool airborne;float landUntil;
 public Transform Hero=>hero;public bool Grounded=>body&&body.isGrounded;
 bool oldBackground;
 void Awake(){oldBackground=Application.runInBackground;Application.runInBackground=true;}
 void OnDestroy(){Application.runInBackground=oldBackground;}
 /// <summary>
 /// Order matters: subjects must exist before SelectThird and Equipment, and breath and vehicles
 /// must be initialized before Ready lets Update and LateUpdate call them.
 /// </summary>
 System.Collections.IEnumerator Start(){
  while(!world.Ready)yield return null;
  hero=world.player.transform;
  body=hero.GetComponent<CharacterController>();spawn=hero.position;
  world.player.enabled=false;world.player.ClearTarget();
  // Hides the original player's renderers before the avatars are instantiated, so the new models
  // stay visible.
  foreach(var r in hero.GetComponentsInChildren<Renderer>(true))r.enabled=false;
  if(world.player.animator)world.player.animator.enabled=false;
  foreach(var m in Object.FindObjectsByType<ExplorationMob>(FindObjectsInactive.Include,FindObjectsSortMode.None))m.gameObject.SetActive(false);
  var oldArena=hero.GetComponent<ArenaHud>();if(oldArena)oldArena.enabled=false;
  legacy=Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include,FindObjectsSortMode.None);
  foreach(var c in legacy)c.enabled=false;
  // With center .93 and height 1.84, the capsule bottom sits .93 - .92 = .01 above the hero
  // origin.
  body.height=1.84f;body.center=new Vector3(0,.93f,0);body.radius=.28f;body.stepOffset=.32f;body.slopeLimit=48;
  subjects=new[]{Object.Instantiate(classicPrefab),Object.Instantiate(nordicPrefab),Object.Instantiate(thirdPrefab)};
  for(int i=0;i<subjects.Length;i++){
   subjects[i].transform.SetParent(hero,false);
   // Index 0 goes on layer 30 and the other two models on layer 29.
   foreach(var t in subjects[i].GetComponentsInChildren<Transform>(true))t.gameObject.layer=(i==0)?30:29;
  }
  SelectThird(false);Equipment();
  var chase=world.player.cameraTransform.GetComponent<ExplorerCamera>();
  cameraControl=chase.gameObject.AddComponent<TravelCamera>();cameraControl.Initialize(hero,world,chase);
  world.SetSplit(false);world.enabled=false;
  if(oldArena)oldArena.enabled=false;foreach(var c in legacy)c.enabled=false;
  breath=gameObject.AddComponent<TravelBreath>();breath.Initialize(this);
  underwaterView=gameObject.AddComponent<TravelEnvironment>();underwaterView.Initialize(this);
  vehicles=GetComponent<TravelVehicles>();if(vehicles)vehicles.Initialize(this);
  if(hud)hud.Initialize(this);
  Ready=true;
  if(vehicles)vehicles.RestoreSavedBoat();
  gameObject.AddComponent<ExpansionGroundCache>();
  Debug.Log("TRAVEL_CONTROLS_READY");
  var oldArtPilot=Object.FindAnyObjectByType<SaltrockArtPilot>();
  // If such a component exists, the coroutine waits for its Ready flag and then disables it; this
  // is the last step of Start.
  if(oldArtPilot){while(!oldArtPilot.Ready)yield return null;oldArtPilot.enabled=false;}
 }
 /// <summary>
 /// The flag is always stored, but models swap only when they exist and no vehicle is active. Index
 /// 0 is never toggled here. Once Ready, the newly shown model snaps to the current state with zero
 /// blend.
 /// </summary>
 public void SelectThird(bool value){third=value;if(subjects==null||(vehicles&&vehicles.Active))return;subjects[1].gameObject.SetActive(!value);subjects[2].gameObject.SetActive(value);if(Ready)subjects[value?2:1].SetState(state,0,true);}
 /// <summary>
 /// The weapon is shown only when not swimming, which is why swim transitions call this again.
 /// </summary>
 public void Equipment(){if(subjects==null)return;foreach(var s in subjects){s.SetEquipment(armor,false,weapon&&!swimming);var e=s.GetComponent<NewVikingEquipment>();e.beltEquipped=belt;e.Apply();}if(vehicles)vehicles.RefreshEquipment();}
 public void SetSplit(bool split){world.SetSplit(split);foreach(var c in legacy)if(c)c.enabled=false;if(hud)hud.Show();}
 /// <summary>
 /// The controller is disabled around the position write so it doesn't keep its old position.
 /// SyncTransforms lets raycasts in the same frame see the new spot. All jump, leap, death and
 /// landing state is reset, and freeSwim starts if the target is more than 1.3 below water.
 /// </summary>
 public void Teleport(Vector3 p){body.enabled=false;hero.position=p;body.enabled=true;verticalSpeed=0;airborne=false;airVelocity=Vector3.zero;waterLeap=false;surfaceJumpArmed=true;dead=false;landUntil=0;freeSwim=p.y<waterLevel-1.3f;poseAge=0;Physics.SyncTransforms();}
 public void Die(){if(vehicles)vehicles.ExitForDeathOrRevive();dead=true;SetState("Death");cameraControl.Consume(new TravelCamera.PointerFrame{release=true});}
 /// <summary>
 /// Health returns to MaxHealth while mana and level are kept; spawn is the hero position recorded
 /// in Start.
 /// </summary>
 public void Revive(){if(vehicles)vehicles.ExitForDeathOrRevive();Teleport(spawn);var r=world.player;r.ApplyServerVitals(r.MaxHealth,r.Mana,r.Level,r.MaxHealth);breath.ResetAir();SetState("Idle");}
 /// <summary>
 /// Repeating the current state does nothing, so calling this every frame doesn't restart the .15 s
 /// blend. Only active models receive it.
 /// </summary>
 void SetState(string s){if(state==s)return;state=s;foreach(var sub in subjects)if(sub.gameObject.activeSelf)sub.SetState(s,.15f,false);}
 /// <summary>
 /// With right mouse held, turn acts as strafe, and both buttons force forward to 1. Example:
 /// strafe 1, turn 1, forward 1 gives (2,1), clamped to about (.894,.447).
 /// </summary>
 public static Vector2 Movement(InputFrame i)=>Vector2.ClampMagnitude(new Vector2(i.strafe+(i.rightMouse?i.turn:0),i.bothMouse?1:i.forward),1);
 void Update(){
  if(!Ready)return;
  // Mana regenerates 6 per second up to 100 while alive.
  if(!dead){var r=world.player;r.ApplyServerVitals(r.Health,Mathf.Min(100,r.Mana+6*Time.deltaTime),r.Level,r.MaxHealth);}
  var oldArena=hero.GetComponent<ArenaHud>();if(oldArena)oldArena.enabled=false;
  foreach(var c in legacy)if(c)c.enabled=false;
  if(!TravelHud.Typing){
  if(Input.GetKeyDown(KeyCode.F6))SelectThird(!third);
  if(Input.GetKeyDown(KeyCode.KeypadDivide))walking=!walking;
  }
  // jump is true only on the key-down frame, while vertical stays set as long as Space or X is
  // held. While the HUD is typing, an empty frame stops all movement.
  var i=testInput ? injected : (TravelHud.Typing ? new InputFrame() : new InputFrame{forward=(Input.GetKey(KeyCode.W)?1:0)-(Input.GetKey(KeyCode.S)?1:0),turn=(Input.GetKey(KeyCode.D)?1:0)-(Input.GetKey(KeyCode.A)?1:0),strafe=(Input.GetKey(KeyCode.E)?1:0)-(Input.GetKey(KeyCode.Q)?1:0),vertical=(Input.GetKey(KeyCode.Space)?1:0)-(Input.GetKey(KeyCode.X)?1:0),rightMouse=cameraControl.RightHeld,bothMouse=cameraControl.BothHeld,jump=Input.GetKeyDown(KeyCode.Space),walk=walking});
  // Until both jump and upward vertical are released, jumps are dropped and vertical is clamped to
  // at most 0; diving down still works.
  if(suppressJumpUntilRelease){if(!i.jump&&i.vertical<=0)suppressJumpUntilRelease=false;i.jump=false;i.vertical=Mathf.Min(0,i.vertical);}
  if(!dead){
   // Right mouse aligns hero yaw with the camera; otherwise A/D turn the hero at 180 degrees per
   // second.
   if(i.rightMouse)hero.rotation=Quaternion.Euler(0,cameraControl.yaw,0);else hero.Rotate(0,i.turn*180*Time.deltaTime,0);
  }
  // A true result means a vehicle handled this frame, so no walking or swimming runs.
  if(vehicles&&vehicles.Tick(i,Time.deltaTime))return;
  if(vehicles)vehicles.Approach(ref i,Time.deltaTime);
  // Moving backward scales speed by .55, for example run 4.2 becomes 2.31.
  Vector2 m=Movement(i);Vector3 move=hero.forward*m.y+hero.right*m.x;float speed=i.walk?walkSpeed:runSpeed;if(m.y<0)speed*=.55f;
  if(dead){move=Vector3.zero;i.jump=false;}
  // The ray starts no lower than .2 above the water and hits layer 29 only. Example with
  // waterLevel 10: a floor at 8.5 (below 8.65) and the hero at 9.9 (below 9.95) count as water. A
  // dry mine region counts as no water and cancels a leap.
  bool floorRay=Physics.Raycast(new Vector3(hero.position.x,Mathf.Max(hero.position.y+.9f,waterLevel+.2f),hero.position.z),Vector3.down,out var floor,1000,1<<29,QueryTriggerInteraction.Ignore);bool dryMine=MineInteriorRegion.IsDry(hero.position+Vector3.up*.6f);bool waterHere=!dryMine&&floorRay&&floor.point.y<waterLevel-1.35f&&hero.position.y<waterLevel-.05f;if(dryMine)waterLeap=false;
  // A held key is one attempt: it must be released before the surface jump can be used again.
  if(i.vertical<=.01f&&!i.jump)surfaceJumpArmed=true;
  // A leap ends once descending, either on ground or back to one metre below the surface.
  if(waterLeap&&verticalSpeed<=0){ if(body.isGrounded||hero.position.y<=waterLevel-1.0f)waterLeap=false; }
  // The surface jump needs the hero within 1.08 of the water line, and swimming holds it at 1.0
  // below. It launches with surfaceJumpSpeed and carries horizontal motion at swimSpeed.
  if(waterHere&&!waterLeap&&!dead&&surfaceJumpArmed&&hero.position.y>=waterLevel-1.08f&&(i.vertical>.01f||i.jump)){waterLeap=true;surfaceJumpArmed=false;verticalSpeed=surfaceJumpSpeed;airborne=true;landUntil=0;airVelocity=move*swimSpeed;}
  // Entering or leaving water resets the pose timer and refreshes equipment. Starting deeper than
  // 1.4 below the surface begins in freeSwim.
  bool shouldSwim=waterHere&&!waterLeap;if(shouldSwim!=swimming){swimming=shouldSwim;poseAge=0;lastSwimPose="";freeSwim=swimming&&hero.position.y<waterLevel-1.4f;Equipment();}
  if(swimming){
   airborne=false;verticalSpeed=0;airVelocity=Vector3.zero;
   Vector3 swim=move;
   // With right mouse held and forward input, the swim direction follows the camera pitch.
   if(i.rightMouse&&Mathf.Abs(m.y)>.001f)swim=(Quaternion.Euler(cameraControl.pitch,hero.eulerAngles.y,0)*Vector3.forward)*m.y+hero.right*m.x;
   if(Mathf.Abs(i.vertical)>.001f)swim.y=i.vertical;
   swim=Vector3.ClampMagnitude(swim,1);
   // Diving or being deep enables freeSwim. Coming back within 1.02 of the surface without going
   // down disables it.
   if(swim.y<-.08f||hero.position.y<waterLevel-1.4f)freeSwim=true;
   if(freeSwim&&hero.position.y>=waterLevel-1.02f&&swim.y>=0)freeSwim=false;
   // Steers toward waterLevel-1 with gain 4; for example, .2 above that height gives a vertical of
   // -.8.
   if(!freeSwim)swim.y=Mathf.Clamp((waterLevel-1f-hero.position.y)*4f,-1,1);
   if(dead)swim=Vector3.zero;
   body.Move(swim*swimSpeed*Time.deltaTime);
   // Hold the avatar at or below the water line.
   if(hero.position.y>waterLevel-1f){body.Move(Vector3.down*(hero.position.y-(waterLevel-1f)));freeSwim=false;}
   if(!dead)SetState(swim.sqrMagnitude>.01f?"Swim":"SwimIdle");
   // Pitch tilts only in freeSwim with forward or back input. The horizontal floor of .1 turns a
   // straight dive into atan2(-1,.1) ≈ -84°, negated to 84 and then clamped to 60.
   float target=freeSwim&&Mathf.Abs(m.y)>.05f?-Mathf.Atan2(swim.y,Mathf.Max(.1f,Vector3.ProjectOnPlane(swim,Vector3.up).magnitude))*Mathf.Rad2Deg:0f;
   // The exponential factor keeps the smoothing rate the same across frame rates.
   swimPitch=Mathf.Lerp(swimPitch,Mathf.Clamp(target,-60,60),1-Mathf.Exp(-6f*Time.deltaTime));
   if(lastSwimPose!=state){lastSwimPose=state;poseAge=0;}poseAge+=Time.deltaTime;
   foreach(var sub in subjects)if(sub.gameObject.activeSelf){
    sub.transform.localRotation=Quaternion.Euler(swimPitch,0,0);
    var head=Head(sub);
    // For the first .7 s of each swim pose, the model's offset moves at 2 units per second to put
    // the head 1.18 above its own origin.
    if(head&&!dead&&poseAge<.7f){float delta=1.18f-sub.transform.InverseTransformPoint(head.position).y;sub.transform.localPosition=Vector3.MoveTowards(sub.transform.localPosition,Vector3.up*delta,2*Time.deltaTime);}
   }
  }else{
   // On land, tilt is cleared and model offsets return to zero at 4 units per second.
   freeSwim=false;swimPitch=0;foreach(var sub in subjects){sub.transform.localRotation=Quaternion.identity;sub.transform.localPosition=Vector3.MoveTowards(sub.transform.localPosition,Vector3.zero,4*Time.deltaTime);}
  var grounded=body.isGrounded;
  // A small downward speed of -2 keeps the controller grounded. Landing from the air opens a .12 s
  // window for the Land state.
  if(grounded&&verticalSpeed<=0){verticalSpeed=-2;if(airborne){airborne=false;landUntil=Time.time+.12f;}}
  if(i.jump&&grounded&&!dead&&!waterLeap){verticalSpeed=jumpSpeed;airborne=true;airVelocity=move*speed;landUntil=0;}
  // Walking off a ledge: after one ungrounded frame, -2 minus gravity·dt drops below -2.1, so
  // horizontal velocity locks as airborne.
  if(!grounded&&!airborne&&verticalSpeed<-2.1f){airborne=true;airVelocity=move*speed;}
  // While airborne, input no longer steers; the locked airVelocity is used.
  var velocity=airborne?airVelocity:move*speed;if(dead)velocity=Vector3.zero;
  float oldY=verticalSpeed;
  verticalSpeed-=gravity*Time.deltaTime;
  // The vertical step uses the average of the old and new vertical speed.
  var flags=body.Move((velocity+Vector3.up*((oldY+verticalSpeed)*.5f))*Time.deltaTime);
  // Hitting a ceiling while rising stops the upward speed.
  if((flags&CollisionFlags.Above)!=0&&verticalSpeed>0)verticalSpeed=0;
  if(!dead)SetState(airborne?(verticalSpeed>0?"Jump":"Fall"):(Time.time<landUntil&&move.sqrMagnitude<.001f?"Land":(move.sqrMagnitude>.001f?(i.walk||m.y<0?"Walk":"Run"):"Idle")));
  }
  // Falling below y -30 respawns the hero unless swimming.
  if(hero.position.y<-30&&!swimming)Teleport(spawn);
 }
 public Transform Head(NewVikingSubject s){return s.animator.isHuman?s.animator.GetBoneTransform(HumanBodyBones.Head):FindBone(s.transform,"bone_Head");}
 void LateUpdate(){
  if(!Ready)return;
  if(vehicles&&vehicles.Active){submerged=false;breath.Tick(false,Time.deltaTime);return;}
  // Hysteresis: the head must drop below waterLevel-.12 to count as submerged, and rise above
  // waterLevel+.06 to surface. Without a head bone, it falls back to 1.18 above the hero.
  var avatarHead=Head(subjects[third?2:1]);float currentHeadY=avatarHead?avatarHead.position.y:hero.position.y+1.18f;submerged=(swimming||waterLeap)&&(submerged?currentHeadY<waterLevel+.06f:currentHeadY<waterLevel-.12f);breath.Tick(submerged,Time.deltaTime);
 }
 /// <summary>
 /// Without the include-inactive flag, only active children are searched; returns the first name
 /// match or null.
 /// </summary>
 static Transform FindBone(Transform root,string name){foreach(var t in root.GetComponentsInChildren<Transform>())if(t.name==name)return t;return null;}
}

/// <summary>
/// Order 180 runs after TravelControls, so LateUpdate twists bones on top of this frame's
/// animation.
/// </summary>
[DefaultExecutionOrder(180)]
public sealed class TravelDirectionalLocomotion:MonoBehaviour {
 public TravelControls controls;public float response=12f;public float strideYaw;
 public float lowerRotation,upperRotation;public Vector2 localTravel;public bool treatment=true;
 sealed class Pose{public NewVikingSubject subject;public Transform hips,spine;public Quaternion hipsBefore,spineBefore;public bool applied;}
 readonly System.Collections.Generic.List<Pose> poses=new System.Collections.Generic.List<Pose>();
 Vector3 previous;bool ready;
 /// <summary>
 /// The twist from last LateUpdate is undone here and on disable, so rotations never pile up across
 /// frames.
 /// </summary>
 void Update(){Restore();}
 void OnDisable(){Restore();}
 void Restore(){foreach(var p in poses)if(p.applied&&p.hips&&p.spine){p.hips.localRotation=p.hipsBefore;p.spine.localRotation=p.spineBefore;p.applied=false;}}
 void LateUpdate(){
  if(!controls||!controls.Ready)return;
  // Bones are looked up once, on the first frame after controls are Ready. Models without both
  // hips and a spine bone get no twist.
  if(!ready){
   foreach(var s in controls.subjects){
    Transform Find(string name)=>System.Linq.Enumerable.FirstOrDefault(s.GetComponentsInChildren<Transform>(true),t=>t.name==name);
    Transform waist=s.animator.isHuman?s.animator.GetBoneTransform(HumanBodyBones.Hips):Find("bone_Waist");Transform low=s.animator.isHuman?s.animator.GetBoneTransform(HumanBodyBones.Spine):Find("bone_SpineLow");if(!low)low=Find("bone_SpineUp");
    if(waist&&low)poses.Add(new Pose{subject=s,hips=waist,spine=low});
   }
   previous=controls.Hero.position;ready=true;
  }
  Vector3 world=controls.Hero.position-previous;previous=controls.Hero.position;
  // Local velocity is taken from the frame's position change and stored only in localTravel.
  var local=controls.Hero.InverseTransformDirection(world/Mathf.Max(.0001f,Time.deltaTime));
  localTravel=new Vector2(local.x,local.z);
  var raw=controls.testInput?controls.injected:(TravelHud.Typing?new TravelControls.InputFrame():new TravelControls.InputFrame{forward=(Input.GetKey(KeyCode.W)?1:0)-(Input.GetKey(KeyCode.S)?1:0),turn=(Input.GetKey(KeyCode.D)?1:0)-(Input.GetKey(KeyCode.A)?1:0),strafe=(Input.GetKey(KeyCode.E)?1:0)-(Input.GetKey(KeyCode.Q)?1:0),rightMouse=controls.cameraControl.RightHeld,bothMouse=controls.cameraControl.BothHeld});
  Vector2 m=TravelControls.Movement(raw);bool moving=controls.state=="Walk"||controls.state=="Run";float target=0;
  // Only forward or sideways input twists the body. Pure strafe right (1,0) gives 90°, a diagonal
  // gives 45°, and backward gives 0.
  if(treatment&&moving&&m.sqrMagnitude>.01f&&m.y>=0)target=Mathf.Clamp(Mathf.Atan2(m.x,m.y)*Mathf.Rad2Deg,-90,90);
  // Not walking or running snaps the yaw straight to 0 instead of easing.
  strideYaw=Mathf.LerpAngle(strideYaw,target,1-Mathf.Exp(-response*Time.deltaTime));if(!moving)strideYaw=0;
  foreach(var p in poses){
   // Skipped poses keep applied false, so Restore leaves them alone.
   if(!p.subject.gameObject.activeInHierarchy||Mathf.Abs(strideYaw)<.01f)continue;
   p.hipsBefore=p.hips.localRotation;p.spineBefore=p.spine.localRotation;p.applied=true;
   Quaternion h=p.hips.rotation,s=p.spine.rotation;
   p.hips.rotation=Quaternion.AngleAxis(strideYaw,controls.Hero.up)*p.hips.rotation;
   // The spine gets only the yaw beyond ±65°, applied to its pre-twist world rotation: 45° gives 0
   // and 90° gives 25.
   float spine=strideYaw-Mathf.Clamp(strideYaw,-65,65);
   p.spine.rotation=Quaternion.AngleAxis(spine,controls.Hero.up)*s;
   // These record the angles of the last pose processed.
   lowerRotation=Quaternion.Angle(h,p.hips.rotation);upperRotation=Quaternion.Angle(s,p.spine.rotation);
  }
 }
}

[RequireComponent(typeof(CanvasRenderer))]
public sealed class TravelDockGlyph:UnityEngine.UI.MaskableGraphic {
 public int kind;
 protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper v){
  // Glyph coordinates are fractions of the shorter rect side, measured from the pivot.
  v.Clear();float size=Mathf.Min(rectTransform.rect.width,rectTransform.rect.height);
  // Each line is a quad 1.7 units wide regardless of glyph size.
  void Line(Vector2 a,Vector2 b){a*=size;b*=size;var n=Vector2.Perpendicular((b-a).normalized)*.85f;int i=v.currentVertCount;v.AddVert(a-n,color,Vector2.zero);v.AddVert(a+n,color,Vector2.zero);v.AddVert(b+n,color,Vector2.zero);v.AddVert(b-n,color,Vector2.zero);v.AddTriangle(i,i+1,i+2);v.AddTriangle(i,i+2,i+3);}
  void Circle(Vector2 c,float radius){for(int i=0;i<16;i++){float a=i*Mathf.PI*2/16,b=(i+1)*Mathf.PI*2/16;Line(c+new Vector2(Mathf.Cos(a),Mathf.Sin(a))*radius,c+new Vector2(Mathf.Cos(b),Mathf.Sin(b))*radius);}}
  // kind 0 draws a central line with mirrored outlines and strokes, kind 1 a rectangle with three
  // strokes, and any other value a 16-segment circle above a closed outline.
  if(kind==0){Line(new Vector2(0,-.36f),new Vector2(0,.35f));for(int side=-1;side<=1;side+=2){Line(new Vector2(0,.30f),new Vector2(side*.40f,.40f));Line(new Vector2(side*.40f,.40f),new Vector2(side*.40f,-.28f));Line(new Vector2(side*.40f,-.28f),new Vector2(0,-.36f));Line(new Vector2(side*.08f,.10f),new Vector2(side*.30f,.16f));Line(new Vector2(side*.08f,-.08f),new Vector2(side*.30f,-.02f));}return;}
  if(kind==1){Line(new Vector2(-.30f,-.38f),new Vector2(-.30f,.40f));Line(new Vector2(-.30f,.40f),new Vector2(.30f,.40f));Line(new Vector2(.30f,.40f),new Vector2(.30f,-.38f));Line(new Vector2(.30f,-.38f),new Vector2(-.30f,-.38f));Line(new Vector2(-.18f,.18f),new Vector2(.18f,.18f));Line(new Vector2(-.18f,0),new Vector2(.18f,0));Line(new Vector2(-.18f,-.18f),new Vector2(.08f,-.18f));return;}
  Circle(new Vector2(0,.23f),.17f);Line(new Vector2(-.28f,-.35f),new Vector2(-.25f,-.06f));Line(new Vector2(-.25f,-.06f),new Vector2(0,.01f));Line(new Vector2(0,.01f),new Vector2(.25f,-.06f));Line(new Vector2(.25f,-.06f),new Vector2(.28f,-.35f));Line(new Vector2(-.28f,-.35f),new Vector2(.28f,-.35f));
 }
}
}
