/*
 * Runs a two-seat owned skiff. It decides who may board and which seat they take, moves the boat
 * under rowing with oar and bob animation, builds a waterline interior mask mesh, and keeps a JSON
 * save of position, yaw and cargo. Initialize must run first: it gathers oars from both hulls,
 * sets SavePath and builds the mask. Each Tick turns and moves the boat only while Navigable and
 * Blocked allow the step, animates every oar, then saves every three seconds. Leaving and every
 * successful cargo change also save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV3 {
public sealed class TravelBoat : MonoBehaviour {
 public const int PartySize = 5;
 public const int RaidSize = 10;
 public const int SkiffCapacity = 2;      // current authored seats
 public const int DrakkarCapacity = 10;
 [Serializable] public class Cargo { public string item; public int count; }
 /// <summary>
 /// Written by JsonUtility; Load rejects data whose version or owner differs from these defaults or
 /// whose position is non-finite or outside WithinWorld.
 /// </summary>
 [Serializable] public class SaveData {
  public int version=1; public string owner="local-player"; public string boatId="owned-skiff"; public List<Cargo> cargo=new List<Cargo>();
  public Vector3 position; public float yaw;
 }
 public SaveData data=new SaveData(); public Transform hull; public Transform referenceHull; public float waterLevel;
 public float soloMultiplier=2.5f, crewMultiplier=3.5f, acceleration=2.4f; public float speed;
 /// <summary>
 /// pilot and second hold the actor ids in the two seats; phase drives the oar stroke; saveAge
 /// counts seconds since the last periodic save.
 /// </summary>
 string pilot; string second; float phase; float saveAge; Quaternion rest;
 class Oar { public Transform t, grip; public Quaternion rotation; public Vector3 position; public int station; public int side; }
 readonly List<Oar> oars = new List<Oar>();
 Mesh interiorMask; Material maskMaterial;
 public string Owner => data.owner; public bool Piloted=>pilot!=null; public bool Crewed=>second!=null; public string Pilot=>pilot; public string Second=>second;
 public IReadOnlyList<Cargo> Contents=>data.cargo; public string SavePath {get;set;}
 public void Initialize(Transform main,Transform reference,float level){hull=main;referenceHull=reference;waterLevel=level;rest=Quaternion.identity;
  // Only names of the form Oar_<station>_<side> count, and the middle part must parse as an
  // integer. Reparenting keeps the world pose, so the stored local pose is relative to the hull
  // root. A name ending in L gives side -1; any other gives +1.
  foreach(Transform root in new[]{hull,referenceHull})foreach(Transform t in root.GetComponentsInChildren<Transform>(true))if(t.name.StartsWith("Oar_")&&t.name.Split('_').Length==3){t.SetParent(root,true);oars.Add(new Oar{t=t,grip=t.Find("Grip"),rotation=t.localRotation,position=t.localPosition,station=int.Parse(t.name.Split('_')[1]),side=t.name.EndsWith("L")?-1:1});}
  SavePath=Path.GetFullPath(Path.Combine(Application.dataPath,"../AssetsRaw/SaltrockRegion/v03/LocalSave/owned-skiff.json"));BuildInteriorMask();
 }
 void BuildInteriorMask() {
  MeshFilter shell=Find(hull,"Hull").GetComponent<MeshFilter>(); Mesh source=shell.sharedMesh; Vector3[] world=source.vertices.Select(p=>transform.InverseTransformPoint(shell.transform.TransformPoint(p))).ToArray(); int[] tris=source.triangles;
  List<Vector2> points=new List<Vector2>(); const float waterline=0.035f;
  // The product is negative only when an edge straddles y = 0.035; for example, a.y = 0 and b.y =
  // 0.07 give the midpoint.
  for(int i=0;i<tris.Length;i+=3)for(int edge=0;edge<3;edge++){Vector3 a=world[tris[i+edge]],b=world[tris[i+(edge+1)%3]];if((a.y-waterline)*(b.y-waterline)>=0)continue;Vector3 q=Vector3.Lerp(a,b,(waterline-a.y)/(b.y-a.y));points.Add(new Vector2(q.x,q.z));}
  // Sorting by x then z prepares a monotone-chain convex hull; fewer than three distinct crossings
  // leaves no mask.
  points=points.Distinct().OrderBy(p=>p.x).ThenBy(p=>p.y).ToList(); if(points.Count<3)return;
  float Cross(Vector2 a,Vector2 b,Vector2 c)=>(b.x-a.x)*(c.y-a.y)-(b.y-a.y)*(c.x-a.x);
  // Cross <= 0 drops right turns and collinear points. The upper chain below reuses the same list,
  // and the final removal drops the start point that was repeated at the end.
  List<Vector2> lower=new List<Vector2>();foreach(Vector2 p in points){while(lower.Count>=2&&Cross(lower[lower.Count-2],lower[lower.Count-1],p)<=0)lower.RemoveAt(lower.Count-1);lower.Add(p);} int lowerCount=lower.Count;
  for(int i=points.Count-2;i>=0;i--){Vector2 p=points[i];while(lower.Count>lowerCount&&Cross(lower[lower.Count-2],lower[lower.Count-1],p)<=0)lower.RemoveAt(lower.Count-1);lower.Add(p);} lower.RemoveAt(lower.Count-1);
  // Points shrink toward the centroid to 92% across and 96% lengthwise, so a point 1 unit out
  // along x ends 0.92 out.
  Vector2 center=lower.Aggregate(Vector2.zero,(a,b)=>a+b)/lower.Count; Vector3[] v=lower.Select(p=>center+Vector2.Scale(p-center,new Vector2(.92f,.96f))).Select(p=>new Vector3(p.x,waterline,p.y)).ToArray();
  // The fan from vertex 0 gives n-2 triangles for n vertices.
  List<int> t=new List<int>();for(int i=1;i<v.Length-1;i++){t.Add(0);t.Add(i+1);t.Add(i);}
  interiorMask=new Mesh{name="Hull waterline interior"};interiorMask.vertices=v;interiorMask.triangles=t.ToArray();interiorMask.RecalculateBounds();
  maskMaterial=new Material(Shader.Find("Runeward/Travel/SkiffInteriorMask"));
  foreach(int layer in new[]{29,30}){GameObject o=new GameObject("Dry skiff interior"){layer=layer};o.transform.SetParent(transform,false);o.AddComponent<MeshFilter>().sharedMesh=interiorMask;MeshRenderer r=o.AddComponent<MeshRenderer>();r.sharedMaterial=maskMaterial;r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;r.receiveShadows=false;}
 }
 /// <summary>
 /// The owner may always board; anyone else must share a party or a raid with the owner, and a
 /// blank actor is refused.
 /// </summary>
 public static bool MayBoard(string owner,string actor,ICollection<string> party,ICollection<string> raid)=>!string.IsNullOrWhiteSpace(actor)&&(actor==owner||(party!=null&&party.Contains(owner)&&party.Contains(actor))||(raid!=null&&raid.Contains(owner)&&raid.Contains(actor)));
 public bool TryBoard(string actor,ICollection<string> party,ICollection<string> raid,out string reason){reason="";if(!MayBoard(Owner,actor,party,raid)){reason="Only your party or raid can board.";return false;}if(actor==pilot||actor==second){reason="Already aboard.";return false;}if(actor==Owner){if(pilot!=null){reason="Pilot seat occupied.";return false;}pilot=actor;return true;}
  // Guests need the owner in the pilot seat, and only one guest seat exists.
  if(pilot!=Owner){reason="The owner must be aboard to pilot.";return false;}if(second!=null){reason="The skiff has two seats and is full.";return false;}second=actor;return true;}
 /// <summary>
 /// When the pilot leaves, the guest is cleared and the boat stops; a save happens even if the
 /// actor wasn't aboard.
 /// </summary>
 public void Leave(string actor){if(actor==pilot){pilot=null;second=null;speed=0;}else if(actor==second)second=null;Save();}
 public Transform Seat(bool guest=false,bool reference=false)=>Find(reference?referenceHull:hull,guest?"RowSeat0":"RowSeat1");
 public Transform Grip(int station,bool left,bool reference=false){Transform oar=Find(reference?referenceHull:hull,$"Oar_{station}_{(left?"L":"R")}");return oar?oar.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name=="Grip"||t.name.StartsWith("Grip.")):null;}
 static Transform Find(Transform parent,string name)=>parent.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name==name);
 public void Tick(Vector2 input, float heading, float swimSpeed, float dt) {
  if(Piloted)transform.rotation=Quaternion.RotateTowards(transform.rotation,Quaternion.Euler(0,heading,0),75*dt);
  // Example: input.y = 1 with swimSpeed 2 and a crew gives 7; input.y = -1 solo gives 2 × 2.5 ×
  // 0.35 = 1.75 in reverse.
  float target=Piloted?input.y*swimSpeed*(Crewed?crewMultiplier:soloMultiplier):0;if(target<0)target*=.35f; // weak reverse
  speed=Mathf.MoveTowards(speed,target,acceleration*dt);
  Vector3 d=transform.forward*(speed*dt);
  // A refused step zeroes speed rather than sliding the boat.
  if(d.sqrMagnitude>0){Vector3 next=transform.position+d;if(Navigable(next,transform.rotation)&&!Blocked(d))transform.position=next;else speed=0;}
  // drive reaches full strength once |speed| is 1.4 or more.
  phase+=Mathf.Abs(speed)*dt*.8f;float drive=Mathf.Clamp01(Mathf.Abs(speed)/1.4f);
  // A lone pilot rows only station 1; with a guest, every station rows.
  foreach(Oar o in oars){bool engaged=Piloted&&(o.station==1||Crewed);
   if(!engaged){o.t.localPosition=new Vector3(o.side*.3f,.42f,o.station==0?-.45f:.6f);o.t.localRotation=Quaternion.Euler(0,o.side*88,0)*o.rotation;continue;}
   // Lift is applied only during the half of the cycle where the cosine is positive.
   o.t.localPosition=o.position;float sweep=Mathf.Sin(phase)*30*drive,lift=Mathf.Max(0,Mathf.Cos(phase))*13*drive;
   o.t.localRotation=Quaternion.Euler(0,o.side*sweep,o.side*lift)*o.rotation;
  }
  // The bob follows Time.time, not speed, and is applied to both hulls alike.
  float bob=Mathf.Sin(Time.time*1.4f)*.65f;foreach(Transform root in new[]{hull,referenceHull}){root.localPosition=Vector3.up*(Mathf.Sin(Time.time*1.15f)*.022f);root.localRotation=rest*Quaternion.Euler(bob*.35f,0,bob);}
  transform.position=new Vector3(transform.position.x,waterLevel,transform.position.z);saveAge+=dt;if(saveAge>3){saveAge=0;Save();}
 }
 /// <summary>
 /// The bounds sit 10 units inside the ±2000 cell grid.
 /// </summary>
 public static bool WithinWorld(Vector3 p)=>p.x>=-1990&&p.z>=-1990&&p.x<=1990&&p.z<=1990;
 public bool Navigable(Vector3 position,Quaternion rotation){
  if(!WithinWorld(position))return false;
  Vector3[] samples={Vector3.zero,new Vector3(0,0,2.25f),new Vector3(0,0,-2.25f),new Vector3(.55f,0,0),new Vector3(-.55f,0,0)};
  // A missing hit leaves a default RaycastHit with no collider, so that probe fails. Each of the
  // five probes needs bottom at least 0.52 below waterLevel, and the boat's own children are
  // ignored.
  foreach(Vector3 local in samples){RaycastHit hit=Physics.RaycastAll(position+rotation*local+Vector3.up*4,Vector3.down,1000,1<<29,QueryTriggerInteraction.Ignore).Where(h=>!h.transform.IsChildOf(transform)).OrderBy(h=>h.distance).FirstOrDefault();if(!hit.collider||hit.point.y>waterLevel-.52f)return false;}
  return true;
 }
 /// <summary>
 /// The cast reaches 0.03 past the step and ignores the boat's own children and any collider
 /// carrying a CharacterController.
 /// </summary>
 bool Blocked(Vector3 delta){return Physics.BoxCastAll(transform.position+Vector3.up*.18f,new Vector3(.57f,.28f,2.15f),delta.normalized,transform.rotation,delta.magnitude+.03f,1<<29,QueryTriggerInteraction.Ignore).Any(h=>!h.transform.IsChildOf(transform)&&!h.collider.GetComponent<CharacterController>());}
 /// <summary>
 /// On bad data the in-memory data stays unchanged and the file is left in place; the cargo is
 /// cleaned of empty entries.
 /// </summary>
 public bool Load(){if(!File.Exists(SavePath))return false;try{SaveData loaded=JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath));if(loaded==null||loaded.version!=1||loaded.owner!="local-player"||!Finite(loaded.position)||!WithinWorld(loaded.position))throw new InvalidDataException("Invalid local boat save");data=loaded;data.cargo ??= new List<Cargo>();data.cargo.RemoveAll(c=>c==null||string.IsNullOrWhiteSpace(c.item)||c.count<=0);
   transform.SetPositionAndRotation(data.position,Quaternion.Euler(0,data.yaw,0));return true;}catch(Exception e){Debug.LogWarning("Boat save retained but could not load: "+e.Message);return false;}}
 static bool Finite(Vector3 v)=>float.IsFinite(v.x)&&float.IsFinite(v.y)&&float.IsFinite(v.z);
 /// <summary>
 /// The data is written to a temp file first, then swapped in, with the old file kept as .previous.
 /// </summary>
 public void Save(){if(string.IsNullOrEmpty(SavePath))return;data.position=transform.position;data.yaw=transform.eulerAngles.y;Directory.CreateDirectory(Path.GetDirectoryName(SavePath));string temp=SavePath+".tmp";File.WriteAllText(temp,JsonUtility.ToJson(data,true));if(File.Exists(SavePath))File.Replace(temp,SavePath,SavePath+".previous");else File.Move(temp,SavePath);}
 /// <summary>
 /// The overflow guard rejects, for example, 10 more onto 2147483640, since that is above
 /// int.MaxValue - 10.
 /// </summary>
 public bool Deposit(string actor,string item,int count){if(actor!=Owner||string.IsNullOrWhiteSpace(item)||count<=0)return false;var found=data.cargo.FirstOrDefault(c=>c.item==item);if(found!=null&&found.count>int.MaxValue-count)return false;if(found==null)data.cargo.Add(new Cargo{item=item,count=count});else found.count+=count;Save();return true;}
 public bool Withdraw(string actor,string item,int count){var found=data.cargo.FirstOrDefault(c=>c.item==item);if(actor!=Owner||found==null||count<=0||found.count<count)return false;found.count-=count;if(found.count==0)data.cargo.Remove(found);Save();return true;}
 void OnApplicationQuit()=>Save(); void OnDestroy(){if(interiorMask)Destroy(interiorMask);if(maskMaterial)Destroy(maskMaterial);}
}
}
