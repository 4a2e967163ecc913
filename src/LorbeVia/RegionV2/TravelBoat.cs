/*
 * Simulates a player-owned rowing skiff: who may board and where they sit, rowing movement checked
 * against collision, oar and hull animation, and cargo kept in a local JSON file. Initialize must
 * run first: it records oar rest poses on both the live and the reference hull, sets the save path
 * and builds a waterline mask mesh; Save does nothing until the path is set. Tick is called each
 * frame with input, moves the boat only to positions that Navigable and Blocked accept, animates
 * both hulls alike and autosaves. Leaving, deposits and withdrawals save immediately.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV2
{
    public sealed class TravelBoat : MonoBehaviour
    {
        public const int PartySize = 5, RaidSize = 10, SkiffCapacity = 2, DrakkarCapacity = 10;
        public Transform hull, referenceHull;
        public float waterLevel, speed;
        /// <summary>
        /// Target speed is the caller's swim speed times soloMultiplier or crewMultiplier,
        /// approached at acceleration units per second each second.
        /// </summary>
        public float soloMultiplier = 2.5f, crewMultiplier = 3.5f, acceleration = 2.4f;
        public string Owner => data.owner;
        public bool Piloted => pilot != null;
        public bool Crewed => second != null;
        public string Pilot => pilot;
        public string Second => second;
        public IReadOnlyList<Cargo> Contents => data.cargo;
        public string SavePath { get; set; }
        string pilot, second;
        float phase, saveAge;
        readonly List<Oar> oars = new();
        public SaveData data = new();
        Quaternion rest;
        Mesh interiorMask;
        Material maskMaterial;

        public void Initialize(Transform main, Transform reference, float level)
        {
            hull = main; referenceHull = reference; waterLevel = level;
            rest = Quaternion.identity;
            // Oars named Oar_<station>_<side> are moved directly under their hull, keeping their
            // world pose, so Tick can drive their local transforms; the station must parse as an
            // integer or int.Parse throws, and any name not ending in L counts as right (+1).
            foreach (Transform owner in new[] {hull, referenceHull})
            foreach (var t in owner.GetComponentsInChildren<Transform>(true))
                if (t.name.StartsWith("Oar_") && t.name.Split('_').Length == 3)
                {
                    t.SetParent(owner, true);
                    oars.Add(new() { t = t, grip = t.Find("Grip"), rotation = t.localRotation, position = t.localPosition, station = int.Parse(t.name.Split('_')[1]), side = t.name.EndsWith("L") ? -1 : 1 });
                }
            // The save file sits outside the Assets folder, resolved relative to
            // Application.dataPath.
            SavePath = Path.GetFullPath(Path.Combine(Application.dataPath, "../AssetsRaw/SaltrockRegion/v02/LocalSave/owned-skiff.json"));
            BuildInteriorMask();
        }

        /// <summary>
        /// Builds a flat polygon at the waterline inside the hull: every hull edge crossing the
        /// plane y = 0.035 in boat space contributes its crossing point, and the convex hull of
        /// those points, slightly shrunk, is fanned into triangles.
        /// </summary>
        void BuildInteriorMask()
        {
            var filter = Find(hull, "Hull").GetComponent<MeshFilter>();
            var hullMesh = filter.sharedMesh;
            var vertices = hullMesh.vertices.Select(p => transform.InverseTransformPoint(filter.transform.TransformPoint(p))).ToArray();
            var triangles = hullMesh.triangles;
            var crossings = new List<Vector2>();
            const float level = .035f;
            for (int t = 0; t < triangles.Length; t += 3)
            for (int edge = 0; edge < 3; edge++)
            {
                var a = vertices[triangles[t + edge]]; var b = vertices[triangles[t + (edge + 1) % 3]];
                // A negative product means the endpoints lie on opposite sides of the plane; edges
                // that only touch it are skipped. The crossing uses t = (level - a.y) / (b.y -
                // a.y), so a.y = 0 and b.y = 0.07 give t = 0.5.
                if ((a.y - level) * (b.y - level) >= 0) continue;
                var p = Vector3.Lerp(a, b, (level - a.y) / (b.y - a.y));
                crossings.Add(new(p.x, p.z));
            }
            // Sorting by x, then z, prepares a monotone-chain convex hull; Cross is positive for a
            // left turn, so popping on <= 0 keeps only strict left turns and drops collinear
            // points.
            crossings = crossings.Distinct().OrderBy(p => p.x).ThenBy(p => p.y).ToList();
            float Cross(Vector2 a, Vector2 b, Vector2 c) => (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
            // With fewer than three distinct crossings no polygon exists and no mask objects are
            // created; OnDestroy checks for the missing mesh and material.
            if (crossings.Count < 3) return;
            var hullPoints = new List<Vector2>();
            foreach (var point in crossings)
            {
                while (hullPoints.Count >= 2 && Cross(hullPoints[hullPoints.Count - 2], hullPoints[hullPoints.Count - 1], point) <= 0)
                    hullPoints.RemoveAt(hullPoints.Count - 1);
                hullPoints.Add(point);
            }
            // The upper chain walks the sorted points backward but may not pop into the lower
            // chain, whose length is kept in lower; its last point repeats the first and is
            // removed.
            int lower = hullPoints.Count;
            for (int i = crossings.Count - 2; i >= 0; i--)
            {
                while (hullPoints.Count > lower && Cross(hullPoints[hullPoints.Count - 2], hullPoints[hullPoints.Count - 1], crossings[i]) <= 0)
                    hullPoints.RemoveAt(hullPoints.Count - 1);
                hullPoints.Add(crossings[i]);
            }
            hullPoints.RemoveAt(hullPoints.Count - 1);
            // Vertices are pulled toward their average by 8% across and 4% along the boat, so the
            // mask sits slightly inside the waterline outline.
            var center = hullPoints.Aggregate(Vector2.zero, (a, b) => a + b) / hullPoints.Count;
            var points = hullPoints.Select(p => center + Vector2.Scale(p - center, new(.92f, .96f)))
                .Select(p => new Vector3(p.x, level, p.y)).ToArray();
            var indices = new List<int>();
            // The convex polygon is fanned from vertex 0, giving Count - 2 triangles.
            for (int i = 1; i < points.Length - 1; i++)
                indices.AddRange(new[] { 0, i + 1, i });
            interiorMask = new Mesh { name = "Hull waterline interior" };
            interiorMask.vertices = points;
            interiorMask.triangles = indices.ToArray();
            interiorMask.RecalculateBounds();
            maskMaterial = new Material(Shader.Find("Runeward/Travel/SkiffInteriorMask"));
            // One mask object is made on each of layers 29 and 30, sharing the single mesh and
            // material; layer 30 is the layer RegionWorld.SetSplit removes from the main camera.
            foreach (var layer in new[] { 29, 30 })
            {
                var render = new GameObject("Dry skiff interior") { layer = layer };
                render.transform.SetParent(transform, false);
                render.AddComponent<MeshFilter>().sharedMesh = interiorMask;
                var r = render.AddComponent<MeshRenderer>();
                r.sharedMaterial = maskMaterial; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
            }
        }

        /// <summary>
        /// The actor must be non-blank and either the owner or in the same party or raid as the
        /// owner; a null group grants nothing. For example, owner A, actor B and party {A, B}
        /// passes, while party {B} fails.
        /// </summary>
        public static bool MayBoard(string owner, string actor, ICollection<string> party, ICollection<string> raid)
            => !string.IsNullOrWhiteSpace(actor) && (actor == owner || (party != null && party.Contains(owner) && party.Contains(actor)) || (raid != null && raid.Contains(owner) && raid.Contains(actor)));

        /// <summary>
        /// Checks run in order: permission, already seated, then the owner may only take the pilot
        /// seat. Anyone else needs the owner piloting and the single free second seat, so at most
        /// two sit aboard.
        /// </summary>
        public bool TryBoard(string actor, ICollection<string> party, ICollection<string> raid, out string reason)
        {
            reason = "";
            if (!MayBoard(Owner, actor, party, raid)) { reason = "Only your party or raid can board."; return false; }
            if (actor == pilot || actor == second) { reason = "Already aboard."; return false; }
            if (actor == Owner) { if (pilot != null) { reason = "Pilot seat occupied."; return false; } pilot = actor; return true; }
            if (pilot != Owner) { reason = "The owner must be aboard to pilot."; return false; }
            if (second != null) { reason = "The skiff has two seats and is full."; return false; }
            second = actor; return true;
        }

        /// <summary>
        /// When the pilot leaves, the second seat is also cleared and the boat stops; when the
        /// second leaves, only that seat frees. Saves in every case, even if the actor was not
        /// aboard.
        /// </summary>
        public void Leave(string actor) { if (actor == pilot) { pilot = null; second = null; speed = 0; } else if (actor == second) second = null; Save(); }
        public Transform Seat(bool guest = false, bool reference = false) => Find(reference ? referenceHull : hull, guest ? "RowSeat0" : "RowSeat1");
        /// <summary>
        /// Finds the named oar, then its first descendant named Grip or starting with "Grip.";
        /// returns null if the oar is missing.
        /// </summary>
        public Transform Grip(int station, bool left, bool reference = false) => Find(reference ? referenceHull : hull, $"Oar_{station}_{(left ? "L" : "R")}")?.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Grip" || t.name.StartsWith("Grip."));
        /// <summary>
        /// Searches inactive children too; the first exact name match wins.
        /// </summary>
        static Transform Find(Transform parent, string name) => parent.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

        public void Tick(Vector2 input, float heading, float swimSpeed, float dt)
        {
            // Turns at most 75 degrees per second toward the requested heading, and only while
            // someone pilots.
            if (Piloted) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.Euler(0, heading, 0), 75 * dt);
            // Example: input.y = 1 and swimSpeed = 2 give a target of 5 solo and 7 crewed. Reverse
            // keeps 35%, so input.y = -1 solo gives -1.75. An unpiloted boat slows toward 0.
            float target = Piloted ? input.y * swimSpeed * (Crewed ? crewMultiplier : soloMultiplier) : 0;
            if (target < 0) target *= .35f;
            speed = Mathf.MoveTowards(speed, target, acceleration * dt);
            var delta = transform.forward * (speed * dt);
            // A move that leaves navigable water or hits a collider is refused whole and speed
            // drops to 0.
            if (delta.sqrMagnitude > 0)
            {
                var moved = transform.position + delta;
                if (Navigable(moved, transform.rotation) && !Blocked(delta)) transform.position = moved; else speed = 0;
            }
            // Phase advances with speed, and stroke reaches full strength at |speed| 1.4.
            phase += Mathf.Abs(speed) * dt * .8f;
            float stroke = Mathf.Clamp01(Mathf.Abs(speed) / 1.4f);
            foreach (var o in oars)
            {
                // Oars not in use are stowed in a fixed pose along the side: all of them when
                // nobody pilots, and those not at station 1 when the pilot rows alone. Active oars
                // sweep up to 30 degrees of yaw and lift only on the positive half of the cosine.
                if (!(Piloted && (o.station == 1 || Crewed))) { o.t.localPosition = new(o.side * .3f, .42f, o.station == 0 ? -.45f : .6f); o.t.localRotation = Quaternion.Euler(0, o.side * 88, 0) * o.rotation; continue; }
                o.t.localPosition = o.position;
                float yaw = Mathf.Sin(phase) * 30 * stroke, lift = Mathf.Max(0, Mathf.Cos(phase)) * 13 * stroke;
                o.t.localRotation = Quaternion.Euler(0, o.side * yaw, o.side * lift) * o.rotation;
            }
            // Both hulls get the same bob and roll, with pitch at 35% of roll; the boat root is
            // then pinned to waterLevel.
            float roll = Mathf.Sin(Time.time * 1.4f) * .65f;
            foreach (var h in new[] { hull, referenceHull }) { h.localPosition = Vector3.up * (Mathf.Sin(Time.time * 1.15f) * .022f); h.localRotation = rest * Quaternion.Euler(roll * .35f, 0, roll); }
            transform.position = new(transform.position.x, waterLevel, transform.position.z);
            // Autosaves once more than 3 seconds of dt have accumulated.
            saveAge += dt; if (saveAge > 3) { saveAge = 0; Save(); }
        }

        /// <summary>
        /// Leaves a 10-unit margin inside the ±2000 extent that RegionWorld's cell grid covers.
        /// </summary>
        public static bool WithinWorld(Vector3 p) => p.x >= -1990f && p.z >= -1990f && p.x <= 1990f && p.z <= 1990f;

        /// <summary>
        /// Probes the centre, bow and stern at ±2.25 and both sides at ±0.55 in boat space. Each
        /// ray starts 4 units up and skips the boat's own colliders, and the nearest layer-29 hit
        /// must lie at least 0.52 below waterLevel; any probe with no hit, or shallower ground,
        /// fails the position.
        /// </summary>
        public bool Navigable(Vector3 position, Quaternion rotation)
        {
            if (!WithinWorld(position)) return false;
            foreach (var local in new[] { Vector3.zero, new Vector3(0, 0, 2.25f), new Vector3(0, 0, -2.25f), new Vector3(.55f, 0, 0), new Vector3(-.55f, 0, 0) })
            {
                var hit = Physics.RaycastAll(position + rotation * local + Vector3.up * 4, Vector3.down, 1000, 1 << 29, QueryTriggerInteraction.Ignore)
                    .Where(h => !h.transform.IsChildOf(transform)).OrderBy(h => h.distance).FirstOrDefault();
                if (!hit.collider || hit.point.y > waterLevel - .52f) return false;
            }
            return true;
        }

        /// <summary>
        /// Sweeps a box of half-size 0.57 by 0.28 by 2.15 along the move plus 0.03, ignoring the
        /// boat itself and any CharacterController, so characters do not block it.
        /// </summary>
        bool Blocked(Vector3 delta) => Physics.BoxCastAll(transform.position + Vector3.up * .18f, new Vector3(.57f, .28f, 2.15f), delta.normalized, transform.rotation, delta.magnitude + .03f, 1 << 29, QueryTriggerInteraction.Ignore)
            .Any(h => !h.transform.IsChildOf(transform) && !h.collider.GetComponent<CharacterController>());

        /// <summary>
        /// Returns false when no save exists. A file that fails to parse, has another version or
        /// owner, or has a non-finite or out-of-world position goes to the catch, which logs a
        /// warning and leaves the file as it is. For a valid file, null, blank or non-positive
        /// cargo entries are dropped before the pose is applied.
        /// </summary>
        public bool Load()
        {
            if (!File.Exists(SavePath)) return false;
            try
            {
                var loaded = JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath));
                if (loaded == null || loaded.version != 1 || loaded.owner != "local-player" || !Finite(loaded.position) || !WithinWorld(loaded.position))
                    throw new InvalidDataException("Invalid local boat save");
                data = loaded;
                data.cargo ??= new(); data.cargo.RemoveAll(c => c == null || string.IsNullOrWhiteSpace(c.item) || c.count <= 0);
                transform.SetPositionAndRotation(data.position, Quaternion.Euler(0, data.yaw, 0));
                return true;
            }
            catch (System.Exception e) { Debug.LogWarning("Boat save retained but could not load: " + e.Message); return false; }
        }

        static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);

        /// <summary>
        /// Writes to a .tmp file first and then swaps it in, keeping the old save as .previous, so
        /// a write that fails partway does not touch the existing save.
        /// </summary>
        public void Save()
        {
            if (string.IsNullOrEmpty(SavePath)) return;
            data.position = transform.position;
            data.yaw = transform.eulerAngles.y;
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
            string temporary = SavePath + ".tmp";
            File.WriteAllText(temporary, JsonUtility.ToJson(data, true));
            if (File.Exists(SavePath)) File.Replace(temporary, SavePath, SavePath + ".previous");
            else File.Move(temporary, SavePath);
        }

        /// <summary>
        /// Only the owner may deposit. Stacks merge by item name, and a deposit that would pass
        /// int.MaxValue is refused; for example, an existing count of MaxValue - 5 plus 10.
        /// </summary>
        public bool Deposit(string actor, string item, int count)
        {
            if (actor != Owner || string.IsNullOrWhiteSpace(item) || count <= 0) return false;
            var existing = data.cargo.FirstOrDefault(c => c.item == item);
            if (existing != null && existing.count > int.MaxValue - count) return false;
            if (existing == null) data.cargo.Add(new() { item = item, count = count }); else existing.count += count;
            Save(); return true;
        }
        /// <summary>
        /// Only the owner may withdraw, and never more than the stored count; a stack brought to
        /// zero is removed.
        /// </summary>
        public bool Withdraw(string actor, string item, int count)
        {
            var existing = data.cargo.FirstOrDefault(c => c.item == item);
            if (actor != Owner || existing == null || count <= 0 || existing.count < count) return false;
            existing.count -= count; if (existing.count == 0) data.cargo.Remove(existing); Save(); return true;
        }
        /// <summary>
        /// Saving on quit keeps any movement since the last 3-second autosave.
        /// </summary>
        void OnApplicationQuit() => Save();
        void OnDestroy() { if (interiorMask) Destroy(interiorMask); if (maskMaterial) Destroy(maskMaterial); }
        /// <summary>
        /// Holds the rest pose taken in Initialize. station decides which oars a solo pilot rows;
        /// side is -1 for left and +1 for right, and it mirrors yaw and lift.
        /// </summary>
        class Oar { public Transform t, grip; public Quaternion rotation; public Vector3 position; public int station, side; }
        [System.Serializable] public class Cargo { public string item; public int count; }
        /// <summary>
        /// Load accepts a file only if version and owner match these defaults.
        /// </summary>
        [System.Serializable] public class SaveData { public int version = 1; public string owner = "local-player", boatId = "owned-skiff"; public Vector3 position; public float yaw; public List<Cargo> cargo = new(); }
    }
}
