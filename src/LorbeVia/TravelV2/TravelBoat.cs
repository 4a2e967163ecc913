/*
 * Runs a small player-owned rowing boat: seat boarding rules, per-frame movement with water and
 * collision checks, oar and hull animation, a cargo store, and JSON saving. Initialize must run
 * first, because it binds the hull and reference-hull transforms, collects the oars and sets the
 * SavePath that Tick, Save and Load depend on. Tick is called from outside each frame with input
 * and heading; it moves the boat only when Navigable and Blocked both allow it, animates both
 * hulls identically, and autosaves. Boarding, leaving, deposits and withdrawals change the shared
 * seat and cargo state and write it to disk through Save.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace MeldeMex.LorbeVia.TravelV2
{
    public sealed class TravelBoat : MonoBehaviour
    {
        public const int PartySize = 5, RaidSize = 10, SkiffCapacity = 2, DrakkarCapacity = 10;

        [System.Serializable]
        public class Cargo { public string item; public int count; }
        [System.Serializable]
        public class SaveData
        {
            public int version = 1; public string owner = "local-player", boatId = "owned-skiff";
            public Vector3 position; public float yaw;
            public List<Cargo> cargo = new();
        }

        /// <summary>
        /// Tick multiplies swimSpeed by one of these, depending on whether a second rower is
        /// aboard; acceleration is the speed change per second toward that target.
        /// </summary>
        public float soloMultiplier = 2.5f;
        public float crewMultiplier = 3.5f;
        public float acceleration = 2.4f;
        public Transform hull;
        public Transform referenceHull;
        public float waterLevel;
        public SaveData data = new();
        public float speed;

        /// <summary>
        /// Seat occupants by actor id, with null meaning empty. Only the owner can hold pilot, and
        /// second can be taken only while the owner is pilot.
        /// </summary>
        string pilot, second;
        /// <summary>
        /// phase drives the oar stroke cycle and grows with speed; saveAge counts seconds since the
        /// last autosave.
        /// </summary>
        float phase, saveAge;
        Quaternion rest;
        Mesh interiorMask;
        Material maskMaterial;
        readonly List<Oar> oars = new();
        /// <summary>
        /// Keeps each oar's rest local pose so Tick rebuilds its rotation from it every frame
        /// instead of accumulating; station and side come from the Oar_&lt;station&gt;_&lt;L|R&gt;
        /// name.
        /// </summary>
        class Oar { public Transform t, grip; public Quaternion rotation; public Vector3 position; public int station, side; }

        public string Owner => data.owner;
        public bool Piloted => pilot != null;
        public bool Crewed => second != null;
        public string Pilot => pilot;
        public string Second => second;
        public IReadOnlyList<Cargo> Contents => data.cargo;
        public string SavePath { get; set; }

        public void Initialize(Transform main, Transform reference, float level)
        {
            hull = main;
            referenceHull = reference;
            waterLevel = level;
            rest = Quaternion.identity;
            foreach (var body in new[] { hull, referenceHull })
                foreach (var t in body.GetComponentsInChildren<Transform>(true))
                    if (t.name.StartsWith("Oar_") && t.name.Split('_').Length == 3)
                    {
                        // Reparenting to the body root while keeping the world pose makes the
                        // stored local pose relative to that root, which the stowed positions in
                        // Tick assume.
                        t.SetParent(body, true);
                        oars.Add(new Oar { t = t, grip = t.Find("Grip"), rotation = t.localRotation, position = t.localPosition, station = int.Parse(t.name.Split('_')[1]), side = t.name.EndsWith("L") ? -1 : 1 });
                    }
            SavePath = Path.GetFullPath(Path.Combine(Application.dataPath, "../AssetsRaw/TravelStudy/v01/LocalSave/owned-skiff.json"));
            BuildInteriorMask();
        }

        /// <summary>
        /// Builds a flat polygon at the waterline inside the hull: it slices the Hull mesh at a
        /// fixed height, takes the convex hull of the cut points and shrinks it slightly toward its
        /// centre, then draws it once per camera layer.
        /// </summary>
        void BuildInteriorMask()
        {
            var filter = Find(hull, "Hull").GetComponent<MeshFilter>();
            var shell = filter.sharedMesh;
            // Moves vertices from the mesh's own space into this boat root's local space, so the
            // cut height and the resulting mesh share the root's frame.
            var world = shell.vertices.Select(p => transform.InverseTransformPoint(filter.transform.TransformPoint(p))).ToArray();
            var tris = shell.triangles;
            var cut = new List<Vector2>();
            const float cutY = 0.035f;
            for (int i = 0; i < tris.Length; i += 3)
                for (int a = 0; a < 3; a++)
                {
                    var p = world[tris[i + a]];
                    var q = world[tris[i + (a + 1) % 3]];
                    // Skips edges that don't strictly cross the cut; the product of the signed
                    // heights is negative only when the endpoints lie on opposite sides.
                    if ((p.y - cutY) * (q.y - cutY) >= 0) continue;
                    // Example: p.y = 0 and q.y = 0.07 give t = 0.5, the midpoint of the edge.
                    var c = Vector3.Lerp(p, q, (cutY - p.y) / (q.y - p.y));
                    cut.Add(new Vector2(c.x, c.z));
                }
            // Edges shared by two triangles yield the same crossing twice, so Distinct drops exact
            // duplicates; sorting by x then z is the order the monotone-chain hull below needs.
            cut = cut.Distinct().OrderBy(p => p.x).ThenBy(p => p.y).ToList();
            float Cross(Vector2 a, Vector2 b, Vector2 x) => (b.x - a.x) * (x.y - a.y) - (b.y - a.y) * (x.x - a.x);
            // With fewer than three points no polygon exists, so no mask is built and both fields
            // stay null, which OnDestroy handles.
            if (cut.Count < 3) return;
            var hullPoints = new List<Vector2>();
            foreach (var p in cut)
            {
                while (hullPoints.Count >= 2 && Cross(hullPoints[^2], hullPoints[^1], p) <= 0) hullPoints.RemoveAt(hullPoints.Count - 1);
                hullPoints.Add(p);
            }
            int lower = hullPoints.Count;
            // The upper chain walks back over the points; the lower bound stops the pops from
            // removing any of the finished lower chain.
            for (int i = cut.Count - 2; i >= 0; i--)
            {
                var p = cut[i];
                while (hullPoints.Count > lower && Cross(hullPoints[^2], hullPoints[^1], p) <= 0) hullPoints.RemoveAt(hullPoints.Count - 1);
                hullPoints.Add(p);
            }
            // The upper pass ends on the first point again, so that duplicate closing point is
            // removed.
            hullPoints.RemoveAt(hullPoints.Count - 1);
            var center = hullPoints.Aggregate(Vector2.zero, (a, b) => a + b) / hullPoints.Count;
            // Shrinks the polygon toward the vertex average by 8% along x and 4% along z, then
            // places it at the cut height.
            var verts = hullPoints.Select(p => center + Vector2.Scale(p - center, new Vector2(0.92f, 0.96f))).Select(p => new Vector3(p.x, cutY, p.y)).ToArray();
            var indices = new List<int>();
            // Triangle fan from vertex 0; the index order (0, i+1, i) sets which way the faces
            // point.
            for (int i = 1; i < verts.Length - 1; i++) { indices.Add(0); indices.Add(i + 1); indices.Add(i); }
            interiorMask = new Mesh { name = "Hull waterline interior" };
            interiorMask.vertices = verts;
            interiorMask.triangles = indices.ToArray();
            interiorMask.RecalculateBounds();
            maskMaterial = new Material(Shader.Find("Runeward/Travel/SkiffInteriorMask"));
            // One copy goes on each of layers 29 and 30, since TravelCamera gives the main and
            // reference cameras one of these layers each. Both copies share the mesh and material
            // that OnDestroy frees.
            foreach (var layer in new[] { 29, 30 })
            {
                var go = new GameObject("Dry skiff interior") { layer = layer };
                go.transform.SetParent(transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = interiorMask;
                var draw = go.AddComponent<MeshRenderer>();
                draw.sharedMaterial = maskMaterial;
                draw.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                draw.receiveShadows = false;
            }
        }

        /// <summary>
        /// The owner may always board; anyone else must share a party or a raid with the owner. A
        /// null collection just skips that group, and empty or whitespace actors are refused.
        /// </summary>
        public static bool MayBoard(string owner, string actor, ICollection<string> party, ICollection<string> raid)
            => !string.IsNullOrWhiteSpace(actor) && (actor == owner || (party != null && party.Contains(owner) && party.Contains(actor)) || (raid != null && raid.Contains(owner) && raid.Contains(actor)));

        /// <summary>
        /// The owner takes the pilot seat; any other allowed actor can take the single passenger
        /// seat, but only while the owner is piloting. On failure, reason holds the player-facing
        /// text and neither seat changes.
        /// </summary>
        public bool TryBoard(string actor, ICollection<string> party, ICollection<string> raid, out string reason)
        {
            reason = "";
            if (!MayBoard(Owner, actor, party, raid)) { reason = "Only your party or raid can board."; return false; }
            if (actor == pilot || actor == second) { reason = "Already aboard."; return false; }
            if (actor == Owner)
            {
                if (pilot != null) { reason = "Pilot seat occupied."; return false; }
                pilot = actor;
                return true;
            }
            if (pilot != Owner) { reason = "The owner must be aboard to pilot."; return false; }
            if (second != null) { reason = "The skiff has two seats and is full."; return false; }
            second = actor;
            return true;
        }

        public void Leave(string actor)
        {
            // When the pilot leaves, the passenger is dropped too and the boat stops, so a second
            // rower is never left without a pilot.
            if (actor == pilot) { pilot = null; second = null; speed = 0; }
            else if (actor == second) second = null;
            Save();
        }

        public Transform Seat(bool guest = false, bool reference = false) => Find(reference ? referenceHull : hull, guest ? "RowSeat0" : "RowSeat1");
        /// <summary>
        /// Returns null when the named oar is missing; otherwise returns its first child named Grip
        /// or starting with Grip.
        /// </summary>
        public Transform Grip(int station, bool left, bool reference = false) => Find(reference ? referenceHull : hull, $"Oar_{station}_{(left ? "L" : "R")}")?.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Grip" || t.name.StartsWith("Grip."));
        static Transform Find(Transform parent, string name) => parent.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

        /// <summary>
        /// Turns toward heading at up to 75 degrees per second while piloted, eases speed toward
        /// the rowing target, and moves only if the new spot passes both checks; then it animates
        /// the oars and hulls and autosaves.
        /// </summary>
        public void Tick(Vector2 input, float heading, float swimSpeed, float dt)
        {
            if (Piloted) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.Euler(0, heading, 0), 75 * dt);
            // Example: input.y = 1 and swimSpeed = 4 give 14 with a crew or 10 solo; reverse is
            // cut to 35%, so -1 solo gives -3.5.
            float target = Piloted ? input.y * swimSpeed * (Crewed ? crewMultiplier : soloMultiplier) : 0;
            if (target < 0) target *= 0.35f;
            speed = Mathf.MoveTowards(speed, target, acceleration * dt);
            var delta = transform.forward * (speed * dt);
            if (delta.sqrMagnitude > 0)
            {
                var next = transform.position + delta;
                // A rejected move zeroes speed, so the boat does not keep pressing into the shore
                // or an obstacle.
                if (Navigable(next, transform.rotation) && !Blocked(delta)) transform.position = next;
                else speed = 0;
            }
            phase += Mathf.Abs(speed) * dt * .8f;
            float effort = Mathf.Clamp01(Mathf.Abs(speed) / 1.4f);
            foreach (var o in oars)
            {
                // A solo pilot rows only the station 1 oars; with a passenger every oar rows. The
                // rest are set to a fixed stowed pose along the side.
                if (Piloted && (o.station == 1 || Crewed))
                {
                    o.t.localPosition = o.position;
                    // The stroke sweeps up to 30 degrees; the recovery lift applies only in the
                    // positive half of the cosine, up to 13 degrees. side mirrors both for the
                    // left oars.
                    float stroke = Mathf.Sin(phase) * 30 * effort, recovery = Mathf.Max(0, Mathf.Cos(phase)) * 13 * effort;
                    o.t.localRotation = Quaternion.Euler(0, o.side * stroke, o.side * recovery) * o.rotation;
                }
                else
                {
                    o.t.localPosition = new Vector3(o.side * .3f, .42f, o.station == 0 ? -.45f : .6f);
                    o.t.localRotation = Quaternion.Euler(0, o.side * 88, 0) * o.rotation;
                }
            }
            float sway = Mathf.Sin(Time.time * 1.4f) * .65f;
            // Both hulls get the same bob and sway, so the reference copy stays aligned with the
            // visible one.
            foreach (var body in new[] { hull, referenceHull })
            {
                body.localPosition = Vector3.up * (Mathf.Sin(Time.time * 1.15f) * .022f);
                body.localRotation = rest * Quaternion.Euler(sway * .35f, 0, sway);
            }
            // The bobbing is on the child hulls, so the root is held at waterLevel every frame.
            transform.position = new Vector3(transform.position.x, waterLevel, transform.position.z);
            saveAge += dt;
            if (saveAge > 3) { saveAge = 0; Save(); }
        }

        /// <summary>
        /// Passes only inside ±243 on x and z, and only where each of five probes finds layer-29
        /// ground at least 0.52 below waterLevel. The probes sit at the centre, 2.25 fore and aft,
        /// and 0.55 to each side, turned by rotation. A probe with no hit fails.
        /// </summary>
        public bool Navigable(Vector3 position, Quaternion rotation)
        {
            if (Mathf.Abs(position.x) > 243 || Mathf.Abs(position.z) > 243) return false;
            foreach (var d in new[] { Vector3.zero, new(0, 0, 2.25f), new(0, 0, -2.25f), new(.55f, 0, 0), new(-.55f, 0, 0) })
            {
                // Each ray starts 4 above and reaches 60 down; the boat's own colliders are
                // ignored and the nearest remaining hit is used.
                var hit = Physics.RaycastAll(position + rotation * d + Vector3.up * 4, Vector3.down, 60, 1 << 29, QueryTriggerInteraction.Ignore).Where(h => !h.transform.IsChildOf(transform)).OrderBy(h => h.distance).FirstOrDefault();
                if (!hit.collider || hit.point.y > waterLevel - .52f) return false;
            }
            return true;
        }

        /// <summary>
        /// Sweeps a box about the hull's size along the move, plus a 0.03 margin; hits on the boat
        /// itself and on characters don't block.
        /// </summary>
        bool Blocked(Vector3 delta)
            => Physics.BoxCastAll(transform.position + Vector3.up * .18f, new(.57f, .28f, 2.15f), delta.normalized, transform.rotation, delta.magnitude + .03f,
                1 << 29, QueryTriggerInteraction.Ignore).Any(h => !h.transform.IsChildOf(transform) && !h.collider.GetComponent<CharacterController>());

        /// <summary>
        /// Restores data and pose from SavePath. Returns false when there is no file or it fails
        /// the checks; such a file is only logged, and both the file and the current data stay
        /// unchanged.
        /// </summary>
        public bool Load()
        {
            if (!File.Exists(SavePath)) return false;
            try
            {
                var loaded = JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath));
                if (loaded == null || loaded.version != 1 || loaded.owner != "local-player" || !Finite(loaded.position) || Mathf.Abs(loaded.position.x) > 243 || Mathf.Abs(loaded.position.z) > 243)
                    throw new InvalidDataException("Invalid local boat save");
                data = loaded;
                data.cargo ??= new List<Cargo>();
                // Drops null, unnamed or non-positive cargo entries, so Deposit and Withdraw only
                // see valid stacks.
                data.cargo.RemoveAll(c => c == null || string.IsNullOrWhiteSpace(c.item) || c.count <= 0);
                transform.SetPositionAndRotation(data.position, Quaternion.Euler(0, data.yaw, 0));
                return true;
            }
            catch (System.Exception e) { Debug.LogWarning("Boat save retained but could not load: " + e.Message); return false; }
        }
        static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);

        /// <summary>
        /// Does nothing until SavePath is set. Writes a .tmp file first, then swaps it in and keeps
        /// the old file as .previous, so an interrupted write leaves the last complete save in
        /// place.
        /// </summary>
        public void Save()
        {
            if (string.IsNullOrEmpty(SavePath)) return;
            data.position = transform.position; data.yaw = transform.eulerAngles.y;
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
            string temp = SavePath + ".tmp";
            File.WriteAllText(temp, JsonUtility.ToJson(data, true));
            if (File.Exists(SavePath)) File.Replace(temp, SavePath, SavePath + ".previous");
            else File.Move(temp, SavePath);
        }
        public bool Deposit(string actor, string item, int count)
        {
            if (actor != Owner || string.IsNullOrWhiteSpace(item) || count <= 0) return false;
            var existing = data.cargo.FirstOrDefault(c => c.item == item);
            // Overflow guard: with 2,147,483,000 stored, adding 700 would pass int.MaxValue
            // (2,147,483,647), so the deposit is refused.
            if (existing != null && existing.count > int.MaxValue - count) return false;
            if (existing == null) data.cargo.Add(new Cargo { item = item, count = count });
            else existing.count += count;
            Save();
            return true;
        }
        public bool Withdraw(string actor, string item, int count)
        {
            var existing = data.cargo.FirstOrDefault(c => c.item == item);
            if (actor != Owner || existing == null || count <= 0 || existing.count < count) return false;
            existing.count -= count;
            // Empty stacks are removed, so the list holds only positive counts.
            if (existing.count == 0) data.cargo.Remove(existing);
            Save();
            return true;
        }
        void OnApplicationQuit() => Save();
        void OnDestroy()
        {
            // The mesh and material were created at runtime, so they are destroyed here; both are
            // null if no mask was built.
            if (interiorMask) Destroy(interiorMask);
            if (maskMaterial) Destroy(maskMaterial);
        }
    }
}
