/*
 * Three Unity components for boat travel. TravelBoat is a rowing boat owned by one player. The
 * owner takes the pilot seat and one party or raid member may take the second seat. It moves
 * forward only over deep enough, unobstructed water, animates its oars and sway, and writes its
 * pose and cargo to a JSON file. Initialize must run before Tick or Save, since it sets SavePath
 * and builds the waterline mask. TravelBreath drains air underwater and then deals periodic health
 * damage. TravelCamera turns mouse input into orbit, zoom and boat-boarding clicks, and copies its
 * pose to a reference camera and to ExplorerCamera.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
namespace MeldeMex.LorbeVia.ExpansionV2 {
    public sealed class TravelBoat:MonoBehaviour { public const int PartySize=5, RaidSize=10, SkiffCapacity=2, DrakkarCapacity=10; [Serializable] public class Cargo { public string item; public int count; } [Serializable] public class SaveData { public int version=1; public string owner="local-player", boatId="owned-skiff"; public Vector3 position; public float yaw; public List<Cargo> cargo=new List<Cargo>(); } public float soloMultiplier=2.5f, crewMultiplier=3.5f, acceleration=2.4f; public Transform hull; public Transform referenceHull; public float waterLevel; public SaveData data=new SaveData(); public float speed; string pilot, second; float phase, saveAge; Quaternion rest; readonly List<Oar> oars=new List<Oar>(); Mesh interiorMask; Material maskMaterial;
 public string Owner => data.owner; public bool Piloted => pilot!=null; public bool Crewed => second!=null; public string Pilot => pilot; public string Second => second; public IReadOnlyList<Cargo> Contents => data.cargo;
 /// <summary>
 /// Oars are the descendants of either hull named with exactly three underscore parts, such as
 /// "Oar_1_L", which gives station 1 and side -1. Any other ending gives side +1. A non-numeric
 /// middle part makes int.Parse throw. Each oar is reparented to its hull root, keeping its world
 /// pose, and that local pose is kept as its rest pose. BuildInteriorMask runs last because it
 /// needs hull.
 /// </summary>
 public void Initialize(Transform main, Transform reference, float level) { hull=main; referenceHull=reference; waterLevel=level; rest=Quaternion.identity; foreach(Transform root in new[]{hull,referenceHull}) foreach(Transform t in root.GetComponentsInChildren<Transform>(true)) if(t.name.StartsWith("Oar_")&&t.name.Split('_').Length==3) { t.SetParent(root,true); oars.Add(new Oar{t=t,grip=t.Find("Grip"),rotation=t.localRotation,position=t.localPosition,station=int.Parse(t.name.Split('_')[1]),side=t.name.EndsWith("L")?-1:1}); } SavePath=Path.GetFullPath(Path.Combine(Application.dataPath,"../AssetsRaw/WestfallExpansion/v02/LocalSave/owned-skiff.json")); BuildInteriorMask(); }
 /// <summary>
 /// Each triangle edge whose endpoints lie on opposite sides of the plane y=0.035 adds its crossing
 /// point. For example, a.y=0 and b.y=0.07 gives t=0.5. A monotone-chain convex hull is built from
 /// these points, and collinear points are dropped by the &lt;=0 test. The closing duplicate is
 /// removed. Points shrink toward the centroid by 0.92 in x and 0.96 in z, and the result is
 /// fan-triangulated from vertex 0. Under three crossings, no mask is made. Two objects on layers
 /// 29 and 30 share the same mesh and material.
 /// </summary>
 void BuildInteriorMask() { MeshFilter filter=Find(hull,"Hull").GetComponent<MeshFilter>(); Mesh source=filter.sharedMesh; var local=source.vertices.Select(p=>transform.InverseTransformPoint(filter.transform.TransformPoint(p))).ToArray(); var indices=source.triangles; const float sea=0.035f; const float inset=0.92f,spread=0.96f; var hits=new List<Vector2>(); for(int i=0;i<indices.Length;i+=3) for(int edge=0;edge<3;edge++) { Vector3 a=local[indices[i+edge]],b=local[indices[i+(edge+1)%3]]; if((a.y-sea)*(b.y-sea)>=0f) continue; Vector3 p=Vector3.Lerp(a,b,(sea-a.y)/(b.y-a.y)); hits.Add(new Vector2(p.x,p.z)); } hits=hits.Distinct().OrderBy(p=>p.x).ThenBy(p=>p.y).ToList(); float Cross(Vector2 a,Vector2 b,Vector2 c)=> (b.x-a.x)*(c.y-a.y)-(b.y-a.y)*(c.x-a.x); if(hits.Count<3) return; var outline=new List<Vector2>(); foreach(var p in hits){while(outline.Count>=2&&Cross(outline[outline.Count-2],outline[outline.Count-1],p)<=0)outline.RemoveAt(outline.Count-1);outline.Add(p);} int lowerSize=outline.Count; for(int j=hits.Count-2;j>=0;j--){var p=hits[j]; while(outline.Count>lowerSize&&Cross(outline[outline.Count-2],outline[outline.Count-1],p)<=0)outline.RemoveAt(outline.Count-1);outline.Add(p);} outline.RemoveAt(outline.Count-1); Vector2 center=outline.Aggregate(Vector2.zero,(a,b)=>a+b)/outline.Count; var inset16=outline.Select(p=>center+Vector2.Scale(p-center,new Vector2(inset,spread))).ToArray(); var v=inset16.Select(p=>new Vector3(p.x,sea,p.y)).ToArray(); var tris=new List<int>(); for(int i=1;i<v.Length-1;i++) tris.AddRange(new[]{0,i+1,i}); interiorMask=new Mesh{name="Hull waterline interior"}; interiorMask.vertices=v; interiorMask.triangles=tris.ToArray(); interiorMask.RecalculateBounds(); maskMaterial=new Material(Shader.Find("Runeward/Travel/SkiffInteriorMask")); foreach(int layer in new[]{29,30}){var holder=new GameObject("Dry skiff interior"){layer=layer}; holder.transform.SetParent(transform,false); holder.AddComponent<MeshFilter>().sharedMesh=interiorMask; var renderer=holder.AddComponent<MeshRenderer>(); renderer.sharedMaterial=maskMaterial; renderer.shadowCastingMode=ShadowCastingMode.Off; renderer.receiveShadows=false;}}
 /// <summary>
 /// The owner may always board. Anyone else must appear together with the owner in the party or in
 /// the raid. For example, owner A, actor B and party {A,B} gives true. A blank actor always gives
 /// false.
 /// </summary>
 public static bool MayBoard(string owner,string actor,ICollection<string> party,ICollection<string> raid) => !string.IsNullOrWhiteSpace(actor) && (actor==owner || (party!=null && party.Contains(owner)&&party.Contains(actor)) || (raid!=null && raid.Contains(owner)&&raid.Contains(actor)));
 /// <summary>
 /// Only the owner can take the pilot seat. A guest gets the second seat only while the owner is
 /// piloting and that seat is empty. On success, reason stays empty.
 /// </summary>
 public bool TryBoard(string actor,ICollection<string> party,ICollection<string> raid,out string reason){reason=""; if(!MayBoard(Owner,actor,party,raid)){reason="Only your party or raid can board.";return false;} if(actor==pilot||actor==second){reason="Already aboard.";return false;} if(actor==Owner){if(pilot!=null){reason="Pilot seat occupied.";return false;}pilot=actor;return true;} if(pilot!=Owner){reason="The owner must be aboard to pilot.";return false;} if(second!=null){reason="The skiff has two seats and is full.";return false;}second=actor;return true;}
 /// <summary>
 /// When the pilot leaves, the guest is cleared too and the boat stops. It saves even when the
 /// actor was not aboard.
 /// </summary>
 public void Leave(string actor){ if(actor==pilot){pilot=null;second=null;speed=0;} else if(actor==second) second=null; Save(); }
 /// <summary>
 /// The guest seat is "RowSeat0" and the pilot seat is "RowSeat1". It returns null when the name is
 /// absent.
 /// </summary>
 public Transform Seat(bool guest=false,bool reference=false)=>Find(reference?referenceHull:hull, guest?"RowSeat0":"RowSeat1");
 /// <summary>
 /// Takes the first descendant of the named oar, including the oar itself, named "Grip" or starting
 /// with "Grip.". It returns null if the oar is missing.
 /// </summary>
 public Transform Grip(int station,bool left,bool reference=false)=>Find(reference?referenceHull:hull, $"Oar_{station}_{(left?"L":"R")}")?.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name=="Grip"||t.name.StartsWith("Grip."));
 /// <summary>
 /// Returns the first match in hierarchy order, including inactive objects and parent itself.
 /// </summary>
 static Transform Find(Transform parent,string name)=>parent.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name==name);
 /// <summary>
 /// Target speed is input.y times swimSpeed times the crew or solo multiplier, and reverse runs at
 /// 35%. For example, swimSpeed 4 crewed gives 14, while -1 solo gives -4*2.5*0.35 = -3.5. A move
 /// that fails Navigable or Blocked sets speed to 0. When solo, only station 1 rows and the other
 /// oars are stowed. Effort saturates at speed 1.4. Height is pinned to waterLevel. Autosave runs
 /// after more than 3 seconds of summed dt.
 /// </summary>
 public void Tick(Vector2 input,float heading,float swimSpeed,float dt) { if(Piloted) transform.rotation=Quaternion.RotateTowards(transform.rotation,Quaternion.Euler(0,heading,0),75*dt); float target=Piloted?input.y*swimSpeed*(Crewed?crewMultiplier:soloMultiplier):0; if(target<0) target*=.35f; speed=Mathf.MoveTowards(speed,target,acceleration*dt); Vector3 delta=transform.forward*(speed*dt); if(delta.sqrMagnitude>0) { Vector3 next=transform.position+delta; if(Navigable(next,transform.rotation) && !Blocked(delta)) transform.position=next; else speed=0; } phase+=Mathf.Abs(speed)*dt*.8f; float effort=Mathf.Clamp01(Mathf.Abs(speed)/1.4f); foreach(var oar in oars) if(Piloted&&(Crewed||oar.station==1)){oar.t.localPosition=oar.position; float yaw=Mathf.Sin(phase)*30*effort; float lift=Mathf.Max(0,Mathf.Cos(phase))*13*effort; oar.t.localRotation=Quaternion.Euler(0,oar.side*yaw,oar.side*lift)*oar.rotation;} else{oar.t.localPosition=new Vector3(oar.side*.3f,.42f,oar.station==0?-.45f:.6f); oar.t.localRotation=Quaternion.Euler(0,oar.side*88,0)*oar.rotation;} float boatSway=Mathf.Sin(Time.time*1.4f)*.65f; foreach(Transform root in new[]{hull,referenceHull}){root.localPosition=Vector3.up*(Mathf.Sin(Time.time*1.15f)*.022f); root.localRotation=rest*Quaternion.Euler(boatSway*.35f,0,boatSway);} transform.position=new Vector3(transform.position.x,waterLevel,transform.position.z); saveAge+=dt; if(saveAge>3f){saveAge=0;Save();} }
 /// <summary>
 /// Only x and z are checked; height is ignored.
 /// </summary>
 public static bool WithinWorld(Vector3 p)=>p.x>=-793 && p.z>=-793 && p.x<=259.66666f && p.z<=259.66666f;
 /// <summary>
 /// Probes the center, the bow and stern at ±2.25 on z, and the sides at ±0.55 on x. Each probe
 /// casts down from 4 units above on layer 29 and takes the nearest hit that is not part of this
 /// boat. Every probe needs ground at least 0.52 below waterLevel. For example, water at 0 with
 /// ground at -0.4 fails.
 /// </summary>
 public bool Navigable(Vector3 position,Quaternion rotation) { if(!WithinWorld(position)) return false; foreach(Vector3 offset in new[]{Vector3.zero,new Vector3(0,0,2.25f),new Vector3(0,0,-2.25f),new Vector3(.55f,0,0),new Vector3(-.55f,0,0)}) { RaycastHit hit=Physics.RaycastAll(position+rotation*offset+Vector3.up*4,Vector3.down,1000,1<<29,QueryTriggerInteraction.Ignore).Where(h=>!h.transform.IsChildOf(transform)).OrderBy(h=>h.distance).FirstOrDefault(); if(!hit.collider || hit.point.y>waterLevel-.52f) return false; } return true; }
 /// <summary>
 /// Sweeps a hull-sized box along the move, plus 0.03 of margin. Hits on the boat's own children
 /// and on CharacterController colliders are ignored.
 /// </summary>
 bool Blocked(Vector3 delta) => Physics.BoxCastAll(transform.position + Vector3.up*.18f,new Vector3(.57f,.28f,2.15f),delta.normalized,transform.rotation,delta.magnitude+.03f,1<<29,QueryTriggerInteraction.Ignore).Any(h=>!h.transform.IsChildOf(transform) && !h.collider.GetComponent<CharacterController>());
 /// <summary>
 /// Validation runs before data is replaced, so a rejected file leaves the current state and the
 /// file untouched. Null, blank-named or non-positive cargo entries are discarded.
 /// </summary>
 public bool Load() { if(!File.Exists(SavePath)) return false; try { var save=JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath)); if(save==null || save.version!=1 || save.owner!="local-player" || !Finite(save.position) || !WithinWorld(save.position)) throw new InvalidDataException("Invalid local boat save"); data=save; data.cargo??=new List<Cargo>(); data.cargo.RemoveAll(c=>c==null || string.IsNullOrWhiteSpace(c.item) || c.count<=0); transform.SetPositionAndRotation(data.position,Quaternion.Euler(0,data.yaw,0)); return true; } catch(Exception e){Debug.LogWarning("Boat save retained but could not load: "+e.Message);return false;} }
 static bool Finite(Vector3 v)=>float.IsFinite(v.x)&&float.IsFinite(v.y)&&float.IsFinite(v.z);
 /// <summary>
 /// Writes to a .tmp file first, then swaps it in with File.Replace, keeping a .previous backup. On
 /// the first save it uses File.Move instead. This returns early until Initialize sets SavePath.
 /// </summary>
 public void Save() { if(string.IsNullOrEmpty(SavePath)) return; data.position=transform.position; data.yaw=transform.eulerAngles.y; Directory.CreateDirectory(Path.GetDirectoryName(SavePath)); string temp=SavePath+".tmp"; File.WriteAllText(temp,JsonUtility.ToJson(data,true)); if(File.Exists(SavePath)) File.Replace(temp,SavePath,SavePath+".previous"); else File.Move(temp,SavePath); }
 /// <summary>
 /// Only the owner may deposit. Equal item names merge into one stack. Overflow is rejected, so an
 /// existing 2147483600 plus 100 fails.
 /// </summary>
 public bool Deposit(string actor,string item,int count) { if(actor!=Owner||string.IsNullOrWhiteSpace(item)||count<=0) return false; var cargo=data.cargo.FirstOrDefault(c=>c.item==item); if(cargo!=null && cargo.count>int.MaxValue-count) return false; if(cargo==null) data.cargo.Add(new Cargo{item=item,count=count}); else cargo.count+=count; Save(); return true; }
 /// <summary>
 /// A stack that reaches zero is removed. Overdrawing fails without changing anything.
 /// </summary>
 public bool Withdraw(string actor,string item,int count) { var cargo=data.cargo.FirstOrDefault(c=>c.item==item); if(actor!=Owner || cargo==null || count<=0 || cargo.count<count) return false; cargo.count-=count; if(cargo.count==0)data.cargo.Remove(cargo); Save(); return true; }
 /// <summary>
 /// The mask mesh and material are created at runtime, so they are destroyed here explicitly.
 /// </summary>
 void OnApplicationQuit()=>Save();void OnDestroy(){if(interiorMask)Destroy(interiorMask);if(maskMaterial)Destroy(maskMaterial);} public string SavePath{get;set;}
 sealed class Oar{public Transform t;public Transform grip;public Quaternion rotation;public Vector3 position;public int station,side;}
}
/// <summary>
/// Air is measured in seconds. Once it is empty, every damageInterval seconds costs damageFraction
/// of max health.
/// </summary>
public sealed class TravelBreath:MonoBehaviour { public float capacity=60,remaining=60,refillPerSecond=15,damageInterval=2,damageFraction=.1f; public int damageTicks; TravelControls owner; float damageClock;
 /// <summary>
 /// The Mathf.Max keeps Fraction finite when capacity is zero or tiny.
 /// </summary>
 public bool IsDrowning=>remaining<=0 && owner && owner.submerged && !owner.dead; public float Fraction=>Mathf.Clamp01(remaining/Mathf.Max(.1f,capacity));
 public void Initialize(TravelControls controls){owner=controls;ResetAir();} public void ResetAir(){remaining=capacity;damageClock=0;}
 /// <summary>
 /// Underwater time first spends the remaining air, and only the leftover dt feeds the damage
 /// clock. For example, 0.5 air with dt 1 adds 0.5. The loop can apply several ticks for a long dt
 /// and stops once the owner is dead. Surfacing refills the air and resets the clock.
 /// </summary>
 public void Tick(bool underwater,float dt){if(!owner||owner.dead||dt<=0)return;if(!underwater){remaining=Mathf.Min(capacity,remaining+refillPerSecond*dt);damageClock=0;return;}float cost=Mathf.Min(remaining,dt);remaining-=cost;dt-=cost;if(remaining>0)return;damageClock+=dt;while(damageClock>=damageInterval&&!owner.dead){damageClock-=damageInterval;ExplorerController player=owner.world.player;player.ApplyServerVitals(Mathf.Max(0,player.Health-player.MaxHealth*damageFraction),player.Mana,player.Level,player.MaxHealth);damageTicks++;if(player.Health<=0)owner.Die();}}
}
/// <summary>
/// Execution order 140 sets where this camera's Update and LateUpdate fall relative to other
/// scripts.
/// </summary>
[DefaultExecutionOrder(140)] public sealed class TravelCamera:MonoBehaviour { public Transform target; public WestfallFoliageWorld world; public float pitch=18,distance=5.5f,yaw,sensitivity=1.8f,focusHeight=1.35f; bool boatClick; float boatDrag; bool leftValid,rightValid; Vector3 press;
 public bool RightHeld{get;private set;} public bool BothHeld{get;private set;} public bool LeftOrbit{get;private set;} public bool Captured=>RightHeld||LeftOrbit; Vector3 focus,lastTarget; bool initialized;
 /// <summary>
 /// Takes over from the old camera's yaw and disables that camera. Nothing updates until this has
 /// run.
 /// </summary>
 public void Initialize(Transform hero,WestfallFoliageWorld w,ExplorerCamera old){target=hero;world=w;yaw=old.yaw;pitch=18;distance=5.5f;old.enabled=false;focus=hero.position+Vector3.up*1.35f;lastTarget=hero.position;initialized=true;Release();}
 /// <summary>
 /// Losing focus or being disabled clears every drag and click state and frees the cursor.
 /// </summary>
 void Release(){leftValid=rightValid=RightHeld=BothHeld=LeftOrbit=boatClick=false;Cursor.lockState=CursorLockMode.None;Cursor.visible=true;} void OnDisable()=>Release();void OnApplicationFocus(bool active){if(!active)Release();}
 /// <summary>
 /// When testInput is set, the injected frame replaces live mouse input.
 /// </summary>
 void Update() { if(!initialized) return; Consume(testInput?injected:new PointerFrame{leftDown=Input.GetMouseButtonDown(0),rightDown=Input.GetMouseButtonDown(1),leftHeld=Input.GetMouseButton(0),rightHeld=Input.GetMouseButton(1),blocked=TravelHud.PointerBlocked(),release=TravelHud.Typing||Input.GetKeyDown(KeyCode.Escape),position=Input.mousePosition,dx=Input.GetAxisRaw("Mouse X"),dy=Input.GetAxisRaw("Mouse Y"),scroll=Input.mouseScrollDelta.y});}
 public bool testInput;public PointerFrame injected;public struct PointerFrame{public bool leftDown,rightDown,leftHeld,rightHeld,blocked,release;public Vector3 position;public float dx,dy,scroll;}
 public void Consume(PointerFrame i)
 { if(i.release){Release();return;}
   // boats can be null; the boarding code only uses it after boatClick is set through it.
   var boats=FindAnyObjectByType<TravelVehicles>();
   // A right press on a boat outside the UI becomes a candidate boarding click.
   if(i.rightDown && !i.blocked && boats && boats.PointAtBoat(i.position,out _)){boatClick=true;boatDrag=0;}
   // Motion after the press frame adds to boatDrag. Over 1.8 of drag, or holding left, cancels the
   // click. Releasing right first requests boarding and invalidates the right drag so it does not
   // orbit.
   if(boatClick){ if(!i.rightDown)boatDrag+=Mathf.Abs(i.dx)+Mathf.Abs(i.dy); if(boatDrag>1.8f||i.leftHeld)boatClick=false; else if(!i.rightHeld){boatClick=false; rightValid=false; boats.RequestBoarding(); } }
   // A press only counts if it started outside blocked UI.
   if(i.leftDown){leftValid=!i.blocked;press=i.position;LeftOrbit=false;}
   if(i.rightDown)rightValid=!i.blocked;
   if(!i.leftHeld){leftValid=false;LeftOrbit=false;}
   if(!i.rightHeld)rightValid=false;
   // RightHeld stays false while a boat click is pending.
   RightHeld=rightValid&&i.rightHeld&&!boatClick;BothHeld=RightHeld&&leftValid&&i.leftHeld;
   // A left drag becomes an orbit once the pointer moves more than 6 pixels, since 36 is 6
   // squared.
   if(leftValid&&i.leftHeld&&(i.position-press).sqrMagnitude>36f)LeftOrbit=true;
   // Vertical mouse motion is negated before it becomes pitch.
   if(Captured){Cursor.lockState=CursorLockMode.Locked;Cursor.visible=false;Orbit(i.dx*sensitivity,-i.dy*sensitivity);}else{Cursor.lockState=CursorLockMode.None;Cursor.visible=true;}
   // Zoom steps grow with distance. At 10, one notch gives 10-1.65 = 8.35. The result is clamped
   // to 1.6–24.
   if(!i.blocked)distance=Mathf.Clamp(distance-i.scroll*(.45f+distance*.12f),1.6f,24); }
 /// <summary>
 /// Pitch is limited to -65..80 degrees; yaw is unbounded.
 /// </summary>
 public void Orbit(float horizontal,float vertical){yaw+=horizontal;pitch=Mathf.Clamp(pitch+vertical,-65,80);}
 /// <summary>
 /// Yaw eases behind the target only when it moves horizontally and the view is not captured. The
 /// exponential factors keep smoothing independent of frame rate. A sphere cast on layer 29 pulls
 /// the camera in before walls, to no less than 0.25. The main camera hides layer 30. The reference
 /// camera swaps layer 29 for 30 and copies this pose and field of view. ExplorerCamera is kept in
 /// sync.
 /// </summary>
 void LateUpdate() { if(!initialized)return; float targetMotion=Vector3.ProjectOnPlane(target.position-lastTarget,Vector3.up).magnitude;lastTarget=target.position; if(!testInput&&!Captured&&targetMotion>.002f)yaw=Mathf.LerpAngle(yaw,target.eulerAngles.y,1-Mathf.Exp(-2.6f*Time.deltaTime));focus=Vector3.Lerp(focus,target.position+Vector3.up*focusHeight,1-Mathf.Exp(-14f*Time.deltaTime));Quaternion rotation=Quaternion.Euler(pitch,yaw,0);Vector3 axis=rotation*Vector3.back;float allowed=distance;if(Physics.SphereCast(focus,.18f,axis,out RaycastHit hit,distance,1<<29,QueryTriggerInteraction.Ignore))allowed=Mathf.Max(.25f,hit.distance-.12f);transform.SetPositionAndRotation(focus+axis*allowed,rotation);var camera=GetComponent<Camera>();camera.cullingMask&=~(1<<30);if(world.referenceCamera){world.referenceCamera.cullingMask=camera.cullingMask&~(1<<29)|(1<<30);world.referenceCamera.transform.SetPositionAndRotation(transform.position,transform.rotation);world.referenceCamera.fieldOfView=camera.fieldOfView;}var explorer=GetComponent<ExplorerCamera>();explorer.yaw=yaw;explorer.pitch=pitch;explorer.distance=distance;}
}
}
