/*
 * Defines the serializable shapes of a realm snapshot and its events, plus the code that reads
 * snapshots and presents remote entities. RealmSnapshotReader parses JSON with JsonUtility and
 * then normalizes the result: nested objects with an empty id become null, and most collections
 * become empty arrays. RealmDeltaMerge rebuilds a full snapshot string by overwriting top-level
 * keys of a baseline with those from a delta. RealmEntity takes motion through ReceiveMotion and,
 * each frame, either samples its timeline at server time or eases toward the latest target, then
 * picks animation states. RealmTravelPeer runs late and replaces the entity's subject with a rider
 * rig whenever the player state shows a boat vehicle or a mount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Valdevik.NetworkMotion;
using MeldeMex.LorbeVia.RegionV7.CombatV1;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MeldeMex.LorbeVia.RegionV7.RealmV1 {
[Serializable] public class RealmStack { public string key,item; public int count; public bool bound;
}
[Serializable] public class RealmDelivery { public string id,reason; public int gold; public RealmStack[] items;
}
[Serializable] public class RealmPosition { public float x,y,z,yaw;
}
[Serializable] public class RealmTravel { public string from,ability; public double start,end; public RealmPosition origin,destination;
}
[Serializable] public class RealmField : RealmPosition { public string id,from,ability; public double until; public float radius; public int charges;
}
[Serializable] public class RealmBeam { public string from,target,ability;
}
[Serializable] public class RealmImpact : RealmPosition { public string from,ability;
}
[Serializable] public class RealmHammer { public string from; public RealmPosition origin,destination;
}
[Serializable] public class RealmTalentPlan { public int[] specializations,choices,minor;
}
[Serializable]
public class RealmPlayer : RealmPosition {
    public string id,name,group,oath,zone,motion,vehicle; public float motionPitch,hp,maxHp,durability,cold; public int level,xp,gold;
    public bool online,mounted,gliding,mountDazed,wanted,warm,speedBoost,slowed;
    public bool attackable,voluntary,inCity,atSea;
    public double mountAt,wantedMs,seaUntil,combatUntil,globalUntil;
    public RealmBoarding boarding; public RealmTalentPlan talents; public string[] learned; public float mana,rage,movementScale;
    public RealmTravel travel; public RealmCooldown[] cooldowns,effects; public string[] ignores; public RealmStack[] inventory; public RealmDelivery[] mail;
    public RealmDeath death;
}
[Serializable] public class RealmDeath { public string cause; public double at,protectionUntil; public RealmPosition returnPoint;
}
[Serializable] public class RealmGroup { public string id,leader; public bool raid; public string[] members; public int size;
}
[Serializable] public class RealmInvite { public string id,from,to,name,kind; public double expires;
}
[Serializable] public class RealmOfferItem { public string key,item; public int count; public bool available;
}
[Serializable] public class RealmOffer { public int gold; public RealmOfferItem[] items;
}
[Serializable]
public class RealmExchange {
    public string id,kind,phase,winner; public string[] players; public RealmOffer[] offers; public int revision; public bool[] locked,accepted; public double starts,expires;
}
[Serializable]
public class RealmAuction {
    public string id,owner,bidder,status; public RealmStack item; public int buyout,bid,deposit; public double expires;
}
[Serializable] public class RealmFaction { public string id,name,standing,unlock; public int points;
}
[Serializable] public class RealmObjective { public string kind,target,text; public int count;
}
[Serializable] public class RealmQuestState { public int[] progress; public double accepted,completed;
}
[Serializable] public class RealmQuest { public string id,name,giver,turnin,description,prerequisite,repeat; public bool available; public int level,xp,gold,standing; public RealmObjective[] objectives; public RealmQuestState state;
}
[Serializable] public class RealmObject : RealmPosition { public string id,name,role,item; public bool ready;
}
[Serializable] public class RealmMob : RealmObject { public float hp,maxHp; public string kind;
}
[Serializable] public class RealmGrave : RealmPosition { public string id,owner; public double exclusiveMs,remainingMs;
}
[Serializable]
public class RealmTrialEnemy {
    public string id;
    public float x,z,hp,maxHp;
}
[Serializable]
public class RealmTrial {
    public string id,phase; public float x,z,yaw,hp,maxHp,notice; public int kills; public bool guard,prototype;
    public double ready,guardReady;
    public RealmTrialEnemy enemy;
}
[Serializable]
public class RealmSnapshot {
    public RealmMovementAck movement;
    public int streamSequence; public RealmEnvironment environment; public RealmField[] fields; public RealmTrial helvegr;
    public int revision; public double now; public RealmPlayer self; public RealmPlayer[] players,ignoredPlayers;
    public RealmGroup group; public RealmGroup[] groups; public RealmInvite[] invites; public RealmFaction[] factions; public RealmQuest[] quests;
    public RealmObject[] npcs,nodes; public RealmMob[] mobs; public RealmGrave[] graves; public RealmAuction[] auctions; public RealmExchange exchange;
}
[Serializable] public class RealmProfile { public string id,name,token,error;
}
[Serializable] public class RealmResult { public string id,code,message; public bool ok;
}
[Serializable] public class RealmChat { public string from,fromId,channel,text;
}
[Serializable] public class RealmCombatEvent { public string from,target,kind,ability; public float hp,damage;
}
[Serializable] public class RealmNotice { public string text,reason,kind,from;
}
[Serializable] public class RealmCastEvent { public string from,target,ability,phase,reason; public float duration;
}
[Serializable] public class RealmProjectile { public string id,from,target,ability; public float duration; public bool bounce; public RealmPosition origin,destination;
}
[Serializable] public class RealmCooldown { public string ability; public double until;
}
public static class RealmSnapshotReader {
    /// <summary>
    /// Parses and normalizes in one step, so the result is null whenever the snapshot has no self
    /// id.
    /// </summary>
    public static RealmSnapshot Read(string json) => Normalize(JsonUtility.FromJson<RealmSnapshot>(json));
    public static RealmSnapshot Normalize(RealmSnapshot s) {
        // A snapshot without a self id is rejected outright, so callers of Read and Normalize must
        // handle a null return.
        if (s==null||s.self==null||string.IsNullOrEmpty(s.self.id)) return null;
        // A trial with an empty id counts as absent, so a non-null helvegr after this point always
        // carries an id.
        if (s.helvegr==null||string.IsNullOrEmpty(s.helvegr.id)) s.helvegr=null;
        // A group with an empty id is dropped; a kept group always has a non-null members array.
        if (s.group==null||string.IsNullOrEmpty(s.group.id)) s.group=null;
        else if (s.group.members==null) s.group.members=Array.Empty<string>();
        if (s.exchange==null||string.IsNullOrEmpty(s.exchange.id)) s.exchange=null;
        // A death record only survives when it names a cause, so a non-null death implies a cause
        // string is present.
        if (s.self.death==null||string.IsNullOrEmpty(s.self.death.cause)) s.self.death=null;
        if (s.environment!=null) {
            // An environment whose dayMs is zero or negative is discarded whole; a kept one has
            // its event and lightning nulled when their ids are empty, and its camps and boats set
            // to arrays.
            if(s.environment.dayMs<=0) s.environment=null;
            else { if(string.IsNullOrEmpty(s.environment.@event?.id)) s.environment.@event=null; if(string.IsNullOrEmpty(s.environment.lightning?.id)) s.environment.lightning=null; if(s.environment.camps==null) s.environment.camps=Array.Empty<RealmCamp>(); if(s.environment.boats==null)s.environment.boats=Array.Empty<RealmBoat>(); }
        }
        // From here the listed root and self collections are made non-null so consumers can
        // iterate them without checks; fields is not among them.
        if (s.players==null) s.players=Array.Empty<RealmPlayer>();
        if (s.ignoredPlayers==null) s.ignoredPlayers=Array.Empty<RealmPlayer>();
        if (s.self.ignores==null) s.self.ignores=Array.Empty<string>();
        if (s.groups==null) s.groups=Array.Empty<RealmGroup>();
        if (s.invites==null) s.invites=Array.Empty<RealmInvite>();
        if (s.factions==null) s.factions=Array.Empty<RealmFaction>();
        if (s.quests==null) s.quests=Array.Empty<RealmQuest>();
        if (s.npcs==null) s.npcs=Array.Empty<RealmObject>();
        if (s.nodes==null) s.nodes=Array.Empty<RealmObject>();
        if (s.mobs==null) s.mobs=Array.Empty<RealmMob>();
        if (s.graves==null) s.graves=Array.Empty<RealmGrave>();
        if (s.auctions==null) s.auctions=Array.Empty<RealmAuction>();
        if (s.self.talents==null) s.self.talents=new RealmTalentPlan();
        // Default talent plan: three specializations and fifteen choices filled with -1, and three
        // minor values of 0.
        if (s.self.talents.specializations==null) s.self.talents.specializations=new[] {-1,-1,-1};
        if (s.self.talents.choices==null) s.self.talents.choices=new[] {-1,-1,-1,-1,-1,-1,-1,-1,-1,-1,-1,-1,-1,-1,-1};
        if (s.self.talents.minor==null) s.self.talents.minor=new[] {0,0,0};
        if (s.self.learned==null) s.self.learned=Array.Empty<string>();
        // Boarding is kept only when it names a boat.
        if (string.IsNullOrEmpty(s.self.boarding?.boat)) s.self.boarding=null;
        if (s.self.inventory==null) s.self.inventory=Array.Empty<RealmStack>();
        if (s.self.mail==null) s.self.mail=Array.Empty<RealmDelivery>();
        // Objectives are defaulted before state is checked, because the progress array below is
        // sized from objectives.Length.
        foreach (var quest in s.quests) {
            if (quest.objectives==null) quest.objectives=Array.Empty<RealmObjective>();
            // State is kept only when accepted is positive; if progress is missing it gets one
            // zero per objective, e.g. a quest with three objectives gets {0,0,0}.
            if (quest.state==null||quest.state.accepted<=0) quest.state=null;
            else if (quest.state.progress==null) quest.state.progress=new int[quest.objectives.Length];
        }
        return s;
    }
}

/// <summary>
/// Visual proxy for a server-side player, npc or mob, driven by motion updates and combat events
/// from its SaltrockRealm.
/// </summary>
public sealed class RealmEntity : MonoBehaviour {
    /// <summary>
    /// Buffered motion samples, filled and read only while realm.SharedWorld is true.
    /// </summary>
    readonly MotionTimeline timeline=new MotionTimeline();
    public SaltrockRealm realm; public string id,kind,displayName,motion,species; public Vector3 target; public float yaw,motionPitch,health=100,maxHealth=100; public bool attackable; public StudyUnit combatView; public NewVikingSubject subject; public Animator animator; public TMP_Text label; float attackUntil; bool swimmingPose;
    string creatureState; float displaySpeed; float swimPoseAge; string lastSwimPose; Transform swimHead;

    /// <summary>
    /// Always records the newest target and heading for the easing path; samples go into the
    /// timeline only in the shared world.
    /// </summary>
    public void ReceiveMotion(double at,Vector3 point,float heading,string state,float pitch,string mode) {
        target=point; yaw=heading; motion=state; motionPitch=pitch;
        if(realm.SharedWorld) timeline.Push(new MotionSample(at,point.x,point.y,point.z,heading,state,pitch,mode));
    }
    /// <summary>
    /// Humanoids lock other states for 0.65 s, preferring "StudyStrike" and falling back to
    /// "Attack", and throw if neither exists; a creature animator replaces that window with its
    /// species attack duration and restarts the attack state.
    /// </summary>
    public void Attack() { attackUntil=Time.time+.65f;
        if(subject) { string attack=subject.animator.HasState(0,Animator.StringToHash("StudyStrike"))?"StudyStrike":"Attack"; if(!subject.animator.HasState(0,Animator.StringToHash(attack))) throw new InvalidOperationException("Missing shared humanoid attack state"); subject.SetState(attack,.12f,true); }
        if(animator) { attackUntil=Time.time+PopulationVisuals.AttackDuration(species,animator); CreatureState(PopulationVisuals.AttackState(species),true); }
    }
    /// <summary>
    /// Plays a spell or weapon clip matched to the cast phase and stretched to the event's
    /// duration; a "cancel" phase only ends the lock.
    /// </summary>
    public void Cast(RealmCastEvent message) {
        if(!subject) return;
        if(message.phase=="cancel") { attackUntil=0f; return; }
        // Without a current StudyCombat every ability is treated as "Magic".
        string motionKind=StudyCombat.Current?StudyCombat.Current.RealmMotionKind(message.ability):"Magic";
        // Charged kinds use one clip named after the kind; others use a Load clip on "start" and a
        // Release clip on any other phase, e.g. Magic at start becomes state "StudyAnimMagicLoad".
        bool charged=motionKind=="Strike"||motionKind=="Throw"||motionKind=="Parry"||motionKind=="Sweep"||motionKind=="Slam"||motionKind=="Overhead";
        string clip=charged?motionKind:motionKind+(message.phase=="start"?"Load":"Release");
        // The clip library is loaded from Resources and parsed on every cast; a missing library,
        // clip entry or animator state skips playback.
        string state="StudyAnim"+clip; var library=Resources.Load<TextAsset>("Presentation/v01/animation-clips");
        var spell=library?JsonUtility.FromJson<SpellMotionLibrary>(library.text).clips.FirstOrDefault(c=>c.state==clip):null;
        if(spell==null||!subject.animator.HasState(0,Animator.StringToHash(state))) return;
        // Charged casts play 0 to 0.58 of the clip on start and 0.58 to 1 afterwards; others play
        // 0 to 1 on start and 0.20 to 1 on release. Duration is floored at 0.12 s.
        float normalized=message.phase=="start"?0f:charged?.58f:.20f, through=message.phase=="start"&&charged?.58f:1f; float duration=Mathf.Max(.12f,message.duration);
        // Speed makes the chosen span fit the duration: a 1.5 s clip released over 0.6 s runs at
        // 1.5*(1-0.20)/0.6 = 2.0.
        subject.state=state; subject.animator.SetFloat("PresentationSpeed",spell.length*(through-normalized)/duration); subject.animator.CrossFadeInFixedTime(state,.12f,0,spell.length*normalized);
        // Until attackUntil passes, Update leaves the chosen state alone.
        attackUntil=Time.time+duration;
    }
    /// <summary>
    /// Skips the crossfade when the state is already playing, unless restart is set, and ignores
    /// states the animator lacks.
    /// </summary>
    void CreatureState(string state,bool restart=false) {
        if(!animator||(!restart&&creatureState==state)||!animator.HasState(0,Animator.StringToHash(state))) return;
        creatureState=state; animator.CrossFadeInFixedTime(state,.15f,0,0f);
    }
    void Update() {
        Vector3 before=transform.position;
        // In the shared world the position snaps to the timeline sample at server time; if
        // sampling fails, or outside the shared world, it eases toward target instead.
        if(realm.SharedWorld&&timeline.TrySample(realm.ServerNow,out var sample)) {
            transform.position=new Vector3(sample.x,sample.y,sample.z);
            if(kind=="player"||kind=="npc"||kind=="mob") transform.rotation=Quaternion.Euler(0f,sample.yaw,0f);
            motion=sample.motion; motionPitch=sample.pitch;
        } else {
            // The factor 1-exp(-12*dt) keeps easing frame-rate independent: at 60 fps it covers
            // about 18% of the remaining gap per frame.
            transform.position=Vector3.Lerp(before,target,1f-Mathf.Exp(-12f*Time.deltaTime));
            if(kind=="player"||kind=="npc"||kind=="mob") transform.rotation=Quaternion.Slerp(transform.rotation,Quaternion.Euler(0f,yaw,0f),1f-Mathf.Exp(-12f*Time.deltaTime));
        }
        // Smoothed horizontal speed in units per second from this frame's movement; deltaTime is
        // floored at 0.001 to avoid dividing by zero.
        displaySpeed=Mathf.Lerp(displaySpeed,Vector3.ProjectOnPlane(transform.position-before,Vector3.up).magnitude/Mathf.Max(Time.deltaTime,.001f),1f-Mathf.Exp(-10f*Time.deltaTime));
        if(animator&&Time.time>=attackUntil) CreatureState(PopulationVisuals.MotionState(species,displaySpeed));
        if(subject&&subject.gameObject.activeSelf) {
            // Swimming counts only while alive; equipment is switched only when this flag changes,
            // and weapons are shown for players and mobs out of water.
            bool wading=health>0&&(motion=="Swim"||motion=="SwimIdle");
            if(wading!=swimmingPose) { swimmingPose=wading; subject.SetEquipment(true,false,(kind=="player"||kind=="mob")&&!wading); }
            // While swimming, the body pitches with motionPitch clamped to ±60 degrees, and eases
            // back to level otherwise.
            subject.transform.localRotation=Quaternion.Slerp(subject.transform.localRotation,Quaternion.Euler(wading?Mathf.Clamp(motionPitch,-60,60):0,0,0),1-Mathf.Exp(-8*Time.deltaTime));
            // State choice: dead plays Death, players with a motion use that motion's name, speed
            // above 0.15 plays Walk below 2.1 when the animator has Walk and Run otherwise, and
            // anything slower plays Idle.
            if(Time.time>=attackUntil) subject.SetState(health<=0?"Death":kind=="player"&&!string.IsNullOrEmpty(motion)?motion:displaySpeed>.15f?displaySpeed<2.1f&&subject.animator.HasState(0,Animator.StringToHash("Walk"))?"Walk":"Run":"Idle",.15f);
            if(wading) {
                // Each new swim state restarts a 0.7 s window in which the body is raised.
                if(lastSwimPose!=subject.state) { lastSwimPose=subject.state; swimPoseAge=0f; }
                swimPoseAge+=Time.deltaTime;
                if(!swimHead) swimHead=realm.controls.Head(subject);
                if(swimHead&&swimPoseAge<.7f) {
                    // Moves the subject so the head sits at 1.18 in the subject's parent space, at
                    // up to 2 units per second.
                    float targetHeight=1.18f-subject.transform.InverseTransformPoint(swimHead.position).y;
                    subject.transform.localPosition=Vector3.MoveTowards(subject.transform.localPosition,Vector3.up*targetHeight,2f*Time.deltaTime);
                }
            } else { lastSwimPose=""; swimPoseAge=0f; subject.transform.localPosition=Vector3.MoveTowards(subject.transform.localPosition,Vector3.zero,4f*Time.deltaTime); }
        }
        // Labels hide while a menu is open and are turned to match the main camera's rotation.
        if(label) { label.enabled=!TravelHud.MenuOpen; if(Camera.main) label.transform.rotation=Camera.main.transform.rotation; }
    }
}
[Serializable]
public class RealmRock { public int id; public RealmPosition target,origin; public float radius,diameter; public double warned,impact; public bool resolved; }
[Serializable]
public class RealmHazard {
    public string id,kind; public double start,end; public int seed; public RealmPosition origin; public float dx,dz; public RealmRock[] rocks;
}
[Serializable] public class RealmLightning : RealmPosition { public string id; public double at; }
[Serializable] public class RealmCamp : RealmPosition { public string id,owner; public bool lit; public RealmPosition fire; public float radius; }
[Serializable] public class RealmBoat : RealmPosition { public string id,owner,pilot,passenger; public float health,speed; public double anchorAt; public bool anchored; }
[Serializable] public class RealmBoarding { public string boat; public double until; public RealmPosition origin; }
[Serializable]
public class RealmEnvironment {
    public double epoch,waterEpoch,dayMs,weatherStart; public float baseHour,hour,seaState; public int weather; public bool @operator;
    public RealmHazard @event;
    public RealmLightning lightning;
    public RealmCamp[] camps; public RealmBoat[] boats;
    /// <summary>
    /// Declared as a property rather than a field, so JsonUtility leaves it at its default of 1.
    /// </summary>
    public float mist { get; set; } = 1f;
}
[Serializable] public class RealmClockSample { public double sent,now; }

/// <summary>
/// Shallow merge: each top-level key in the delta replaces the baseline's value whole, and
/// "baseSequence" is never copied. E.g. baseline {"a":1,"b":{"x":1}} with delta
/// {"baseSequence":4,"b":{"y":2}} gives {"a":1,"b":{"y":2}}.
/// </summary>
public static class RealmDeltaMerge {
    public static string Apply(string baseline,string delta) {
        var root=GameDevWare.Serialization.Json.Deserialize<Dictionary<string,object>>(baseline);
        var changes=GameDevWare.Serialization.Json.Deserialize<Dictionary<string,object>>(delta);
        // Either string failing to parse into an object aborts the merge with an exception instead
        // of returning a partial snapshot.
        if(root==null||changes==null) throw new InvalidOperationException("Invalid snapshot delta.");
        foreach(var change in changes) if(change.Key!="baseSequence") root[change.Key]=change.Value;
        return GameDevWare.Serialization.Json.SerializeToString(root);
    }
}

/// <summary>
/// Runs at execution order 390, so its LateUpdate placement on a boat overrides the position
/// RealmEntity set during Update.
/// </summary>
[DefaultExecutionOrder(390)]
public sealed class RealmTravelPeer : MonoBehaviour {
    RealmEntity entity; TravelControls controls; RealmPlayer state; string poseKey=""; string wolfState="";
    TravelRiderPose rider; GameObject wolf; Animator wolfAnimator;
    public bool Riding=>rider;
    public void Initialize(RealmEntity e,TravelControls c) { entity=e; controls=c; }
    /// <summary>
    /// A glider component is added only the first time gliding is seen; once present it is fed
    /// every update and enabled only when gliding, not mounted, without a vehicle and alive.
    /// </summary>
    public void Receive(RealmPlayer value) {
        state=value;
        var glider=GetComponent<RealmRemoteGlider>();
        if(!glider&&value.gliding) glider=gameObject.AddComponent<RealmRemoteGlider>();
        if(glider) glider.Receive(entity,value.gliding&&!value.mounted&&string.IsNullOrEmpty(value.vehicle)&&value.hp>0);
    }
    /// <summary>
    /// Destroys the rider rig and wolf and shows the entity's own subject again; called on every
    /// pose change and on destroy.
    /// </summary>
    void Clear() {
        if(rider) Destroy(rider.gameObject);
        if(wolf) Destroy(wolf);
        rider=null; wolf=null; wolfAnimator=null; wolfState="";
        if(entity&&entity.subject) entity.subject.gameObject.SetActive(true);
    }
    void LateUpdate() {
        if(state==null||!controls) return;
        var vehicles=controls.vehicles;
        var boat=vehicles.SharedBoat(state.vehicle);
        // A known shared boat takes precedence over the mount; any change of this key tears down
        // the old rig and builds a new one.
        string key=boat?"boat:"+state.vehicle:state.mounted?"wolf":"";
        if(key!=poseKey) {
            Clear();
            poseKey=key;
            if(key!="") {
                // The rider rig and the wolf are placed on layer 29, and the regular subject is
                // hidden while the rig is shown.
                var rig=Instantiate(controls.classicPrefab); TravelVehicles.Layer(rig.transform,29);
                rig.SetEquipment(true,false,false);
                rider=rig.gameObject.AddComponent<TravelRiderPose>();
                rider.Initialize(rig,vehicles.ridingController);
                entity.subject.gameObject.SetActive(false);
                if(boat) {
                    // The player takes the second seat when the boat's Second matches their id,
                    // and uses oar 0 there or oar 1 otherwise.
                    bool second=boat.Second==state.id;
                    rider.seat=boat.Seat(second,false);
                    rider.heading=boat.transform;
                    rider.rowing=true;
                    // The rower sits rotated 180 degrees to face backward along the boat heading.
                    rider.facing=180f;
                    int oar=second?0:1;
                    rider.leftGrip=boat.Grip(oar,false,false);
                    rider.rightGrip=boat.Grip(oar,true,false);
                } else {
                    // The wolf is parented to this object and turned 180 degrees, and the rider
                    // sits on its "RiderSeat" child.
                    wolf=new GameObject("Shared wolf mount");
                    wolf.transform.SetParent(transform,false);
                    wolf.transform.localRotation=Quaternion.Euler(0,180,0);
                    Instantiate(vehicles.nordicWolfPrefab,wolf.transform);
                    TravelVehicles.Layer(wolf.transform,29);
                    wolfAnimator=wolf.GetComponentInChildren<Animator>();
                    rider.seat=TravelVehicles.Find(wolf.transform,"RiderSeat");
                    rider.heading=transform;
                }
            }
        }
        // On a boat the peer copies the boat's pose every frame instead of its own motion.
        if(boat) transform.SetPositionAndRotation(boat.transform.position,boat.transform.rotation);
        if(wolfAnimator) {
            // The wolf runs while the entity is more than 0.1 units from its target (squared
            // distance above 0.01), and crossfades only when that choice changes.
            string active=(entity.target-transform.position).sqrMagnitude>.01f?"Run":"Idle";
            if(wolfState!=active) { wolfState=active; wolfAnimator.CrossFadeInFixedTime(active,.16f); }
        }
    }
    void OnDestroy() { Clear(); }
}
}
