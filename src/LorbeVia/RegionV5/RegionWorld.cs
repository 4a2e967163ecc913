/*
 * Streams detailed terrain around a moving focus point and drives a player-owned two-seat boat and
 * an underwater air meter. RegionWorld divides a 4000-unit square into a 40×40 grid of 100-unit
 * cells, each backed by an additively loaded scene. For each cell it keeps a pixel in a global
 * shader texture, a collision proxy and a distant impostor in step with whether its scene is
 * loaded. A single busy flag keeps refreshes from overlapping: the periodic Update refresh,
 * PrepareAt and warps all wait for it or skip. TravelBoat needs Initialize before Tick, Seat or
 * saving, because that call finds the hulls and oars and sets the save path.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MeldeMex.LorbeVia.RegionV5
{
    public sealed class RegionWorld : MonoBehaviour
    {
        public TundraMapDefinition map;
        public ExplorerController player;
        public Vector3 spawn;
        public Camera referenceCamera;
        public bool split;
        public Transform distantProps;
        public Transform terrainCollision;
        public float loadRadius = 320f;
        public int loadedCount;
        public bool busy;
        public Transform inspectionFocus;
        public bool Ready { get; private set; }
        /// <summary>
        /// Keyed by cell index z*40+x; holds only cells that the most recent refreshes loaded or
        /// adopted.
        /// </summary>
        readonly Dictionary<int, Scene> loaded = new Dictionary<int, Scene>();
        /// <summary>
        /// One pixel per cell, white when the detailed scene is loaded, published to shaders as
        /// _RegionLoadedCells.
        /// </summary>
        Texture2D loadedCells;

        IEnumerator Start()
        {
            // Linear data with point filtering and clamping, so a shader lookup returns one cell's
            // exact flag with no blending into its neighbours.
            loadedCells = new Texture2D(40, 40, TextureFormat.RGBA32, false, true);
            loadedCells.filterMode = FilterMode.Point;
            loadedCells.wrapMode = TextureWrapMode.Clamp;
            // A default Color array is transparent black, so every cell starts marked unloaded.
            loadedCells.SetPixels(new Color[1600]);
            loadedCells.Apply();
            Shader.SetGlobalTexture("_RegionLoadedCells", loadedCells);
            player.enabled = false;
            destination = spawn;
            yield return RefreshAt(spawn);
            // Syncing makes the colliders of the newly loaded spawn chunks visible to physics
            // before the player is placed against them.
            Physics.SyncTransforms(); player.PlaceAt(spawn, 30f);
            referenceCamera = new GameObject("Inactive comparison camera").AddComponent<Camera>(); referenceCamera.enabled = false;
            SetSplit(false); Ready = true;
        }

        /// <summary>
        /// Pixel x is i % 40 and y is i / 40, so cell 845 sets pixel (5, 21). The matching
        /// low-detail collision proxy is switched off while the detailed cell is loaded and on
        /// again after it unloads.
        /// </summary>
        void SetLoaded(int i, bool value)
        {
            loadedCells.SetPixel(i % 40, i / 40, value ? Color.white : Color.black);
            loadedCells.Apply(false);
            Transform region = terrainCollision ? terrainCollision.Find("Cell_" + i) : null;
            if (region) region.gameObject.SetActive(!value);
        }
        void OnDestroy()
        {
            // Rebinding the global to a built-in texture keeps shaders from sampling the texture
            // destroyed on the next line.
            Shader.SetGlobalTexture("_RegionLoadedCells", Texture2D.blackTexture);
            if (loadedCells) Destroy(loadedCells);
        }
        /// <summary>
        /// The argument has no effect. The primary camera always goes back to full screen and stops
        /// drawing layer 30, which carries one of the boat's interior-mask copies.
        /// </summary>
        public void SetSplit(bool ignored)
        {
            split = false;
            if (player && player.cameraTransform) { Camera primary = player.cameraTransform.GetComponent<Camera>(); primary.rect = new Rect(0f, 0f, 1f, 1f); primary.cullingMask &= ~(1 << 30); }
            if (referenceCamera) referenceCamera.enabled = false;
        }
        void Update()
        {
            // Throttles refreshes to one every 0.75 seconds, and none while a refresh or the
            // initial load is running.
            if (!Ready || busy || Time.time < next) return;
            next = Time.time + 0.75f;
            StartCoroutine(RefreshAt(inspectionFocus ? inspectionFocus.position : player.transform.position));
        }
        /// <summary>
        /// Waits for any refresh in progress to finish and then runs a fresh one, so a caller that
        /// yields on this knows that the cells around the point are loaded.
        /// </summary>
        public IEnumerator PrepareAt(Vector3 point)
        {
            while (busy) yield return null;
            yield return RefreshAt(point);
        }
        public void Warp(int index)
        {
            // Requests made while chunks are refreshing or another warp is running are dropped,
            // not queued.
            if (!busy && !warping) StartCoroutine(WarpTo(RegionLayout.Spot(index)));
        }
        IEnumerator WarpTo(Vector3 p)
        {
            warping = true;
            TravelControls controls = FindAnyObjectByType<TravelControls>();
            controls.testInput = true;
            controls.injected = default;
            controls.vehicles.ExitForDeathOrRevive();
            // Chunks at the target load first and physics is synced, so the teleport lands on
            // colliders that already exist, 0.35 units above the spot.
            yield return RefreshAt(p); Physics.SyncTransforms(); controls.Teleport(p + Vector3.up * 0.35f);
            controls.testInput = false;
            warping = false;
        }
        Vector3 destination;
        float next;
        bool warping;
        /// <summary>
        /// The grid origin is at -2000 with 100-unit cells. For p = (150, y, -720), cx =
        /// floor(2150/100) = 21 and cz = floor(1280/100) = 12. The default radius is ceil(320/100)
        /// = 4, which gives a 9×9 block of up to 81 cells.
        /// </summary>
        IEnumerator RefreshAt(Vector3 p)
        {
            busy = true;
            var needed = new HashSet<int>();
            int cx = Mathf.FloorToInt((p.x + 2000f) / 100f), cz = Mathf.FloorToInt((p.z + 2000f) / 100f), radius = Mathf.CeilToInt(loadRadius / 100f);
            // Rings go outward from r = 0, so the focus cell loads first and nearer cells come
            // before farther ones.
            for (int r=0;r<=radius;r++)for(int z=cz-r;z<=cz+r;z++)for(int x=cx-r;x<=cx+r;x++)
                {
                    // The Chebyshev-distance test keeps only cells on ring r, so each cell is
                    // handled once even though every pass scans the whole square. Cells off the
                    // grid are skipped.
                    if (x<0||x>=40||z<0||z>=40||Mathf.Max(Mathf.Abs(x-cx),Mathf.Abs(z-cz))!=r) continue;
                    int i=z*40+x;needed.Add(i);if(loaded.ContainsKey(i)) continue;
                    string path=map.chunkScenes[i];Scene scene=SceneManager.GetSceneByPath(path);
                    // A scene that is already loaded is adopted without another load. Either way,
                    // the handle is fetched again after loading.
                    if(!scene.isLoaded)yield return SceneManager.LoadSceneAsync(path,LoadSceneMode.Additive);
                    scene=SceneManager.GetSceneByPath(path);
                    loaded[i]=scene;SetLoaded(i,true);
                    Transform impostor=distantProps?distantProps.Find("Cell_"+i):null;
                    if(impostor)impostor.gameObject.SetActive(false);
                }
            // Stale indices are collected first because the dictionary cannot be changed while it
            // is being enumerated.
            var remove=new List<int>();foreach(var kv in loaded)if(!needed.Contains(kv.Key))remove.Add(kv.Key);
            foreach(int i in remove){
                SetLoaded(i,false);Transform impostor=distantProps?distantProps.Find("Cell_"+i):null;if(impostor)impostor.gameObject.SetActive(true);
                // Unloads run one after another, and each cell's proxy and impostor come back
                // before its scene goes.
                if(loaded[i].isLoaded)yield return SceneManager.UnloadSceneAsync(loaded[i]);loaded.Remove(i);
            }loadedCount=loaded.Count;busy=false;
        }
        void OnGUI()
        {
            if(!Ready)GUI.Box(new Rect(Screen.width/2-190,20,380,32),"Loading Saltrock regional detail...");
        }
    }

    public sealed class TravelBoat : MonoBehaviour
    {
        public const int PartySize = 5, RaidSize = 10, SkiffCapacity = 2, DrakkarCapacity = 10;
        public Transform hull, referenceHull;
        public float waterLevel, speed, soloMultiplier = 2.5f, crewMultiplier = 3.5f, acceleration = 2.4f;
        public string Owner => data.owner;
        /// <summary>
        /// Names of the pilot and the single guest; null means the seat is empty.
        /// </summary>
        string pilot, second;
        /// <summary>
        /// phase drives the rowing cycle, saveAge counts seconds since the last autosave, and rest
        /// is the hull's base rotation.
        /// </summary>
        float phase, saveAge; Quaternion rest;
        /// <summary>
        /// Records each oar's original local pose, its station number from the name, and its side,
        /// -1 for left and +1 for right.
        /// </summary>
        readonly List<Oar> oars = new List<Oar>(); class Oar
        {
            public Transform t, grip; public Quaternion rotation; public Vector3 position; public int station, side;
        }
        public bool Piloted => pilot != null;
        public bool Crewed => second != null;
        public string Pilot => pilot;
        public string Second => second;
        [System.Serializable] public class Cargo { public string item; public int count; }
        [System.Serializable] public class SaveData
        {
            public int version = 1; public string owner = "local-player", boatId = "owned-skiff";
            public Vector3 position; public float yaw; public List<Cargo> cargo = new List<Cargo>();
        }
        public IReadOnlyList<Cargo> Contents => data.cargo;
        public string SavePath { get; set; }
        public SaveData data = new SaveData();
        /// <summary>
        /// Oars must be named Oar_&lt;station&gt;_&lt;side&gt;, so "Oar_1_L" gives station 1 and
        /// side -1. A non-numeric station makes int.Parse throw. Oars are reparented to their hull
        /// root with their world pose kept, so the stored local pose is relative to that root.
        /// </summary>
        public void Initialize(Transform main, Transform reference, float level)
        {
            hull=main; referenceHull=reference; waterLevel=level; rest=Quaternion.identity;
            foreach (Transform root in new[] { hull, referenceHull })
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                    if (t.name.StartsWith("Oar_") && t.name.Split('_').Length == 3)
                    {
                        t.SetParent(root, true);
                        oars.Add(new Oar { t=t, grip=t.Find("Grip"), rotation=t.localRotation, position=t.localPosition, station=int.Parse(t.name.Split('_')[1]), side=t.name.EndsWith("L")?-1:1 });
                    }
            SavePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, "../AssetsRaw/SaltrockRegion/v05/LocalSave/owned-skiff.json"));
            BuildInteriorMask();
        }
        Mesh interiorMask;
        Material maskMaterial;
        /// <summary>
        /// Builds a flat mask at the hull's waterline. Every hull vertex is moved into boat space,
        /// and each triangle edge that strictly crosses y = 0.035 adds its crossing point. An edge
        /// from y = 0 to y = 0.07 crosses at t = 0.5, its midpoint.
        /// </summary>
        void BuildInteriorMask()
        {
            MeshFilter filter = Find(hull, "Hull").GetComponent<MeshFilter>();
            Mesh source = filter.sharedMesh;
            var points = source.vertices.Select(p => transform.InverseTransformPoint(filter.transform.TransformPoint(p))).ToArray();
            int[] tri = source.triangles;
            var cuts = new List<Vector2>();
            for (int i=0;i<tri.Length;i+=3)for(int k=0;k<3;k++)
            {
                Vector3 a=points[tri[i+k]],b=points[tri[i+(k+1)%3]];
                if((a.y-.035f)*(b.y-.035f)>=0f)continue;
                Vector3 p=Vector3.Lerp(a,b,(.035f-a.y)/(b.y-a.y));cuts.Add(new Vector2(p.x,p.z));
            }
            cuts=cuts.Distinct().OrderBy(p=>p.x).ThenBy(p=>p.y).ToList();
            // The waterline cut points are wrapped in a convex hull, shrunk a little
            // and fan-triangulated.
            float Cross(Vector2 a,Vector2 b,Vector2 y)=>(b.x-a.x)*(y.y-a.y)-(b.y-a.y)*(y.x-a.x);
            // With fewer than three distinct crossings, no mask is built and nothing is created.
            if(cuts.Count<3)return;
            // Monotone-chain lower hull over points sorted by x then y. Points that do not make a
            // strict left turn are removed, which also drops collinear ones.
            var lower=new List<Vector2>();foreach(var p in cuts){while(lower.Count>=2&&Cross(lower[lower.Count-2],lower[lower.Count-1],p)<=0)lower.RemoveAt(lower.Count-1);lower.Add(p);}
            int lowerLength=lower.Count;
            // The upper hull goes into the same list, and the lowerLength guard keeps these pops
            // from eating into the finished lower chain.
            for(int i=cuts.Count-2;i>=0;i--){var p=cuts[i];while(lower.Count>lowerLength&&Cross(lower[lower.Count-2],lower[lower.Count-1],p)<=0)lower.RemoveAt(lower.Count-1);lower.Add(p);}
            // The last point repeats the first and is removed. The centre is the mean of the hull
            // vertices, not the area centroid.
            lower.RemoveAt(lower.Count-1);Vector2 center=lower.Aggregate(Vector2.zero,(a,b)=>a+b)/lower.Count;
            // Shrinks the outline to 92% across x and 96% along z, so the mask stays inside the
            // planking.
            Vector3[] v=lower.Select(p=>center+Vector2.Scale(p-center,new Vector2(.92f,.96f))).Select(p=>new Vector3(p.x,.035f,p.y)).ToArray();
            // Fans from vertex 0, listing the indices in the reverse of the hull order.
            var triangles=new List<int>();for(int i=1;i<v.Length-1;i++){triangles.Add(0);triangles.Add(i+1);triangles.Add(i);}
            interiorMask=new Mesh{name="Hull waterline interior"};interiorMask.vertices=v;interiorMask.triangles=triangles.ToArray();interiorMask.RecalculateBounds();
            maskMaterial=new Material(Shader.Find("Runeward/Travel/SkiffInteriorMask"));
            // Two identical copies, on layers 29 and 30, share one mesh and one material. These
            // are destroyed in OnDestroy, while the child objects go with the boat.
            foreach (int layer in new[] { 29, 30 })
            {
                var m=new GameObject("Dry skiff interior") { layer=layer };
                m.transform.SetParent(transform,false);
                m.AddComponent<MeshFilter>().sharedMesh=interiorMask;
                var renderer=m.AddComponent<MeshRenderer>();
                renderer.sharedMaterial=maskMaterial;
                renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows=false;
            }
        }

        /// <summary>
        /// The owner always passes. Anyone else needs the owner in the same party or the same raid,
        /// so with owner "A" and actor "B" a party {A, B} passes and a party {B} fails. A blank
        /// actor never passes.
        /// </summary>
        public static bool MayBoard(string owner, string actor, ICollection<string> party, ICollection<string> raid)
        {
            return !string.IsNullOrWhiteSpace(actor)
                && (actor == owner || (party != null && party.Contains(owner) && party.Contains(actor))
                    || (raid != null && raid.Contains(owner) && raid.Contains(actor)));
        }
        /// <summary>
        /// Checks run in order: permission, already seated, owner takes the pilot seat, guest only
        /// while the owner pilots, one guest seat. reason stays empty on success.
        /// </summary>
        public bool TryBoard(string actor, ICollection<string> party, ICollection<string> raid, out string reason)
        {
            reason = "";
            if (!MayBoard(Owner, actor, party, raid)) { reason = "Only your party or raid can board."; return false; }
            if (actor==pilot || actor==second) { reason="Already aboard."; return false; }
            if (actor==Owner) { if (pilot!=null) { reason="Pilot seat occupied."; return false; } pilot=actor; return true; }
            if (pilot!=Owner) { reason="The owner must be aboard to pilot."; return false; }
            if (second!=null) { reason="The skiff has two seats and is full."; return false; }
            second=actor; return true;
        }
        public void Leave(string actor)
        {
            // When the pilot leaves, the guest is cleared too and the boat stops. Every call
            // saves, even for someone not aboard.
            if (actor==pilot) { pilot=null; second=null; speed=0; }
            else if (actor==second) second=null;
            Save();
        }
        public Transform Seat(bool guest=false,bool reference=false) => Find(reference?referenceHull:hull, guest?"RowSeat0":"RowSeat1");
        /// <summary>
        /// Accepts a child named "Grip" or starting with "Grip.", and returns null when the oar is
        /// absent.
        /// </summary>
        public Transform Grip(int station,bool left,bool reference=false) { Transform oar=Find(reference?referenceHull:hull,$"Oar_{station}_{(left?"L":"R")}"); return oar==null?null:oar.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name=="Grip"||t.name.StartsWith("Grip.")); }
        /// <summary>
        /// The search includes the parent itself and inactive children, and returns the first name
        /// match.
        /// </summary>
        static Transform Find(Transform parent,string name)=>parent.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name==name);

        /// <summary>
        /// Turning is capped at 75°/s. With input.y = 1, swimSpeed 4 and a guest aboard, the target
        /// speed is 14; speed moves toward it at 2.4 per second, taking about 5.8 seconds from
        /// rest. Reverse is cut to 35%, so solo full reverse gives -10 × 0.35 = -3.5.
        /// </summary>
        public void Tick(Vector2 input,float heading,float swimSpeed,float dt)
        {
            if (Piloted) transform.rotation=Quaternion.RotateTowards(transform.rotation,Quaternion.Euler(0,heading,0),75f*dt);
            float target=Piloted?input.y*swimSpeed*(Crewed?crewMultiplier:soloMultiplier):0;
            if(target<0)target*=.35f;
            speed=Mathf.MoveTowards(speed,target,acceleration*dt);
            Vector3 step=transform.forward*(speed*dt);
            // A step onto shallow ground or into an obstacle is refused and speed drops to zero
            // instead of sliding.
            if(step.sqrMagnitude>0f){Vector3 next=transform.position+step;if(Navigable(next,transform.rotation)&&!Blocked(step))transform.position=next;else speed=0;}
            phase+=Mathf.Abs(speed)*dt*.8f;
            // Full rowing amplitude is reached at speed 1.4. The station-1 oars work whenever the
            // boat is piloted, and the others only with a guest aboard.
            float gait=Mathf.Clamp01(Mathf.Abs(speed)/1.4f);
            foreach (Oar o in oars)
            {
                // Oars rest stowed along the side until their rower is aboard.
                if(!Piloted||(o.station!=1&&!Crewed)){o.t.localPosition=new Vector3(o.side*.3f,.42f,o.station==0?-.45f:.6f);o.t.localRotation=Quaternion.Euler(0,o.side*88,0)*o.rotation;continue;}
                o.t.localPosition=o.position;
                // Sweep swings ±30°, while lift happens only during the half of the cycle where
                // the cosine is positive, up to 13°.
                float sweep=Mathf.Sin(phase)*30f*gait,lift=Mathf.Max(0,Mathf.Cos(phase))*13f*gait;
                o.t.localRotation=Quaternion.Euler(0,o.side*sweep,o.side*lift)*o.rotation;
            }
            float bob=Mathf.Sin(Time.time*1.4f)*.65f;
            // Both hulls heave ±0.022 and roll up to 0.65°, pitching at 35% of the roll; the root
            // itself is pinned to the water level below.
            foreach (Transform h in new[] { hull, referenceHull }) { h.localPosition=Vector3.up*(Mathf.Sin(Time.time*1.15f)*.022f); h.localRotation=rest*Quaternion.Euler(bob*.35f,0,bob); }
            transform.position=new Vector3(transform.position.x,waterLevel,transform.position.z);
            // Autosaves once accumulated time passes three seconds.
            saveAge+=dt; if(saveAge>3f){saveAge=0;Save();}
        }
        /// <summary>
        /// Keeps a 10-unit margin inside the ±2000 span of the streamed grid.
        /// </summary>
        public static bool WithinWorld(Vector3 p) => p.x>=-1990 && p.z>=-1990 && p.x<=1990 && p.z<=1990;
        // The centre, both ends and both sides of the hull must each find ground
        // well below the water plane.
        public bool Navigable(Vector3 position, Quaternion rotation)
        {
            if (!WithinWorld(position)) return false;
            foreach (Vector3 local in new[] { Vector3.zero, Vector3.forward*2.25f, -Vector3.forward*2.25f, Vector3.right*0.55f, -Vector3.right*0.55f })
            {
                RaycastHit[] all = Physics.RaycastAll(position + rotation*local + Vector3.up*4f, Vector3.down, 1000f, 1 << 29, QueryTriggerInteraction.Ignore);
                RaycastHit ground = all.Where(h => !h.transform.IsChildOf(transform)).OrderBy(h => h.distance).FirstOrDefault();
                // A probe with no hit fails, as does ground less than 0.52 below the water. With
                // waterLevel 0, ground at -0.4 blocks and ground at -0.6 passes.
                if (!ground.collider || ground.point.y > waterLevel - 0.52f) return false;
            }
            return true;
        }
        bool Blocked(Vector3 delta)
        {
            // Ignore the boat's own colliders and characters.
            RaycastHit[] hits=Physics.BoxCastAll(transform.position+Vector3.up*.18f,new Vector3(.57f,.28f,2.15f),delta.normalized,transform.rotation,delta.magnitude+.03f,1<<29,QueryTriggerInteraction.Ignore);
            return hits.Any(h=>!h.transform.IsChildOf(transform) && !h.collider.GetComponent<CharacterController>());
        }

        /// <summary>
        /// Accepts only version 1 files for "local-player" with a finite position inside the world,
        /// and drops cargo entries that are null, unnamed or non-positive. On any failure, current
        /// data stays and the file on disk is left in place.
        /// </summary>
        public bool Load()
        {
            if (!System.IO.File.Exists(SavePath)) return false;
            try { SaveData parsed=JsonUtility.FromJson<SaveData>(System.IO.File.ReadAllText(SavePath)); if(parsed==null||parsed.version!=1||parsed.owner!="local-player"||!Finite(parsed.position)||!WithinWorld(parsed.position))throw new System.IO.InvalidDataException("Invalid local boat save"); data=parsed; data.cargo??=new List<Cargo>(); data.cargo.RemoveAll(c=>c==null||string.IsNullOrWhiteSpace(c.item)||c.count<=0);
                transform.SetPositionAndRotation(data.position,Quaternion.Euler(0,data.yaw,0)); return true; }
            catch (System.Exception ex) { Debug.LogWarning("Boat save retained but could not load: "+ex.Message); return false; }
        }
        static bool Finite(Vector3 v)=>float.IsFinite(v.x)&&float.IsFinite(v.y)&&float.IsFinite(v.z);
        public void Save()
        {
            // Does nothing until Initialize has set a path.
            if (string.IsNullOrEmpty(SavePath)) return;
            data.position=transform.position; data.yaw=transform.eulerAngles.y;
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(SavePath));
            // The full JSON goes to a temporary file first. It then replaces the save, keeping the
            // old one as .previous, or is moved into place on the first save, so an interrupted
            // write leaves the old file whole.
            string temporary=SavePath+".tmp";System.IO.File.WriteAllText(temporary,JsonUtility.ToJson(data,true));
            if(System.IO.File.Exists(SavePath))System.IO.File.Replace(temporary,SavePath,SavePath+".previous");else System.IO.File.Move(temporary,SavePath);
        }
        public bool Deposit(string actor,string item,int count)
        {
            if(actor!=Owner||string.IsNullOrWhiteSpace(item)||count<=0)return false;
            // Rejects deposits that would overflow; a stack of 2147483000 cannot take 1000 more.
            Cargo stack=data.cargo.FirstOrDefault(c=>c.item==item);if(stack!=null&&stack.count>int.MaxValue-count)return false;
            if(stack==null)data.cargo.Add(new Cargo{item=item,count=count});else stack.count+=count;Save();return true;
        }
        public bool Withdraw(string actor,string item,int count)
        {
            Cargo stack=data.cargo.FirstOrDefault(c=>c.item==item);if(actor!=Owner||stack==null||count<=0||stack.count<count)return false;
            // A stack that reaches zero is removed, so no empty entries are saved.
            stack.count-=count;if(stack.count==0)data.cargo.Remove(stack);Save();return true;
        }
        void OnApplicationQuit() { Save(); }
        void OnDestroy()
        {
            if(interiorMask)Destroy(interiorMask);
            if(maskMaterial)Destroy(maskMaterial);
        }
    }
    public sealed class TravelBreath : MonoBehaviour
    {
        /// <summary>
        /// Air drains one unit per second underwater and refills at 15 per second above. Each 2
        /// seconds spent at zero air costs 10% of max health.
        /// </summary>
        public float capacity=60, remaining=60, refillPerSecond=15, damageInterval=2, damageFraction=.1f;
        public int damageTicks;
        TravelControls owner; float damageClock;
        public bool IsDrowning=>remaining<=0&&owner&&owner.submerged&&!owner.dead;
        /// <summary>
        /// The 0.1 floor avoids dividing by zero when capacity is zero.
        /// </summary>
        public float Fraction=>Mathf.Clamp01(remaining/Mathf.Max(.1f,capacity));
        public void Initialize(TravelControls controls){owner=controls;ResetAir();}
        public void ResetAir(){remaining=capacity;damageClock=0;}
        /// <summary>
        /// With 0.5 air left and dt = 1, half the frame uses up air and 0.5 goes onto the damage
        /// clock. Surfacing clears the clock but refills gradually.
        /// </summary>
        public void Tick(bool underwater,float dt)
        {
            if(!owner||owner.dead||dt<=0)return;
            if(!underwater){remaining=Mathf.Min(capacity,remaining+refillPerSecond*dt);damageClock=0;return;}
            float consumed=Mathf.Min(remaining,dt);remaining-=consumed;float drowning=dt-consumed;
            if(remaining>0)return;damageClock+=drowning;
            // The loop applies several ticks after a long frame. With max health 100, health 35
            // becomes 25, clamped at zero, and the owner dies once health reaches zero.
            while(damageClock>=damageInterval&&!owner.dead){damageClock-=damageInterval;var p=owner.world.player
            ;p.ApplyServerVitals(Mathf.Max(0,p.Health-p.MaxHealth*damageFraction),p.Mana,p.Level,p.MaxHealth);damageTicks++;if(p.Health<=0)owner.Die();}
        }
    }
}
