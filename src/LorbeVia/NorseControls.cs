/*
 * Takes over the world's player once the world is ready. It hides the player's own renderers, mobs
 * and legacy canvases, reshapes the CharacterController, attaches three NewVikingSubject models to
 * the hero and swaps in a NorseCamera. Each Update reads keys plus the camera's mouse flags, or an
 * injected InputFrame when testInput is set. It then rotates the hero and decides from a raycast
 * and waterLevel whether the hero is swimming. Out of water it runs a ground, jump, fall and land
 * cycle with gravity, moves the body, and sends a state name to the visible models. Ready gates
 * Update and is set only after the camera and HUD are set up.
 */
using System.Collections;
using UnityEngine;
namespace MeldeMex.LorbeVia {
[DefaultExecutionOrder(150)] public sealed class NorseControls:MonoBehaviour{public WestfallFoliageWorld world;public NewVikingSubject classicPrefab,nordicPrefab,thirdPrefab;public NewVikingSubject[] subjects;public NorseCamera cameraControl;public NorseHud hud;public bool armor=true,belt=true,weapon=true,third,dead,swimming,walking;public bool Ready{get;private set;}
bool oldBackground;
/// <summary>
/// runInBackground is forced on while this component exists and restored to its earlier value on
/// destroy.
/// </summary>
void Awake(){oldBackground=Application.runInBackground;Application.runInBackground=true;}void OnDestroy(){Application.runInBackground=oldBackground;}
public string state="Idle";public float waterLevel,walkSpeed=1.6f,runSpeed=4.2f,swimSpeed=2.2f,jumpSpeed=7.95f,gravity=19.3f,verticalSpeed;
public Transform Hero=>hero;public bool Grounded=>body&&body.isGrounded;
CharacterController body;Transform hero;Canvas[] legacy;Vector3 spawn;Vector3 airVelocity;bool airborne;float landUntil;
public bool testInput;[System.Serializable]public struct InputFrame{public float forward,turn,strafe;public bool rightMouse,bothMouse,jump,walk;}public InputFrame injected;
/// <summary>
/// The coroutine yields one frame at a time until world.Ready, then disables the player's own
/// controller so that only this class moves the hero.
/// </summary>
IEnumerator Start(){while(!world.Ready)yield return null;hero=world.player.transform;body=hero.GetComponent<CharacterController>();spawn=hero.position;world.player.enabled=false;world.player.ClearTarget();
foreach(Renderer r in hero.GetComponentsInChildren<Renderer>(true))r.enabled=false;if(world.player.animator)world.player.animator.enabled=false;
foreach(ExplorationMob mob in Object.FindObjectsByType<ExplorationMob>(FindObjectsInactive.Include,FindObjectsSortMode.None))mob.gameObject.SetActive(false);
ArenaHud arena=hero.GetComponent<ArenaHud>();if(arena)arena.enabled=false;legacy=Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include,FindObjectsSortMode.None);foreach(Canvas c in legacy)c.enabled=false;
body.height=1.84f;body.center=new Vector3(0,.93f,0);body.radius=.28f;body.stepOffset=.32f;body.slopeLimit=48;
subjects=new[]{Object.Instantiate(classicPrefab),Object.Instantiate(nordicPrefab),Object.Instantiate(thirdPrefab)};
// Subject 0 goes on layer 30 and the others on layer 29. With the camera masks, subject 0 shows
// only in the reference camera and subjects 1 and 2 only in the human camera.
for(int i=0;i<subjects.Length;i++){subjects[i].transform.SetParent(hero,false);foreach(Transform tr in subjects[i].GetComponentsInChildren<Transform>(true))tr.gameObject.layer=i==0?30:29;}
// SelectThird(false) shows subject 1 and hides subject 2; subject 0 is never toggled.
SelectThird(false);Equipment();
ExplorerCamera old=world.player.cameraTransform.GetComponent<ExplorerCamera>();cameraControl=old.gameObject.AddComponent<NorseCamera>();cameraControl.Initialize(hero,world,old);
world.SetSplit(false);world.enabled=false;if(arena)arena.enabled=false;foreach(Canvas c in legacy)c.enabled=false;if(hud)hud.Initialize(this);Ready=true;Debug.Log("NORSE_HUD_CONTROLS_READY");
SaltrockArtPilot pilot=Object.FindAnyObjectByType<SaltrockArtPilot>();
// When a SaltrockArtPilot exists, it is disabled once it reports Ready.
if(pilot){while(!pilot.Ready)yield return null;pilot.enabled=false;}}
void Update(){if(!Ready)return;
 // ArenaHud and the legacy canvases are disabled again every frame, so a re-enable lasts at most
 // until the next Update.
 ArenaHud arena=hero.GetComponent<ArenaHud>();if(arena)arena.enabled=false;foreach(Canvas c in legacy)if(c)c.enabled=false;
 // Mana regenerates at 6 per second, capped at 100; health, level and max health are passed
 // through unchanged.
 if(!dead){ExplorerController p=world.player;p.ApplyServerVitals(p.Health,Mathf.Min(100,p.Mana+6*Time.deltaTime),p.Level,p.MaxHealth);}
 if(!NorseHud.Typing){if(Input.GetKeyDown(KeyCode.F6))SelectThird(!third);if(Input.GetKeyDown(KeyCode.KeypadDivide))walking=!walking;}
 InputFrame i=injected;
 // While the HUD is typing, an empty frame stops all movement and jumping.
 if(!testInput)i=NorseHud.Typing?new InputFrame()
  :new InputFrame(){forward=(Input.GetKey(KeyCode.W)?1:0)-(Input.GetKey(KeyCode.S)?1:0),turn=(Input.GetKey(KeyCode.D)?1:0)-(Input.GetKey(KeyCode.A)?1:0),strafe=(Input.GetKey(KeyCode.E)?1:0)-(Input.GetKey(KeyCode.Q)?1:0),rightMouse=cameraControl.RightHeld,bothMouse=cameraControl.BothHeld,jump=Input.GetKeyDown(KeyCode.Space),walk=walking};
 // Holding the right mouse button snaps the hero's facing to the camera yaw. Otherwise A and D
 // turn the hero at 180 degrees per second.
 if(!dead){if(i.rightMouse)hero.rotation=Quaternion.Euler(0,cameraControl.yaw,0);else hero.Rotate(0,i.turn*180*Time.deltaTime,0);}
 // Moving backward runs at 55 percent speed, so running backward at 4.2 becomes 2.31.
 Vector2 v=Movement(i);Vector3 dir=hero.forward*v.y+hero.right*v.x;float speed=i.walk?walkSpeed:runSpeed;if(v.y<0)speed*=.55f;if(dead){dir=Vector3.zero;i.jump=false;}
 // The hero is swimming only where the layer-29 ground under it lies more than 1.35 below
 // waterLevel and its own position is more than 0.05 below waterLevel.
 bool inWater=Physics.Raycast(hero.position+Vector3.up*3,Vector3.down,out RaycastHit ground,100,1<<29,QueryTriggerInteraction.Ignore)&&ground.point.y<waterLevel-1.35f&&hero.position.y<waterLevel-.05f;
 // Equipment is reapplied on each change in swimming, because the weapon is hidden while swimming.
 if(inWater!=swimming){swimming=inWater;Equipment();}
 // Vertical speed pulls toward waterLevel - 1 at five times the offset, clamped to ±3. A hero 0.2
 // above that line sinks at 1 per second.
 if(swimming){airborne=false;verticalSpeed=0;airVelocity=Vector3.zero;body.Move((dir*swimSpeed+Vector3.up*Mathf.Clamp((waterLevel-1-hero.position.y)*5,-3,3))*Time.deltaTime);if(!dead)SetState(dir.sqrMagnitude>.001f?"Swim":"SwimIdle");
  // Each visible model is shifted so its head sits 0.18 above the water, by at most 0.08 per
  // frame.
  foreach(NewVikingSubject subject in subjects)if(subject.gameObject.activeSelf){Transform head=subject.animator.isHuman?subject.animator.GetBoneTransform(HumanBodyBones.Head):FindBone(subject.transform,"bone_Head");if(head)subject.transform.localPosition+=Vector3.up*Mathf.Clamp(waterLevel+.18f-head.position.y,-.08f,.08f);}}else{
 foreach(NewVikingSubject subject in subjects)subject.transform.localPosition=Vector3.MoveTowards(subject.transform.localPosition,Vector3.zero,4*Time.deltaTime);
 bool grounded=body.isGrounded;
 // A small downward speed of -2 keeps the controller pressed to the ground so isGrounded stays
 // true. Touching down opens a 0.12-second landing window.
 if(grounded&&verticalSpeed<=0){verticalSpeed=-2;if(airborne){airborne=false;landUntil=Time.time+.12f;}}
 // A jump freezes the horizontal velocity it started with for the whole airtime.
 if(i.jump&&grounded&&!dead){verticalSpeed=jumpSpeed;airborne=true;airVelocity=dir*speed;landUntil=0;}
 // Walking off a ledge counts as airborne only once the fall speed exceeds 2.1, so small drops
 // keep normal ground control.
 if(!grounded&&!airborne&&verticalSpeed<-2.1f){airborne=true;airVelocity=dir*speed;}
 Vector3 horizontal=airborne?airVelocity:dir*speed;if(dead)horizontal=Vector3.zero;
 float start=verticalSpeed;verticalSpeed-=gravity*Time.deltaTime;
 // Moving by the average of the old and new vertical speed integrates gravity exactly. Hitting a
 // ceiling cancels upward speed.
 if((body.Move(((horizontal+Vector3.up*((start+verticalSpeed)*.5f))*Time.deltaTime))&CollisionFlags.CollidedAbove)!=0&&verticalSpeed>0)verticalSpeed=0;
 // The states are ranked airborne (Jump or Fall) first, then Land (the window is open and there is
 // no input), then Walk or Run, and Idle last.
 if(!dead)SetState(airborne?verticalSpeed>0?"Jump":"Fall":Time.time<landUntil&&dir.sqrMagnitude<.001f?"Land":dir.sqrMagnitude>.001f?i.walk||v.y<0?"Walk":"Run":"Idle");
 }
 // A fall below -30 sends the hero back to the spawn point.
 if(hero.position.y<-30)Teleport(spawn);
}
/// <summary>
/// Index 1 and index 2 are mutually exclusive. After Ready, the newly shown model is put into the
/// current state at once with no fade.
/// </summary>
public void SelectThird(bool value){third=value;if(subjects==null)return;subjects[1].gameObject.SetActive(!value);subjects[2].gameObject.SetActive(value);if(Ready)subjects[value?2:1].SetState(state,0,true);}
public void Equipment(){if(subjects==null)return;foreach(NewVikingSubject subject in subjects){subject.SetEquipment(armor,false,weapon&&!swimming);NewVikingEquipment equipment=subject.GetComponent<NewVikingEquipment>();equipment.beltEquipped=belt;equipment.Apply();}}
public void SetSplit(bool split){world.SetSplit(split);foreach(Canvas c in legacy)if(c)c.enabled=false;if(hud)hud.Show();}
/// <summary>
/// The controller is disabled while the position is written so the move is not overridden. The
/// teleport also clears death and all airborne state.
/// </summary>
public void Teleport(Vector3 p){body.enabled=false;hero.position=p;body.enabled=true;verticalSpeed=0;airborne=false;airVelocity=Vector3.zero;dead=false;landUntil=0;Physics.SyncTransforms();}
public void Die(){dead=true;SetState("Death");}public void Revive(){dead=false;SetState("Idle");}
/// <summary>
/// Repeated states are ignored so the 0.15 crossfade isn't restarted every frame.
/// </summary>
void SetState(string s){if(state==s)return;state=s;foreach(NewVikingSubject subject in subjects)if(subject.gameObject.activeSelf)subject.SetState(s,.15f,false);}
/// <summary>
/// With the right mouse button held, turn input becomes strafing, and both buttons force full
/// forward. Clamping keeps diagonals at length 1, so strafe 1 plus forward 1 gives about (0.707,
/// 0.707).
/// </summary>
public static Vector2 Movement(InputFrame i)=>Vector2.ClampMagnitude(new Vector2(i.strafe+(i.rightMouse?i.turn:0),i.bothMouse?1:i.forward),1);
/// <summary>
/// Returns the first transform with that name in GetComponentsInChildren order, or null if no
/// transform has it.
/// </summary>
static Transform FindBone(Transform root,string name){foreach(var t in root.GetComponentsInChildren<Transform>())if(t.name==name)return t;return null;}}
}
