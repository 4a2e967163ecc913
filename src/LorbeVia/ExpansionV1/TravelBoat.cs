/*
 * Runs a rowable boat that can be boarded, sailed, stocked with cargo and saved. Initialize must
 * run first: it binds the main and reference hulls, gathers their oars, sets the save path and
 * builds a flat waterline mask mesh. Boarding lets the owner take the pilot seat and one party or
 * raid member take the second seat, but only while the owner is piloting. Each Tick eases speed
 * toward the input, moves the boat only where Navigable and Blocked allow it, animates the oars
 * and the hull bob, and autosaves. Cargo and pose persist as JSON, which Load checks before using.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
namespace MeldeMex.LorbeVia.ExpansionV1{
public sealed class TravelBoat:MonoBehaviour{
 public const int PartySize=5;public const int RaidSize=10;
 public const int SkiffCapacity=2;public const int DrakkarCapacity=10;
 /// <summary>
 /// The multipliers scale the caller's swimSpeed into a target boat speed: crewMultiplier when a
 /// second rower is aboard, soloMultiplier otherwise; acceleration caps the change in speed per
 /// second.
 /// </summary>
 public float soloMultiplier=2.5f,crewMultiplier=3.5f,acceleration=2.4f;
 public Transform hull,referenceHull;public float waterLevel;public float speed;
 public string Owner=>data.owner;public bool Piloted=>pilot!=null;public bool Crewed=>second!=null;
 public string Pilot=>pilot;public string Second=>second;public IReadOnlyList<Cargo> Contents=>data.cargo;
 public string SavePath{get;set;}
 /// <summary>
 /// pilot and second hold the ids in the two seats; phase drives the oar stroke cycle; saveAge
 /// counts time since the last autosave.
 /// </summary>
 public SaveData data=new SaveData();readonly List<Oar> oars=new List<Oar>();string pilot,second;float phase,saveAge;Quaternion rest;Mesh interiorMask;Material maskMaterial;
 [Serializable]public class Cargo{public string item;public int count;}
 [Serializable]public class SaveData{public int version=1;public string owner="local-player";public string boatId="owned-skiff";public Vector3 position;public float yaw;public List<Cargo> cargo=new List<Cargo>();}
 /// <summary>
 /// position and rotation hold the oar's resting local pose; side is -1 for left and +1 for right,
 /// so one formula can mirror both banks.
 /// </summary>
 class Oar{public Transform t,grip;public Quaternion rotation;public Vector3 position;public int station;public int side;}
 public void Initialize(Transform main,Transform reference,float level){
  hull=main;referenceHull=reference;waterLevel=level;rest=Quaternion.identity;
  // Oars are reparented directly under their own hull with the world pose kept, so the stored
  // local pose is relative to that hull.
  foreach(Transform c in new[]{hull,referenceHull})foreach(Transform t in c.GetComponentsInChildren<Transform>(true)){
   // Names must have exactly three underscore-separated parts, e.g. "Oar_1_L" gives station 1 and
   // side -1; int.Parse throws if the middle part is not an integer.
   if(t.name.StartsWith("Oar_")&&t.name.Split('_').Length==3){t.SetParent(c,true);oars.Add(new Oar{t=t,grip=t.Find("Grip"),rotation=t.localRotation,position=t.localPosition,station=int.Parse(t.name.Split('_')[1]),side=t.name.EndsWith("L")?-1:1});}}
  SavePath=Path.GetFullPath(Path.Combine(Application.dataPath,"../AssetsRaw/WestfallExpansion/v01/LocalSave/owned-skiff.json"));
  BuildInteriorMask();
 }
 void BuildInteriorMask(){
  // Slices the "Hull" mesh at height y in boat-root space, takes the convex outline of the slice,
  // shrinks it and fills it as a flat mesh.
  var filter=Find(hull,"Hull").GetComponent<MeshFilter>();Mesh src=filter.sharedMesh;
  Vector3[] vs=src.vertices.Select(p=>transform.InverseTransformPoint(filter.transform.TransformPoint(p))).ToArray();int[] tri=src.triangles;
  List<Vector2> pts=new List<Vector2>();const float y=.035f;
  // A negative product means the edge's ends lie strictly on opposite sides of the plane. Example:
  // a.y=0 and b.y=.07 give t=.5, the edge midpoint. Vertices lying exactly on the plane add no
  // point.
  for(int i=0;i<tri.Length;i+=3)for(int e=0;e<3;e++){Vector3 a=vs[tri[i+e]],b=vs[tri[i+(e+1)%3]];if((a.y-y)*(b.y-y)<0){var q=Vector3.Lerp(a,b,(y-a.y)/(b.y-a.y));pts.Add(new Vector2(q.x,q.z));}}
  // The monotone-chain hull below needs points sorted by x, then by z.
  pts=pts.Distinct().OrderBy(p=>p.x).ThenBy(p=>p.y).ToList();
  float Cross(Vector2 a,Vector2 b,Vector2 c)=>(b.x-a.x)*(c.y-a.y)-(b.y-a.y)*(c.x-a.x);
  if(pts.Count<3)return;
  var outline=new List<Vector2>();
  // Builds the lower chain by popping every point that does not make a strict left turn, so
  // collinear points are dropped.
  foreach(var p in pts){while(outline.Count>=2&&Cross(outline[outline.Count-2],outline[outline.Count-1],p)<=0)outline.RemoveAt(outline.Count-1);outline.Add(p);}
  int lower=outline.Count;
  // Builds the upper chain; the lower bound keeps the finished lower chain from being popped.
  for(int i=pts.Count-2;i>=0;i--){var p=pts[i];while(outline.Count>lower&&Cross(outline[outline.Count-2],outline[outline.Count-1],p)<=0)outline.RemoveAt(outline.Count-1);outline.Add(p);}
  // The last point added repeats the first point of the outline.
  outline.RemoveAt(outline.Count-1);
  Vector2 center=outline.Aggregate(Vector2.zero,(a,b)=>a+b)/outline.Count;
  // Shrinks toward the vertex average, by 8% across and 4% along: a point 1 unit right of center
  // ends up .92 right.
  Vector3[] inner=outline.Select(p=>center+Vector2.Scale(p-center,new Vector2(.92f,.96f))).Select(p=>new Vector3(p.x,y,p.y)).ToArray();
  var tris=new List<int>();
  // A fan from vertex 0 covers the whole outline because the outline is convex.
  for(int i=1;i<inner.Length-1;i++){tris.Add(0);tris.Add(i+1);tris.Add(i);}
  interiorMask=new Mesh{name="Hull waterline interior"};interiorMask.vertices=inner;interiorMask.triangles=tris.ToArray();interiorMask.RecalculateBounds();
  maskMaterial=new Material(Shader.Find("Runeward/Travel/SkiffInteriorMask"));
  // Two renderers share the mask mesh and material, one on layer 29 and one on layer 30.
  foreach(int layer in new[]{29,30}){
   var g=new GameObject("Dry skiff interior"){layer=layer};g.transform.SetParent(transform,false);
   g.AddComponent<MeshFilter>().sharedMesh=interiorMask;var rr=g.AddComponent<MeshRenderer>();rr.sharedMaterial=maskMaterial;rr.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;rr.receiveShadows=false;
  }
 }
 /// <summary>
 /// The owner may always board; anyone else needs to share the owner's party or raid. Blank actors
 /// are refused.
 /// </summary>
 public static bool MayBoard(string owner,string actor,ICollection<string>party,ICollection<string>raid)=>!string.IsNullOrWhiteSpace(actor)&&(actor==owner||(party!=null&&party.Contains(owner)&&party.Contains(actor))||(raid!=null&&raid.Contains(owner)&&raid.Contains(actor)));
 public bool TryBoard(string actor,ICollection<string>party,ICollection<string>raid,out string reason){
  reason="";if(!MayBoard(Owner,actor,party,raid)){reason="Only your party or raid can board.";return false;}
  if(actor==pilot||actor==second){reason="Already aboard.";return false;}
  // The owner can only take the pilot seat. A guest can only take the second seat, and only while
  // the owner is piloting.
  if(actor==Owner){if(pilot!=null){reason="Pilot seat occupied.";return false;}pilot=actor;return true;}
  if(pilot!=Owner){reason="The owner must be aboard to pilot.";return false;}
  if(second!=null){reason="The skiff has two seats and is full.";return false;}
  second=actor;return true;
 }
 /// <summary>
 /// When the pilot leaves, the guest is removed too and the boat stops. Save runs even if the actor
 /// was not aboard.
 /// </summary>
 public void Leave(string actor){if(actor==pilot){pilot=null;second=null;speed=0;}else if(actor==second)second=null;Save();}
 public Transform Seat(bool guest=false,bool reference=false)=>Find(reference?referenceHull:hull,guest?"RowSeat0":"RowSeat1");
 /// <summary>
 /// Accepts a child named "Grip" or any name starting with "Grip."; returns null if the oar is not
 /// found.
 /// </summary>
 public Transform Grip(int station,bool left,bool reference=false){var oar=Find(reference?referenceHull:hull,$"Oar_{station}_{(left?"L":"R")}");return oar?oar.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name=="Grip"||t.name.StartsWith("Grip.")):null;}
 static Transform Find(Transform parent,string name)=>parent.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name==name);
 public void Tick(Vector2 input,float heading,float swimSpeed,float dt){
  // When piloted, the boat turns toward heading (in degrees) by at most 75 degrees per second.
  if(Piloted)transform.rotation=Quaternion.RotateTowards(transform.rotation,Quaternion.Euler(0,heading,0),75*dt);
  // Example: input.y=1 and swimSpeed=2 with a crew give 7; input.y=-1 alone gives -5, then ×.35
  // gives -1.75. Unpiloted, the target is 0, so the boat coasts to a stop.
  float target=Piloted?input.y*swimSpeed*(Crewed?crewMultiplier:soloMultiplier):0;if(target<0)target*=.35f;
  speed=Mathf.MoveTowards(speed,target,acceleration*dt);
  Vector3 d=transform.forward*(speed*dt);
  if(d.sqrMagnitude>0){Vector3 next=transform.position+d;
   // A failed move is rejected as a whole and speed is zeroed; the boat does not slide along
   // obstacles.
   if(Navigable(next,transform.rotation)&&!Blocked(d))transform.position=next;else speed=0;}
  // Stroke amplitude s grows with speed and reaches full strength at speed 1.4.
  phase+=Mathf.Abs(speed)*dt*.8f;float s=Mathf.Clamp01(Mathf.Abs(speed)/1.4f);
  foreach(var o in oars){
   // Station 1 oars row whenever the boat is piloted, other stations only when crewed; idle oars
   // go to a fixed stowed pose turned 88 degrees.
   if(Piloted&&(o.station==1||Crewed)){
    o.t.localPosition=o.position;
    // The sweep swings ±30 degrees; the lift applies only during the half-cycle where cos(phase)
    // is positive.
    float angle=Mathf.Sin(phase)*30*s,forward=Mathf.Max(0,Mathf.Cos(phase))*13*s;
    o.t.localRotation=Quaternion.Euler(0,o.side*angle,o.side*forward)*o.rotation;
   }else{o.t.localPosition=new Vector3(o.side*.3f,.42f,o.station==0?-.45f:.6f);
    o.t.localRotation=Quaternion.Euler(0,o.side*88,0)*o.rotation;}
  }
  float bob=Mathf.Sin(Time.time*1.4f)*.65f;
  // Both hulls get the same Time.time-based bob, so the reference hull stays in step with the main
  // hull.
  foreach(Transform h in new[]{hull,referenceHull}){h.localPosition=Vector3.up*(Mathf.Sin(Time.time*1.15f)*.022f);h.localRotation=rest*Quaternion.Euler(bob*.35f,0,bob);}
  transform.position=new Vector3(transform.position.x,waterLevel,transform.position.z);
  // Autosaves once more than 3 seconds of dt have accumulated.
  saveAge+=dt;if(saveAge>3){saveAge=0;Save();}
 }
 public static bool WithinWorld(Vector3 p)=>p.x>=-793f&&p.z>=-793f&&p.x<=259.66666f&&p.z<=259.66666f;
 /// <summary>
 /// Casts rays straight down from 4 units above five points: center, ±2.25 fore and aft, and ±.55
 /// to the sides. The nearest layer-29 hit that is not part of the boat must exist and lie at least
 /// .52 below waterLevel; for example, with waterLevel 0, ground at -0.4 fails.
 /// </summary>
 public bool Navigable(Vector3 position,Quaternion rotation){
  if(!WithinWorld(position))return false;
  Vector3[] samples={Vector3.zero,new Vector3(0,0,2.25f),new Vector3(0,0,-2.25f),new Vector3(.55f,0,0),new Vector3(-.55f,0,0)};
  foreach(var local in samples){
   var sample=position+rotation*local+Vector3.up*4;
   var first=Physics.RaycastAll(sample,Vector3.down,1000,1<<29,QueryTriggerInteraction.Ignore).Where(h=>!h.transform.IsChildOf(transform)).OrderBy(h=>h.distance).FirstOrDefault();
   if(!first.collider||first.point.y>waterLevel-.52f)return false;
  }
  return true;
 }
 /// <summary>
 /// Sweeps a hull-sized box along the move plus .03 of margin. The boat's own parts and any
 /// collider with a CharacterController are ignored.
 /// </summary>
 bool Blocked(Vector3 delta){var hits=Physics.BoxCastAll(transform.position+Vector3.up*.18f,new Vector3(.57f,.28f,2.15f),delta.normalized,transform.rotation,delta.magnitude+.03f,1<<29,QueryTriggerInteraction.Ignore);return hits.Any(h=>!h.transform.IsChildOf(transform)&&!h.collider.GetComponent<CharacterController>());}
 public bool Load(){
  if(!File.Exists(SavePath))return false;
  // Data is replaced only after the version, owner and position checks pass; cargo entries that
  // are null, blank or non-positive are then discarded. On any failure, the file stays untouched
  // and the current data remains.
  try{var loaded=JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath));if(loaded==null||loaded.version!=1||loaded.owner!="local-player"||!Finite(loaded.position)||!WithinWorld(loaded.position))throw new InvalidDataException("Invalid local boat save");data=loaded;data.cargo??=new List<Cargo>();data.cargo.RemoveAll(c=>c==null||string.IsNullOrWhiteSpace(c.item)||c.count<=0);
   transform.SetPositionAndRotation(data.position,Quaternion.Euler(0,data.yaw,0));return true;
  }catch(Exception e){Debug.LogWarning("Boat save retained but could not load: "+e.Message);return false;}
 }
 static bool Finite(Vector3 v)=>float.IsFinite(v.x)&&float.IsFinite(v.y)&&float.IsFinite(v.z);
 /// <summary>
 /// Writes to a .tmp file first, then swaps it in, keeping the old file as .previous; does nothing
 /// if SavePath is empty.
 /// </summary>
 public void Save(){if(string.IsNullOrEmpty(SavePath))return;data.position=transform.position;data.yaw=transform.eulerAngles.y;Directory.CreateDirectory(Path.GetDirectoryName(SavePath));string temp=SavePath+".tmp";File.WriteAllText(temp,JsonUtility.ToJson(data,true));if(File.Exists(SavePath))File.Replace(temp,SavePath,SavePath+".previous");else File.Move(temp,SavePath);}
 /// <summary>
 /// Only the owner may deposit, and counts merge per item. The overflow check rejects, for example,
 /// adding 10 to a stack of int.MaxValue-5.
 /// </summary>
 public bool Deposit(string actor,string item,int count){if(actor!=Owner||string.IsNullOrWhiteSpace(item)||count<=0)return false;var c=data.cargo.FirstOrDefault(x=>x.item==item);if(c!=null&&c.count>int.MaxValue-count)return false;if(c==null)data.cargo.Add(new Cargo{item=item,count=count});else c.count+=count;Save();return true;}
 /// <summary>
 /// Only the owner may withdraw, and a stack that reaches zero is removed.
 /// </summary>
 public bool Withdraw(string actor,string item,int count){var c=data.cargo.FirstOrDefault(x=>x.item==item);if(actor!=Owner||c==null||count<=0||c.count<count)return false;c.count-=count;if(c.count==0)data.cargo.Remove(c);Save();return true;}
 /// <summary>
 /// Frees the mesh and material created at runtime in BuildInteriorMask.
 /// </summary>
 void OnApplicationQuit()=>Save();void OnDestroy(){if(interiorMask)Destroy(interiorMask);if(maskMaterial)Destroy(maskMaterial);}
}
}
