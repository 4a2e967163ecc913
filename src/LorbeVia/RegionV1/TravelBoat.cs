/*
 * Moves an owned two-seat rowing skiff across water, animates its oars and hull, and keeps its
 * position, heading and cargo in a local JSON save. Initialize must run first: it binds the hull
 * and reference-hull models, gathers their oars, sets the save path and builds a waterline mask
 * mesh. Boarding puts the owner in the pilot seat and only then fills a second seat. Tick reads
 * both seats to set target speed and oar poses, checks each move with raycasts and a box cast on
 * layer 29, and autosaves. Load, Save, Deposit and Withdraw share one SaveData instance.
 */
using System.Collections.Generic; using System.IO; using UnityEngine;
namespace MeldeMex.LorbeVia.RegionV1 {
public sealed class TravelBoat:MonoBehaviour{
 /// <summary>
 /// In Tick, the multipliers scale swimSpeed: soloMultiplier with the pilot alone, crewMultiplier
 /// with a second rower; acceleration is the speed change per second. The SaveData defaults match
 /// what Load requires (version 1, owner "local-player").
 /// </summary>
 public const int PartySize=5,RaidSize=10,SkiffCapacity=2,DrakkarCapacity=10; public float soloMultiplier=2.5f,crewMultiplier=3.5f,acceleration=2.4f; [System.Serializable] public class Cargo{public string item;public int count;} [System.Serializable] public class SaveData{public int version=1;public string owner="local-player";public string boatId="owned-skiff";public Vector3 position;public float yaw;public List<Cargo>cargo=new List<Cargo>();}
 public Transform hull,referenceHull;public float waterLevel;public float speed;public string Owner=>data.owner;public bool Piloted=>pilot!=null;public bool Crewed=>second!=null;public string Pilot=>pilot;public string Second=>second;public IReadOnlyList<Cargo>Contents=>data.cargo;public string SavePath{get;set;}
 public SaveData data=new SaveData();
 /// <summary>
 /// pilot and second hold the actor names in the two seats; phase drives the oar stroke and saveAge
 /// counts seconds since the last autosave.
 /// </summary>
 string pilot,second;float phase,saveAge;readonly List<Oar>oars=new List<Oar>();Quaternion rest;Mesh interiorMask;Material maskMaterial;
 class Oar{public Transform t,grip;public Quaternion rotation;public Vector3 position;public int station;public int side;}
 /// <summary>
 /// Children of either model named "Oar_&lt;station&gt;_&lt;x&gt;" (exactly three
 /// underscore-separated parts) are reparented directly under their model, keeping their world
 /// pose, and their local pose is stored as the rest pose Tick animates from. The station is parsed
 /// from the middle part, so a non-numeric middle part throws; a name ending in L gives side -1,
 /// otherwise +1.
 /// </summary>
 public void Initialize(Transform main,Transform reference,float level){hull=main;referenceHull=reference;waterLevel=level;rest=Quaternion.identity;foreach(var model in new[]{hull,referenceHull})foreach(Transform t in model.GetComponentsInChildren<Transform>(true))if(t.name.StartsWith("Oar_")&&t.name.Split('_').Length==3){t.SetParent(model,true);oars.Add(new Oar{t=t,grip=t.Find("Grip"),rotation=t.localRotation,position=t.localPosition,station=int.Parse(t.name.Split('_')[1]),side=t.name.EndsWith("L")?-1:1});}SavePath=Path.GetFullPath(Path.Combine(Application.dataPath,"../AssetsRaw/SaltrockRegion/v01/LocalSave/owned-skiff.json"));BuildInteriorMask();}
 // Hull cross-section at the waterline, drawn with a mask material so the skiff interior stays dry.
 void BuildInteriorMask(){
  // Vertices are moved from the Hull mesh's own space into this boat root's local space, so the
  // 0.035 cut height below is measured in root space.
  var filter=Find(hull,"Hull").GetComponent<MeshFilter>();var source=filter.sharedMesh;var vertices=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(source.vertices,p=>transform.InverseTransformPoint(filter.transform.TransformPoint(p))));var triangles=source.triangles;var points=new List<Vector2>();
  // An edge is cut only when its ends lie strictly on opposite sides of y = 0.035; e.g. a.y = 0
  // and b.y = 0.07 give t = 0.5, the edge midpoint, kept as an (x, z) point.
  for(int i=0;i<triangles.Length;i+=3)for(int edge=0;edge<3;edge++){var a=vertices[triangles[i+edge]];var b=vertices[triangles[i+(edge+1)%3]];if((a.y-0.035f)*(b.y-0.035f)>=0){continue;}var p=Vector3.Lerp(a,b,(0.035f-a.y)/(b.y-a.y));points.Add(new Vector2(p.x,p.z));}
  // Points are deduplicated and sorted by x then z, then wrapped by a monotone-chain convex hull
  // whose lower and upper passes pop any point that is not a strict left turn, so collinear points
  // drop out; the last point repeats the first and is removed. With fewer than three crossings no
  // mask is built.
  points=System.Linq.Enumerable.ToList(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Distinct(points),p=>p.x),p=>p.y));float Cross(Vector2 a,Vector2 b,Vector2 c)=>(b.x-a.x)*(c.y-a.y)-(b.y-a.y)*(c.x-a.x);if(points.Count<3){return;}var hullPoints=new List<Vector2>();foreach(var p in points){while(hullPoints.Count>=2&&Cross(hullPoints[hullPoints.Count-2],hullPoints[hullPoints.Count-1],p)<=0){hullPoints.RemoveAt(hullPoints.Count-1);}hullPoints.Add(p);}int lower=hullPoints.Count;for(int i=points.Count-2;i>=0;i--){var p=points[i];while(hullPoints.Count>lower&&Cross(hullPoints[hullPoints.Count-2],hullPoints[hullPoints.Count-1],p)<=0){hullPoints.RemoveAt(hullPoints.Count-1);}hullPoints.Add(p);}hullPoints.RemoveAt(hullPoints.Count-1);
  // The centre is the plain average of the hull vertices, not an area centroid.
  var center=System.Linq.Enumerable.Aggregate(hullPoints,Vector2.zero,(a,b)=>a+b)/hullPoints.Count;
  // Each vertex is pulled toward the centre to 92% in x and 96% in z (a point 1.0 out in x ends
  // 0.92 out), then set back at height 0.035. The convex polygon is fan-triangulated from vertex
  // 0, with each triangle listing its vertices in reverse of hull order.
  var m=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Select(hullPoints,p=>center+Vector2.Scale(p-center,new Vector2(0.92f,0.96f))),p=>new Vector3(p.x,0.035f,p.y)));var indices=new List<int>();for(int i=1;i<m.Length-1;i++){indices.Add(0);indices.Add(i+1);indices.Add(i);}
  interiorMask=new Mesh{name="Hull waterline interior",vertices=m,triangles=indices.ToArray()};interiorMask.RecalculateBounds();
  maskMaterial=new Material(Shader.Find("Runeward/Travel/SkiffInteriorMask"));
  // One plug object is made per layer, 29 and 30; both share the mesh and material and neither
  // casts nor receives shadows.
  foreach(int layer in new[]{29,30}){var plug=new GameObject("Dry skiff interior"){layer=layer};plug.transform.SetParent(transform,false);plug.AddComponent<MeshFilter>().sharedMesh=interiorMask;var r=plug.AddComponent<MeshRenderer>();r.sharedMaterial=maskMaterial;r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;r.receiveShadows=false;}
 }
 /// <summary>
 /// The owner may board, or a non-blank actor who shares the party or the raid collection with the
 /// owner; a null collection counts as no group.
 /// </summary>
 public static bool MayBoard(string owner,string actor,ICollection<string>party,ICollection<string>raid)=>!string.IsNullOrWhiteSpace(actor)&&(actor==owner||(party!=null&&party.Contains(owner)&&party.Contains(actor))||(raid!=null&&raid.Contains(owner)&&raid.Contains(actor)));
 /// <summary>
 /// Checks run in a fixed order and the first failure sets reason: group rule, already seated, then
 /// the owner takes the pilot seat. Anyone else gets the second seat only while the owner pilots
 /// and that seat is empty.
 /// </summary>
 public bool TryBoard(string actor,ICollection<string>party,ICollection<string>raid,out string reason){reason="";if(!MayBoard(Owner,actor,party,raid)){reason="Only your party or raid can board.";return false;}if(actor==pilot||actor==second){reason="Already aboard.";return false;}if(actor==Owner){if(pilot!=null){reason="Pilot seat occupied.";return false;}pilot=actor;return true;}if(pilot!=Owner){reason="The owner must be aboard to pilot.";return false;}if(second!=null){reason="The skiff has two seats and is full.";return false;}second=actor;return true;}
 /// <summary>
 /// When the pilot leaves, the second rower is also unseated and the boat stops; every call saves,
 /// even if actor held no seat.
 /// </summary>
 public void Leave(string actor){if(actor==pilot){pilot=null;second=null;speed=0;}else if(actor==second){second=null;}Save();}
 /// <summary>
 /// A guest gets RowSeat0 and the pilot RowSeat1, on either the live hull or the reference hull.
 /// </summary>
 public Transform Seat(bool guest=false,bool reference=false)=>Find(reference?referenceHull:hull,guest?"RowSeat0":"RowSeat1");
 /// <summary>
 /// Returns the first transform under the named oar, the oar itself included, named "Grip" or
 /// starting with "Grip."; returns null when no such oar exists.
 /// </summary>
 public Transform Grip(int station,bool left,bool reference=false)=>Find(reference?referenceHull:hull,$"Oar_{station}_{(left?"L":"R")}") is { } oar?System.Linq.Enumerable.FirstOrDefault(oar.GetComponentsInChildren<Transform>(true),t=>t.name=="Grip"||t.name.StartsWith("Grip.")):null;
 /// <summary>
 /// Searches the parent and all descendants, inactive ones included, and returns the first name
 /// match or null.
 /// </summary>
 static Transform Find(Transform parent,string name)=>System.Linq.Enumerable.FirstOrDefault(parent.GetComponentsInChildren<Transform>(true),t=>t.name==name);
 public void Tick(Vector2 input,float heading,float swimSpeed,float dt){
  // Turns toward the heading by at most 75 degrees per second.
  if(Piloted){transform.rotation=Quaternion.RotateTowards(transform.rotation,Quaternion.Euler(0,heading,0),75*dt);}
  // Example: input.y 1 and swimSpeed 2 with the pilot alone give a target of 5; input.y -1 gives
  // -5, cut to -1.75 because reverse runs at 35%. An unpiloted boat coasts to zero.
  float target=Piloted?input.y*swimSpeed*(Crewed?crewMultiplier:soloMultiplier):0f;if(target<0){target*=.35f;}
  // At acceleration 2.4, reaching 5 from rest takes about 2.1 seconds.
  speed=Mathf.MoveTowards(speed,target,acceleration*dt);
  var delta=transform.forward*(speed*dt);
  // A move that fails the navigable check or hits an obstacle is dropped and the boat stops dead
  // rather than sliding.
  if(delta.sqrMagnitude>0){var candidate=transform.position+delta;if(Navigable(candidate,transform.rotation)&&!Blocked(delta)){transform.position=candidate;}else{speed=0;}}
  // Stroke strength grows linearly with speed and reaches its full value of 1 at 1.4 units per
  // second.
  phase+=Mathf.Abs(speed)*dt*.8f;float stroke=Mathf.Clamp01(Mathf.Abs(speed)/1.4f);
  foreach(var o in oars){
   // Oar pairs rest when nobody pilots. Pairs other than station 1 also rest unless a second rower
   // is aboard, so a solo pilot rows only station 1.
   if(!Piloted||(o.station!=1&&!Crewed)){
    // Empty pair: lift clearly above the waterline on either side of the hull rather than skimming it.
    o.t.localPosition=new Vector3(o.side*.30f,.42f,o.station==0?-.45f:.60f);
    o.t.localRotation=Quaternion.Euler(0,o.side*88f,0)*o.rotation;
   }else{
    o.t.localPosition=o.position;
    // Rowing arc: a sweep back and forth, lifted during half of the stroke.
    float sweep=Mathf.Sin(phase)*30*stroke,lift=Mathf.Max(0,Mathf.Cos(phase))*13*stroke;
    o.t.localRotation=Quaternion.Euler(0,o.side*sweep,o.side*lift)*o.rotation;
   }
  }
  // Bob and sway go on both models' local transforms around the rest rotation, while the root's
  // height is pinned to waterLevel every tick.
  float sway=Mathf.Sin(Time.time*1.4f)*.65f;foreach(var model in new[]{hull,referenceHull}){model.localPosition=Vector3.up*(Mathf.Sin(Time.time*1.15f)*.022f);model.localRotation=rest*Quaternion.Euler(sway*.35f,0,sway);}transform.position=new Vector3(transform.position.x,waterLevel,transform.position.z);
  // Autosaves once more than three seconds of dt have built up.
  saveAge+=dt;if(saveAge>3){saveAge=0;Save();}
 }
 /// <summary>
 /// The world is a square of ±1990 on x and z; y is ignored.
 /// </summary>
 public static bool WithinWorld(Vector3 p)=>p.x>=-1990&&p.z>=-1990&&p.x<=1990&&p.z<=1990;
 public bool Navigable(Vector3 position,Quaternion rotation){
  if(!WithinWorld(position)){return false;}
  // The samples are the centre, bow and stern 2.25 ahead and behind, and the two sides 0.55 out,
  // all rotated by the candidate heading.
  var samples=new[]{Vector3.zero,new Vector3(0,0,2.25f),new Vector3(0,0,-2.25f),new Vector3(.55f,0,0),new Vector3(-.55f,0,0)};
  foreach(var sample in samples){
   // Each ray starts 4 above its sample and reaches 1000 down, on layer 29 only.
   var p=position+rotation*sample+Vector3.up*4;var hits=Physics.RaycastAll(p,Vector3.down,1000,1<<29,QueryTriggerInteraction.Ignore);
   // Every sample point needs ground on layer 29 well below the waterline.
   var hit=System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(hits,h=>!h.transform.IsChildOf(transform)),h=>h.distance));if(!hit.collider||hit.point.y>waterLevel-.52f){return false;}
  }
  return true;
 }
 /// <summary>
 /// The box is 1.14 wide, 0.56 tall and 4.3 long, raised 0.18, and is swept along delta slightly
 /// past the move distance; the boat's own colliders and character controllers do not block it.
 /// </summary>
 bool Blocked(Vector3 delta)=>System.Linq.Enumerable.Any(Physics.BoxCastAll(transform.position+Vector3.up*.18f,new Vector3(.57f,.28f,2.15f),delta.normalized,transform.rotation,delta.magnitude+.03f,1<<29,QueryTriggerInteraction.Ignore),h=>!h.transform.IsChildOf(transform)&&!h.collider.GetComponent<CharacterController>());
 /// <summary>
 /// A save failing the version, owner, finite-position or world-bound checks is rejected, logged as
 /// a warning and left on disk, and false is returned. An accepted save loses null, unnamed or
 /// non-positive cargo entries before its pose is applied.
 /// </summary>
 public bool Load(){if(!File.Exists(SavePath)){return false;}try{var text=File.ReadAllText(SavePath);var loaded=JsonUtility.FromJson<SaveData>(text);if(loaded==null||loaded.version!=1||loaded.owner!="local-player"||!Finite(loaded.position)||!WithinWorld(loaded.position)){throw new InvalidDataException("Invalid local boat save");}data=loaded;data.cargo??=new List<Cargo>();data.cargo.RemoveAll(c=>c==null||string.IsNullOrWhiteSpace(c.item)||c.count<=0);transform.SetPositionAndRotation(data.position,Quaternion.Euler(0,data.yaw,0));return true;}catch(System.Exception e){Debug.LogWarning("Boat save retained but could not load: "+e.Message);return false;}}
 static bool Finite(Vector3 v)=>float.IsFinite(v.x)&&float.IsFinite(v.y)&&float.IsFinite(v.z);
 /// <summary>
 /// Writes to a .tmp file first and then swaps it in, keeping any existing save as .previous;
 /// nothing is written without a save path.
 /// </summary>
 public void Save(){ if(string.IsNullOrEmpty(SavePath)){return;}data.position=transform.position;data.yaw=transform.eulerAngles.y;Directory.CreateDirectory(Path.GetDirectoryName(SavePath));var temp=SavePath+".tmp";File.WriteAllText(temp,JsonUtility.ToJson(data,true));if(File.Exists(SavePath)){File.Replace(temp,SavePath,SavePath+".previous");}else{File.Move(temp,SavePath);} }
 /// <summary>
 /// Only the owner may deposit, and matching stacks merge. A sum past int.MaxValue is refused:
 /// 2,147,483,600 plus 100 exceeds MaxValue - 100, so false is returned with no change.
 /// </summary>
 public bool Deposit(string actor,string item,int count){if(actor!=Owner||string.IsNullOrWhiteSpace(item)||count<=0){return false;}var existing=System.Linq.Enumerable.FirstOrDefault(data.cargo,c=>c.item==item);if(existing!=null&&existing.count>int.MaxValue-count){return false;}if(existing==null){data.cargo.Add(new Cargo{item=item,count=count});}else{existing.count+=count;}Save();return true;}
 /// <summary>
 /// A withdrawal needs the owner and enough of the item; a stack that reaches zero is removed from
 /// the list.
 /// </summary>
 public bool Withdraw(string actor,string item,int count){var existing=System.Linq.Enumerable.FirstOrDefault(data.cargo,c=>c.item==item);if(actor!=Owner||existing==null||count<=0||existing.count<count){return false;}existing.count-=count;if(existing.count==0){data.cargo.Remove(existing);}Save();return true;}
 void OnApplicationQuit()=>Save();
 /// <summary>
 /// Frees the mesh and material built in BuildInteriorMask.
 /// </summary>
 void OnDestroy(){if(interiorMask){Object.Destroy(interiorMask);}if(maskMaterial){Object.Destroy(maskMaterial);}} }
}
