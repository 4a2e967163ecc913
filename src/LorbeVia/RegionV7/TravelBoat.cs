/*
 * Simulates a small rowed boat in Unity: who may board and sit where, hull motion with swept
 * collisions and depth checks, impact damage, oar and bobbing animation, JSON persistence and an
 * owner-only cargo list. Initialize must run first; it binds the hull transforms, collects the
 * oars, sets the save path and builds the waterline mask. Each frame Tick moves the hull locally,
 * then animates it and autosaves. After ApplyShared, the boat mirrors a realm snapshot instead:
 * local motion and saving stop and the hull is tilted to the wave surface. The unattended timer
 * links boarding, drift and anchoring, since an empty boat coasts for up to three seconds before
 * it anchors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Log = UnityEngine.Debug;
using UnityEngine;
using UnityEngine.Rendering;

namespace MeldeMex.LorbeVia.RegionV7 {
public sealed class TravelBoat : MonoBehaviour {
    [Serializable] public class Cargo { public string item; public int count; }
    [Serializable] public class SaveData {
        public Vector3 position;
        public float yaw;
        public int version = 1;
        public float hullHealth = MaximumHullHealth;
        public string owner = "local-player", boatId = "owned-skiff";
        public List<Cargo> cargo = new List<Cargo>();
    }
    public const float MaximumHullHealth = 300f; public SaveData data = new SaveData();
    /// <summary>
    /// Starts at the 3-second threshold, so a new boat is anchored until someone boards.
    /// </summary>
    float unattended = 3f;
    public bool WavePoseDriven { get; set; }
    public float HullHealth => data.hullHealth;
    public bool Broken => HullHealth <= 0f;
    public bool Anchored => !Piloted && unattended >= 3f;
    /// <summary>
    /// Seconds left before an empty boat anchors; for example, 1.2 seconds after everyone leaves it
    /// reads 1.8.
    /// </summary>
    public float AnchorIn => Piloted ? 0 : Mathf.Max(0, 3 - unattended);
    public float LastImpactSpeed { get; private set; }
    public float LastImpactDamage { get; private set; }
    public int CollisionHits { get; private set; }
    public void RepairHull() {
        if (SharedView) { RealmV1.SaltrockRealm.Shared?.Command("boat-repair", ("boat", SharedId)); return; }
        data.hullHealth = MaximumHullHealth; Save();
    }
    bool WorldCollider(Collider c) => c && !c.transform.IsChildOf(transform) && !c.GetComponentInParent<CharacterController>();
    /// <summary>
    /// Damage grows with the square of the inward speed, less one: 5 units/s gives (25-1)*1.25 =
    /// 30. At 1 unit/s it gives 0. It reaches the 300 cap near 15.5 units/s.
    /// </summary>
    public static float ImpactDamage(float inwardSpeed) => Mathf.Clamp((inwardSpeed * inwardSpeed - 1f) * 1.25f, 0, MaximumHullHealth);
    void HitHull(float inwardSpeed) {
        // Anchored boats, hits within the .65 s cooldown and contacts at 1 unit/s or slower do no
        // damage. Damage is also capped at the remaining health.
        if (Anchored || collisionCooldown > 0 || inwardSpeed <= 1f) return;
        LastImpactSpeed = inwardSpeed; LastImpactDamage = Mathf.Min(HullHealth, ImpactDamage(inwardSpeed));
        if (LastImpactDamage <= 0) return; data.hullHealth -= LastImpactDamage; CollisionHits++;
        collisionCooldown = .65f; Save();
    }
    void MoveHull(Vector2 input, float heading, float swimSpeed, float dt) {
        collisionCooldown = Mathf.Max(0, collisionCooldown - dt);
        // An empty boat may only move for the drift time it has left. With unattended = 2.9 and dt
        // = 0.2, it moves for 0.1 s and then anchors.
        float cappedDt = Piloted ? dt : Mathf.Min(dt, Mathf.Max(0, 3 - unattended));
        if (!Piloted) unattended += dt; else unattended = 0;
        if (cappedDt <= 0) { speed = 0; lastVelocity = Vector3.zero; return; }
        if (Piloted && !Broken) {
            // Turns at up to 75 degrees per second, and the turn is kept only if the turned
            // footprint is still navigable.
            var turned = Quaternion.RotateTowards(transform.rotation, Quaternion.Euler(0, heading, 0), 75 * cappedDt);
            if (Navigable(transform.position, turned)) transform.rotation = turned;
        }
        float target = Piloted && !Broken ? input.y * swimSpeed * (Crewed ? crewMultiplier : soloMultiplier) : 0;
        // Reverse is limited to 35% of the forward target. Speed eases toward the target by
        // acceleration per second.
        if (target < 0) target *= .35f; speed = Mathf.MoveTowards(speed, target, acceleration * cappedDt);
        Vector3 drift = eventFlow != null ? eventFlow(transform.position) : Vector3.zero;
        Vector3 intended = transform.forward * speed + drift; lastVelocity = intended;
        // Splits the move so that no substep exceeds .45 units. At 6 units/s and dt 0.1 that is
        // 0.6 units, so 2 steps of 0.3.
        int steps = Mathf.Max(1, Mathf.CeilToInt(intended.magnitude * cappedDt / .45f));
        Vector3 stepMotion = intended * (cappedDt / steps);
        for (int iteration = 0; iteration < steps; iteration++) {
            if (stepMotion.sqrMagnitude < .000001f) break;
            float destinationWater = eventWaterHeight != null ? eventWaterHeight(transform.position) : waterLevel;
            // The sweep box spans the water heights at both ends, from .25 below the lower to .9
            // above the higher, so it also catches obstacles on sloping water.
            float lowestWater = Mathf.Min(waterLevel, destinationWater) - .25f;
            float highestWater = Mathf.Max(waterLevel, destinationWater) + .9f;
            var hits = Physics.BoxCastAll(new Vector3(transform.position.x, (lowestWater + highestWater) * .5f, transform.position.z), new Vector3(.57f, (highestWater - lowestWater) * .5f, 2.15f), stepMotion.normalized, transform.rotation, stepMotion.magnitude + .04f, 1 << 29, QueryTriggerInteraction.Ignore)
                .Where(h => WorldCollider(h.collider)).OrderBy(h => h.distance).ToArray();
            Vector3 destination = transform.position + stepMotion;
            if (hits.Length > 0 || !Navigable(destination, transform.rotation)) {
                // A hit's normal is flattened to horizontal. If nothing was hit but the water is
                // too shallow, the terrain slope supplies the normal instead.
                var normal = hits.Length > 0 ? Vector3.ProjectOnPlane(hits[0].normal, Vector3.up).normalized : ShoreNormal(destination);
                float inward = Mathf.Max(0, -Vector3.Dot(intended, normal));
                float unattended = this.unattended;
                if (!Piloted) this.unattended = Mathf.Min(this.unattended, 2.999f);
                HitHull(inward); this.unattended = unattended;
                // Any contact stops the boat and drops the remaining substeps.
                speed = 0; lastVelocity = Vector3.zero; return;
            }
            transform.position = destination;
        }
    }
    /// <summary>
    /// Takes the terrain gradient by central differences 1 unit each side and negates it, so the
    /// normal points away from rising ground. On near-flat ground it points against the last
    /// velocity.
    /// </summary>
    Vector3 ShoreNormal(Vector3 p) { var n = new Vector3((RegionLayout.Height(p.x+1,p.z)-RegionLayout.Height(p.x-1,p.z)), 0, (RegionLayout.Height(p.x,p.z+1)-RegionLayout.Height(p.x,p.z-1))); return n.sqrMagnitude > .001f ? -n.normalized : -lastVelocity.normalized; }
    public bool SharedView { get; private set; }
    public string SharedId { get; private set; }
    /// <summary>
    /// Clearing SavePath makes Save a no-op, and WavePoseDriven stops the idle bob from overwriting
    /// the wave pose.
    /// </summary>
    public void MakeShared() { SharedView = true; SavePath = null; WavePoseDriven = true; }
    public void ApplyShared(RealmV1.RealmBoat state, double now, float dt, TravelControls controls) {
        MakeShared(); SharedId = state.id; data.owner = state.owner; data.hullHealth = state.health;
        pilot = string.IsNullOrEmpty(state.pilot) ? null : state.pilot; second = string.IsNullOrEmpty(state.passenger) ? null : state.passenger;
        // anchorAt and now are in milliseconds. An anchor 1200 ms away gives unattended = 3 - 1.2
        // = 1.8, which matches the local drift countdown.
        speed = state.speed; unattended = pilot != null ? 0 : state.anchored ? 3 : Mathf.Clamp(3 - (float)(state.anchorAt - now) / 1000, 0, 3);
        Vector3 destination = new Vector3(state.x, state.y, state.z); Quaternion rotation = Quaternion.Euler(0, state.yaw, 0);
        // Snaps on the first update or after a jump of more than 12 units. Otherwise it eases at a
        // frame-rate-independent rate; at 60 fps each frame covers about 26% of the gap.
        if (!sharedPlaced || Vector3.Distance(transform.position, destination) > 12) { transform.SetPositionAndRotation(destination, rotation); sharedPlaced = true; }
        else { transform.position = Vector3.Lerp(transform.position, destination, 1 - Mathf.Exp(-18 * dt)); transform.rotation = Quaternion.Slerp(transform.rotation, rotation, 1 - Mathf.Exp(-18 * dt)); }
        Vector3 p = transform.position; float water = controls.WaterAt(p); transform.position = new Vector3(p.x, water + .12f, p.z);
        Vector3 right = rotation * Vector3.right, forward = rotation * Vector3.forward;
        // Samples the water across the .55 half-beam and the 1.65 half-length to get the sideways
        // and lengthwise slopes.
        float sideways = (controls.WaterAt(p + right * .55f) - controls.WaterAt(p - right * .55f)) / 1.1f;
        float alongShip = (controls.WaterAt(p + forward * 1.65f) - controls.WaterAt(p - forward * 1.65f)) / 3.3f;
        Vector3 normal = (Vector3.up - right * sideways - forward * alongShip).normalized;
        // Limits the wave tilt to 30 degrees from vertical.
        normal = Vector3.RotateTowards(Vector3.up, normal, 30 * Mathf.Deg2Rad, 0);
        Quaternion wavePose = Quaternion.FromToRotation(Vector3.up, normal) * rotation;
        hull.SetPositionAndRotation(transform.position, wavePose); referenceHull.SetPositionAndRotation(transform.position, wavePose);
        // Only animation and autosave run here, since Tick skips MoveHull in shared view.
        Tick(Vector2.zero, state.yaw, controls.swimSpeed, dt);
    }
    public string Owner => data.owner;
    public bool Piloted => pilot != null;
    public bool Crewed => second != null;
    public string Pilot => pilot;
    public string Second => second;
    public IReadOnlyList<Cargo> Contents => data.cargo;
    public string SavePath { get; set; }
    /// <summary>
    /// SkiffCapacity matches the two seats that TryBoard enforces.
    /// </summary>
    public const int PartySize = 5, RaidSize = 10, SkiffCapacity = 2, DrakkarCapacity = 10;
    public float soloMultiplier=2.5f, crewMultiplier=3.5f, acceleration=2.4f;
    string pilot, second;
    public Func<Vector3, Vector3> eventFlow;
    public Func<Vector3, float> eventWaterHeight;
    public Transform hull, referenceHull;
    public float waterLevel, speed;
    float phase, saveAge, collisionCooldown;
    Quaternion rest;
    Mesh interiorMask;
    Material maskMaterial;
    Vector3 lastVelocity;
    bool sharedPlaced;
    class Oar { public Transform t, grip; public Quaternion rotation; public Vector3 position; public int station, side; }
    readonly List<Oar> oars = new List<Oar>();
    public void Initialize(Transform main, Transform reference, float level) {
        hull = main; referenceHull = reference; waterLevel = level; rest = Quaternion.identity;
        foreach (Transform source in new[] { hull, referenceHull }) foreach (var t in source.GetComponentsInChildren<Transform>(true)) {
            // Only children named Oar_<station>_<side> with exactly three parts count. The middle
            // part must parse as an integer or Initialize throws.
            if (!t.name.StartsWith("Oar_") || t.name.Split('_').Length != 3) continue;
            // Reparenting keeps the world pose, and the stored local pose becomes the rest pose
            // for stroke animation. A name ending in L is the port side (-1).
            t.SetParent(source, true); oars.Add(new Oar { t = t, grip = t.Find("Grip"), rotation = t.localRotation, position = t.localPosition, station = int.Parse(t.name.Split('_')[1]), side = t.name.EndsWith("L") ? -1 : 1 });
        }
        SavePath = Path.GetFullPath(Path.Combine(Application.dataPath, "../AssetsRaw/SaltrockRegion/v07/LocalSave/owned-skiff.json"));
        BuildInteriorMask();
    }
    void BuildInteriorMask() {
        var filter = Find(hull, "Hull").GetComponent<MeshFilter>(); var source = filter.sharedMesh;
        // Moves the hull vertices into boat-root space, so the mask matches wherever the hull mesh
        // sits in the hierarchy.
        Vector3[] points = source.vertices.Select(p => transform.InverseTransformPoint(filter.transform.TransformPoint(p))).ToArray();
        int[] triangles = source.triangles; var edges = new List<Vector2>();
        for (int i=0;i<triangles.Length;i+=3) for (int edge=0; edge<3; edge++) {
            var a=points[triangles[i+edge]]; var b=points[triangles[i+(edge+1)%3]];
            // Keeps only triangle edges whose ends lie on opposite sides of the y = .035 plane,
            // and records where each edge crosses it.
            if ((a.y-.035f)*(b.y-.035f) >= 0) continue;
            var point=Vector3.Lerp(a,b,(.035f-a.y)/(b.y-a.y)); edges.Add(new Vector2(point.x, point.z));
        }
        // Fewer than three crossing points cannot form a face, so no mask is built.
        edges = edges.Distinct().OrderBy(p=>p.x).ThenBy(p=>p.y).ToList(); if (edges.Count < 3) return;
        float Cross(Vector2 a, Vector2 b, Vector2 y) => (b.x-a.x)*(y.y-a.y)-(b.y-a.y)*(y.x-a.x);
        var faceHull=new List<Vector2>();
        // Monotone-chain convex hull: this pass builds one chain over the sorted points, and the
        // next pass builds the other. A cross product of 0 or less pops the last point, so
        // collinear points are dropped.
        foreach(var p in edges){while(faceHull.Count>=2 && Cross(faceHull[faceHull.Count-2],faceHull[faceHull.Count-1],p)<=0)faceHull.RemoveAt(faceHull.Count-1);faceHull.Add(p);}
        int lower=faceHull.Count; for(int i=edges.Count-2;i>=0;i--){var p=edges[i];while(faceHull.Count>lower && Cross(faceHull[faceHull.Count-2],faceHull[faceHull.Count-1],p)<=0)faceHull.RemoveAt(faceHull.Count-1);faceHull.Add(p);}
        // The closing pass ends on the first point again, so that duplicate is removed.
        faceHull.RemoveAt(faceHull.Count-1);
        var center=Vector2.zero; foreach(var point in faceHull)center+=point; center/=faceHull.Count;
        // Shrinks the outline toward its centroid, to 92% along x and 96% along z, so the mask
        // stays inside the hull walls.
        var local=faceHull.Select(p=>center+Vector2.Scale(p-center,new Vector2(.92f,.96f))).Select(p=>new Vector3(p.x,.035f,p.y)).ToArray();
        // Fan triangulation from vertex 0, valid because the outline is convex.
        var newTriangles=new List<int>(); for(int i=1;i<local.Length-1;i++){newTriangles.Add(0);newTriangles.Add(i+1);newTriangles.Add(i);}
        interiorMask=new Mesh{name="Hull waterline interior"}; interiorMask.vertices=local; interiorMask.triangles=newTriangles.ToArray(); interiorMask.RecalculateBounds();
        maskMaterial=new Material(Shader.Find("Runeward/Travel/SkiffInteriorMask"));
        // One copy on layer 29 under the hull and one on layer 30 under the reference hull, both
        // sharing the mesh and material and casting no shadows.
        foreach(var layer in new[]{29,30}){var child=new GameObject("Dry skiff interior"){layer=layer}; child.transform.SetParent(layer==29?hull:referenceHull,false); child.AddComponent<MeshFilter>().sharedMesh=interiorMask; var renderer=child.AddComponent<MeshRenderer>(); renderer.sharedMaterial=maskMaterial; renderer.shadowCastingMode=ShadowCastingMode.Off; renderer.receiveShadows=false;}
    }
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the actor passes as the owner, or with the owner in the
    /// same party, or with the owner in the same raid.
    /// </summary>
    public static bool MayBoard(string owner, string actor, ICollection<string> party, ICollection<string> raid) => !string.IsNullOrWhiteSpace(actor) && (actor == owner || party != null && party.Contains(owner) && party.Contains(actor) || raid != null && raid.Contains(owner) && raid.Contains(actor));
    public bool TryBoard(string actor, ICollection<string> party, ICollection<string> raid, out string reason) {
        reason = "";
        if (!MayBoard(Owner, actor, party, raid)) { reason = "Only your party or raid can board."; return false; }
        if (actor == pilot || actor == second) { reason = "Already aboard."; return false; }
        // Only the owner takes the pilot seat. Boarding resets unattended, so the boat stops
        // counting toward anchoring.
        if (actor == Owner) { if (pilot != null) { reason = "Pilot seat occupied."; return false; } pilot = actor; unattended = 0; return true; }
        // Guests need the owner already piloting, and only one guest seat exists.
        if (pilot != Owner) { reason = "The owner must be aboard to pilot."; return false; }
        if (second != null) { reason = "The skiff has two seats and is full."; return false; }
        second = actor; return true;
    }
    /// <summary>
    /// When the pilot leaves, the guest is unseated too, and unattended restarts so the empty boat
    /// drifts for up to 3 s.
    /// </summary>
    public void Leave(string actor) { if (actor == pilot) { pilot = null; second = null; unattended = 0; } else if (actor == second) second = null; Save(); }
    public Transform Seat(bool guest = false, bool reference = false) => Find(reference ? referenceHull : hull, guest ? "RowSeat0" : "RowSeat1");
    /// <summary>
    /// Returns null when the oar is missing. The grip may be named Grip or Grip.&lt;suffix&gt;.
    /// </summary>
    public Transform Grip(int station, bool left, bool reference = false) => Find(reference ? referenceHull : hull, $"Oar_{station}_{(left?"L":"R")}") is { } oar ? oar.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Grip" || t.name.StartsWith("Grip.")) : null;
    /// <summary>
    /// Searches inactive descendants too, and the parent itself.
    /// </summary>
    static Transform Find(Transform parent, string name) => parent.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
    public void Tick(Vector2 input, float heading, float swimSpeed, float dt) {
        if (!SharedView) MoveHull(input, heading, swimSpeed, dt);
        // Locally, the stroke phase advances 0.8 radians per unit travelled. In shared view, it
        // follows the realm water clock.
        phase = SharedView ? RealmV1.SaltrockRealm.WaterSeconds * 1.8f : phase + Mathf.Abs(speed) * dt * .8f;
        // Effort saturates at 1.4 units/s of speed.
        float effort=Mathf.Clamp01(Mathf.Abs(speed)/1.4f);
        foreach(var o in oars){
            // The pilot rows station 1. The other station rows only when a guest is aboard, and
            // idle oars are laid in at a fixed stowed pose.
            if(Piloted && (o.station==1 || Crewed)){
                Vector3 local = o.position;
                // Sweeps about ±30 degrees and lifts only during the positive half of the cosine.
                float stroke=Mathf.Sin(phase)*30*effort, lift=Mathf.Max(0,Mathf.Cos(phase))*13*effort;
                o.t.localPosition = local;
                o.t.localRotation = Quaternion.Euler(0,o.side*stroke,o.side*lift)*o.rotation;
            } else { o.t.localPosition=new Vector3(o.side*.3f,.42f,o.station==0?-.45f:.6f); o.t.localRotation=Quaternion.Euler(0,o.side*88,0)*o.rotation; }
        }
        float roll = Mathf.Sin(Time.time*1.4f)*.65f;
        if (!WavePoseDriven) foreach(var vessel in new[]{hull,referenceHull}) {
            vessel.localPosition=Vector3.up*(Mathf.Sin(Time.time*1.15f)*.022f);
            vessel.localRotation=rest*Quaternion.Euler(roll*.35f,0,roll);
        }
        // Locally the root is held at the flat waterLevel. In shared view ApplyShared already set
        // the height.
        if (!SharedView) transform.position=new Vector3(transform.position.x,waterLevel,transform.position.z);
        // Autosaves after more than 3 seconds of accumulated frame time, in addition to the saves
        // after damage and boarding changes.
        saveAge += dt; if(saveAge>3){saveAge=0;Save();}
    }
    public static bool WithinWorld(Vector3 p)=>p.x>=-1990f && p.z>=-1990f && p.x<=1990f && p.z<=1990f;
    public bool Navigable(Vector3 position, Quaternion rotation) {
        if (!WithinWorld(position)) return false;
        // Tests the center, bow and stern at ±2.25, and both sides at ±.55 in the boat's local
        // frame.
        var points = new[] { Vector3.zero, new Vector3(0,0,2.25f), new Vector3(0,0,-2.25f), new Vector3(.55f,0,0), new Vector3(-.55f,0,0) };
        foreach (var local in points) {
            var p = position + rotation * local; float water = eventWaterHeight != null ? eventWaterHeight(p) : waterLevel;
            // Casts down from 4 units above the higher of the boat and the water, against layer 29
            // only and ignoring the boat's own colliders.
            var g = Physics.RaycastAll(new Vector3(p.x, Mathf.Max(position.y, water) + 4, p.z), Vector3.down, 1000, 1 << 29, QueryTriggerInteraction.Ignore)
                .Where(h=>!h.transform.IsChildOf(transform)).OrderBy(h=>h.distance).FirstOrDefault();
            // With no ground below, or ground higher than .52 under waterLevel, the point is not
            // navigable.
            if (!g.collider || g.point.y > waterLevel - .52f) return false;
        }
        return true;
    }
    /// <summary>
    /// A thinner sweep centred .18 above the water that ignores the boat's own colliders and any
    /// character controller.
    /// </summary>
    bool Blocked(Vector3 delta) => Physics.BoxCastAll(new Vector3(transform.position.x, (eventWaterHeight != null ? eventWaterHeight(transform.position) : waterLevel) + 0.18f, transform.position.z),
        new Vector3(.57f,.28f,2.15f), delta.normalized, transform.rotation, delta.magnitude + .03f, 1 << 29, QueryTriggerInteraction.Ignore)
        .Any(h=>!h.transform.IsChildOf(transform) && !h.collider.GetComponent<CharacterController>());
    public bool Load() {
        if (!File.Exists(SavePath)) return false;
        try {
            var loaded = JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath));
            // A wrong version or owner, or a non-finite or out-of-world position, is thrown into
            // the catch below, which logs and returns false without touching the file.
            if (loaded == null || loaded.version != 1 || loaded.owner != "local-player" || !Finite(loaded.position) || !WithinWorld(loaded.position))
                throw new InvalidDataException("Invalid local boat save");
            data = loaded;
            // A NaN or infinite health value restores full health. Otherwise it is clamped to 0 to
            // 300.
            data.hullHealth = float.IsFinite(data.hullHealth) ? Mathf.Clamp(data.hullHealth, 0, MaximumHullHealth) : MaximumHullHealth;
            // Old saves without cargo get an empty list. Blank, null or non-positive entries are
            // dropped.
            data.cargo ??= new List<Cargo>(); data.cargo.RemoveAll(c => c == null || string.IsNullOrWhiteSpace(c.item) || c.count <= 0);
            transform.SetPositionAndRotation(data.position, Quaternion.Euler(0, data.yaw, 0)); return true;
        } catch (Exception ex) { Log.LogWarning("Boat save retained but could not load: " + ex.Message); return false; }
    }
    static bool Finite(Vector3 v)=>float.IsFinite(v.x)&&float.IsFinite(v.y)&&float.IsFinite(v.z);
    public void Save() {
        if (SharedView || string.IsNullOrEmpty(SavePath)) return;
        data.position=transform.position; data.yaw=transform.eulerAngles.y;
        // Writes to a .tmp file first, then swaps it in. An existing save is replaced with a
        // .previous backup, and the first save is simply moved into place.
        Directory.CreateDirectory(Path.GetDirectoryName(SavePath)); string temporary=SavePath+".tmp";
        File.WriteAllText(temporary,JsonUtility.ToJson(data,true));
        if(File.Exists(SavePath)) File.Replace(temporary,SavePath,SavePath+".previous"); else File.Move(temporary,SavePath);
    }
    public bool Deposit(string actor,string item,int count){
        // Only the owner may deposit, and never in shared view.
        if(SharedView || actor!=Owner || string.IsNullOrWhiteSpace(item) || count<=0)return false;
        var existing=data.cargo.FirstOrDefault(c=>c.item==item);
        if(existing!=null && existing.count > int.MaxValue-count)return false; // No silent overflow.
        if(existing==null)data.cargo.Add(new Cargo{item=item,count=count});else existing.count+=count;
        Save();return true;
    }
    /// <summary>
    /// The stack is removed when it reaches zero. Asking for more than is held fails and changes
    /// nothing.
    /// </summary>
    public bool Withdraw(string actor,string item,int count){var c=data.cargo.FirstOrDefault(x=>x.item==item);if(SharedView || actor!=Owner||c==null||count<=0||c.count<count)return false;c.count-=count;if(c.count==0)data.cargo.Remove(c);Save();return true;}
    void OnApplicationQuit() { Save(); }
    /// <summary>
    /// The mask mesh and material are created at runtime by this component, so it destroys them
    /// here.
    /// </summary>
    void OnDestroy(){if(interiorMask)Destroy(interiorMask);if(maskMaterial)Destroy(maskMaterial);}
}}
