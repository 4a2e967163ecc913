/*
 * Runs a crab enemy as a state machine named by strings, updated each frame once combat is ready.
 * The crab wanders around home while idle, pursues an aggroed victim, and makes timed swings that
 * check for a hit once. When it gives up a fight it evades home and is restored in full. When dead
 * it waits, then respawns. Social crabs pull in nearby social crabs. Movement turns before it
 * steps, spreads away from other crabs while chasing, and settles onto ground found on layer 29.
 */
namespace MeldeMex.LorbeVia.RegionV7.CombatV1;
using System.Linq;
using UnityEngine;

public sealed class StudyCrab:MonoBehaviour{public StudyCombat combat;public StudyUnit unit;public Vector3 home;public string state="Idle";public float leash=45,attackAt,hitAt,attackEnds,nextWander;public StudyUnit victim;Vector3 wander;string pose="";float deathAge,stuckAge,evadeAge,aggroUntil;bool hit;public GameObject model;public Animator animator;public bool practice;public bool social;public int attacks,completedWalks,turns;
/// <summary>
/// Setting attackAt one second ahead delays the first swing after a reset.
/// </summary>
public void ResetEncounter(){victim=null;state="Idle";hit=false;stuckAge=0;aggroUntil=0;attackAt=Time.time+1f;model.transform.localRotation=Quaternion.identity;pose="";}
void Start(){wander=home;nextWander=Time.time+Random.Range(1,4);}
/// <summary>
/// Dead or evading crabs ignore aggro. Each call extends aggro and combat to 8 s. Forwarded calls
/// pass false, so neighbours within 8 units do not spread it further.
/// </summary>
public void Aggro(StudyUnit p,bool assist=true){if(!unit.Alive||state=="Evade")return;victim=p;aggroUntil=Time.time+8;unit.combatUntil=Time.time+8;
 if(assist&&social)foreach(var o in combat.crabs)if(o&&o!=this&&o.social&&Vector3.Distance(transform.position,o.transform.position)<8)o.Aggro(p,false);}
/// <summary>
/// Speed is always applied, but a crossfade starts only when the name changes; clearing pose forces
/// the next pose to restart.
/// </summary>
void Pose(string name,float speed=1){if(!animator)return;animator.speed=speed;if(pose==name)return;pose=name;animator.CrossFadeInFixedTime(name,.13f);}
void Update(){if(!combat||!combat.Ready)return;
 if(!unit.Alive){if(state!="Dead"){state="Dead";victim=null;deathAge=Time.time;Pose("Idle",0);}model.transform.localRotation=Quaternion.Slerp(model.transform.localRotation,Quaternion.Euler(0,0,65),Time.deltaTime*2);
  // A respawn needs 35 s since death and the player more than 15 units from home.
  if(Time.time-deathAge>35&&Vector3.Distance(combat.player.transform.position,home)>15){transform.position=home;model.transform.localRotation=Quaternion.identity;unit.ResetVitals();state="Idle";pose="";}return;}
 bool god=RegionGodMode.Current&&RegionGodMode.Current.God;
 // aggroUntil-8 is the time of the last Aggro. A hit after that, while in combat, re-aggroes onto
 // the player.
 if(unit.lastHit>aggroUntil-8&&unit.InCombat)Aggro(combat.player);
 // Aggro on sight needs a social crab that is not a practice crab, no god mode, and a visible
 // player within 7 units.
 if(!victim&&social&&!practice&&!god&&combat.player.Alive&&Vector3.Distance(transform.position,combat.player.transform.position)<7&&combat.Visible(unit,combat.player))Aggro(combat.player);
 // The crab evades, invulnerable, when the victim is dead, god mode is on, the crab or victim is
 // past the leash from home, or it has been stuck over 4 s.
 if(victim){if(!victim.Alive||god||Vector3.Distance(victim.transform.position,home)>leash||Vector3.Distance(transform.position,home)>leash||stuckAge>4){victim=null;state="Evade";evadeAge=Time.time;unit.invulnerable=true;hit=false;}}
 // Evade ends on reaching home or after 8 s, with a snap home and full vitals.
 if(state=="Evade"){if(Move(home,2.8f)||Time.time-evadeAge>8){transform.position=home;unit.ResetVitals();unit.invulnerable=false;state="Idle";stuckAge=0;}return;}
 if(victim){unit.combatUntil=Time.time+6;victim.combatUntil=Time.time+6;float d=Vector3.Distance(transform.position,victim.transform.position);
  // The hit resolves once, 13/24 s into the swing. It deals 5 only if the victim is within 2.7
  // units, inside a 65° front cone and visible.
  if(state=="Attack"){if(!hit&&Time.time>=hitAt){hit=true;if(d<2.7f&&Vector3.Angle(transform.forward,victim.transform.position-transform.position)<65&&combat.Visible(unit,victim)){victim.Hit(5,unit);attacks++;}}
   if(Time.time>=attackEnds){state="Pursue";pose="";}return;}
  // Within 2.1 units a swing starts only when the crab faces the victim within 25° and attackAt
  // has passed. Swings recur every 2.4 s and each lasts 1.5 s.
  if(d<2.1f){Turn(victim.transform.position);Pose("Idle",0);if(Time.time>=attackAt&&Vector3.Angle(transform.forward,victim.transform.position-transform.position)<25){state="Attack";hit=false;hitAt=Time.time+13f/24f;attackEnds=Time.time+1.5f;attackAt=Time.time+2.4f;Pose("Attack",1);}}
  else{state="Pursue";Move(victim.transform.position,3.15f);}return;}
 // With int arguments, the next wander comes after 5 to 9 whole seconds, to a point within 8 units
 // of home.
 if(Time.time>=nextWander){nextWander=Time.time+Random.Range(5,10);var c=Random.insideUnitCircle*8;wander=home+new Vector3(c.x,0,c.y);}
 if(Move(wander,.65f)){state="Idle";Pose("Idle",0);}else state="Patrol";}
/// <summary>
/// turns counts turns begun more than 25° off course, and rotation is capped at 140° per second.
/// </summary>
void Turn(Vector3 target){var d=target-transform.position;d.y=0;if(d.sqrMagnitude<.01f)return;if(Vector3.Angle(transform.forward,d)>25)turns++;transform.rotation=Quaternion.RotateTowards(transform.rotation,Quaternion.LookRotation(d),140*Time.deltaTime);}
/// <summary>
/// Arrival within .35 units, ignoring height, returns true; every other path returns false.
/// </summary>
bool Move(Vector3 target,float speed){var d=target-transform.position;d.y=0;if(d.magnitude<.35f){completedWalks++;stuckAge=0;return true;}
 // While chasing, each living crab closer than 1.75 units pushes this one away, with a weight from
 // nearly 1 at contact down to 0 at 1.75.
 Vector3 separation=Vector3.zero;if(victim)foreach(var o in combat.crabs)if(o&&o!=this&&o.unit.Alive){var away=transform.position-o.transform.position;away.y=0;float m=away.magnitude;if(m<1.75f&&m>.01f)separation+=away.normalized*((1.75f-m)/1.75f);}
 // If separation cancels the goal direction, the raw goal offset is kept.
 Vector3 intent=d.normalized+separation*2.2f;if(intent.sqrMagnitude>.01f)d=intent.normalized;
 // More than 35° off course, the crab only turns in place.
 Turn(transform.position+d);if(Vector3.Angle(transform.forward,d)>35){Pose("Walk",.4f);return false;}var p=transform.position+transform.forward*(speed*unit.MoveScale*Time.deltaTime);
 // Ground comes from a downward cast starting 2 units above the next position. Unit colliders are
 // skipped and the nearest hit is used.
 var h=Physics.RaycastAll(p+Vector3.up*2,Vector3.down,5,1<<29,QueryTriggerInteraction.Ignore).Where(x=>!x.collider.GetComponentInParent<StudyUnit>()).OrderBy(x=>x.distance).ToArray();
 // The step is refused when there is no ground, the slope normal's y is under .74, the ground is
 // more than .35 below water, the height changes by over .4, or something blocks within .7 ahead.
 // A refused step adds to stuck time and points wandering back home.
 if(h.Length==0||h[0].normal.y<.74f||h[0].point.y<combat.controls.waterLevel-.35f||Mathf.Abs(h[0].point.y-transform.position.y)>.4f||Physics.SphereCastAll(transform.position+Vector3.up*.55f,.33f,transform.forward,.7f,1<<29,QueryTriggerInteraction.Ignore).Any(x=>!x.collider.GetComponentInParent<StudyUnit>())){stuckAge+=Time.deltaTime;wander=home;Pose("Idle",0);return false;}
 p.y=h[0].point.y+.03f;transform.position=p;Pose("Walk",Mathf.Clamp(speed/.95f,.6f,2.2f));stuckAge=0;return false;}}
