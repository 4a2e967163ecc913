/*
 * Drives a rowable two-seat boat as a Unity component, and persists its pose and cargo to a local
 * JSON file. Initialize must run first: it collects the oar bones from both hull roots, sets the
 * save path and builds a flat interior mask mesh by slicing the hull at a fixed height. TryBoard
 * and Leave fill a pilot seat and a second seat. Each frame, Tick steers and accelerates the boat
 * and moves it only when Navigable and Blocked allow, then animates the oars and the hull bob.
 * Save writes through a temp file; Tick, Leave, Deposit and Withdraw all call it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace MeldeMex.LorbeVia {
    public sealed class TravelBoat : MonoBehaviour {
        /// <summary>
        /// Load drops entries that are null, have a blank item or have a count of zero or less.
        /// </summary>
        [Serializable] public class Cargo { public string item; public int count; }
        /// <summary>
        /// Load rejects any file whose version is not 1 or whose owner differs from this default
        /// owner.
        /// </summary>
        [Serializable] public class SaveData { public int version = 1; public string owner = "local-player"; public string boatId = "owned-skiff"; public Vector3 position; public float yaw; public List<Cargo> cargo = new(); }
        public const int PartySize = 5, RaidSize = 10, SkiffCapacity = 2, DrakkarCapacity = 10;
        public Transform hull, referenceHull;
        public float waterLevel;
        public SaveData data = new();
        /// <summary>
        /// Initialize captures position and rotation as the local rest pose after reparenting.
        /// Station is the middle name token, and side is -1 for names ending in L and +1 otherwise.
        /// </summary>
        class Oar { public Transform t, grip; public Quaternion rotation; public Vector3 position; public int station, side; }
        readonly List<Oar> oars = new();
        public string Owner => data.owner;
        public bool Piloted => pilot != null;
        public bool Crewed => second != null;
        /// <summary>
        /// Pilot and second hold actor names, and null means the seat is empty.
        /// </summary>
        string pilot, second, savePath;
        public string Pilot => pilot;
        public string Second => second;
        public IReadOnlyList<Cargo> Contents => data.cargo;
        public string SavePath { get => savePath; set => savePath = value; }
        /// <summary>
        /// Speed is the signed forward speed in units per second that Tick eases toward its target.
        /// The two multipliers scale the caller's swimSpeed.
        /// </summary>
        public float soloMultiplier = 2.5f, crewMultiplier = 3.5f, acceleration = 2.4f, speed;
        /// <summary>
        /// Phase is the oar stroke angle in radians, and saveAge counts seconds since the last
        /// periodic save.
        /// </summary>
        float phase, saveAge;
        Quaternion rest;
        Mesh interiorMask;
        Material maskMaterial;

        public void Initialize(Transform main, Transform reference, float level) {
            hull = main; referenceHull = reference; waterLevel = level; rest = Quaternion.identity;
            foreach (var root in new[] { hull, referenceHull })
            foreach (var t in root.GetComponentsInChildren<Transform>(true)) {
                // Only names with exactly three underscore tokens, such as Oar_1_L, are kept.
                // int.Parse throws if the middle token is not an integer.
                if (!t.name.StartsWith("Oar_") || t.name.Split('_').Length != 3) continue;
                // Reparenting with the world pose kept makes the captured local pose relative to
                // the hull root, which Tick rewrites every frame.
                t.SetParent(root, true);
                oars.Add(new Oar { t = t, grip = t.Find("Grip"), rotation = t.localRotation, position = t.localPosition, station = int.Parse(t.name.Split('_')[1]), side = t.name.EndsWith("L") ? -1 : 1 });
            }
            SavePath = Path.GetFullPath(Path.Combine(Application.dataPath, "../AssetsRaw/TravelStudy/v01/LocalSave/owned-skiff.json"));
            BuildInteriorMask();
        }

        /// <summary>
        /// Cuts the hull mesh with the plane y = Y in boat space and takes the convex hull of the
        /// crossing points with a monotone chain. It shrinks that outline, fans it into triangles
        /// and renders it on two layers.
        /// </summary>
        void BuildInteriorMask() {
            var filter = Find(hull, "Hull").GetComponent<MeshFilter>();
            var source = filter.sharedMesh;
            // Vertices go from mesh space to world space and then into this transform's space, so
            // Y is measured relative to the boat.
            var vertices = source.vertices.Select(p => transform.InverseTransformPoint(filter.transform.TransformPoint(p))).ToArray();
            var tris = source.triangles;
            var cut = new List<Vector2>();
            const float Y = 0.035f;
            for (int i = 0; i < tris.Length; i += 3) for (int e = 0; e < 3; e++) {
                var a = vertices[tris[i + e]]; var b = vertices[tris[i + (e + 1) % 3]];
                // The product is negative only when an edge strictly crosses Y. This also rules
                // out b.y == a.y, so the Lerp below never divides by zero.
                if ((a.y - Y) * (b.y - Y) >= 0) continue;
                var m = Vector3.Lerp(a, b, (Y - a.y) / (b.y - a.y));
                cut.Add(new Vector2(m.x, m.z));
            }
            // Shared edges yield identical points, which Distinct removes. The monotone chain
            // needs points sorted by x and then by z.
            cut = cut.Distinct().OrderBy(p => p.x).ThenBy(p => p.y).ToList();
            // With fewer than three points there is no area, so no mask is built.
            if (cut.Count < 3) return;
            var hullPoints = new List<Vector2>();
            float Cross(Vector2 a, Vector2 b, Vector2 p) => (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x);
            // This builds the lower chain. A point is popped while the last turn is not
            // counter-clockwise (Cross <= 0), which also drops collinear points.
            foreach (var p in cut) { while (hullPoints.Count >= 2 && Cross(hullPoints[hullPoints.Count - 2], hullPoints[hullPoints.Count - 1], p) <= 0) hullPoints.RemoveAt(hullPoints.Count - 1); hullPoints.Add(p); }
            var lower = hullPoints.Count;
            // The upper chain walks back from the second-to-last point. The lower guard keeps it
            // from popping the lower chain, and the final point repeats the first, so the next
            // line removes it.
            for (int i = cut.Count - 2; i >= 0; i--) { var p = cut[i]; while (hullPoints.Count > lower && Cross(hullPoints[hullPoints.Count - 2], hullPoints[hullPoints.Count - 1], p) <= 0) hullPoints.RemoveAt(hullPoints.Count - 1); hullPoints.Add(p); }
            hullPoints.RemoveAt(hullPoints.Count - 1);
            var center = hullPoints.Aggregate(Vector2.zero, (a, b) => a + b) / hullPoints.Count;
            // The outline shrinks toward its centroid, by 0.92 along x and 0.96 along z. A point 1
            // unit from the center on x ends 0.92 away.
            var scaled = hullPoints.Select(p => center + Vector2.Scale(p - center, new Vector2(0.92f, 0.96f))).Select(p => new Vector3(p.x, Y, p.y)).ToArray();
            var indices = new List<int>();
            // This fans from vertex 0 as (0, i+1, i), so n outline points give n-2 triangles. The
            // reversed order turns the counter-clockwise outline clockwise from above, which is
            // Unity's front face, so it faces up.
            for (int i = 1; i < scaled.Length - 1; i++) { indices.Add(0); indices.Add(i + 1); indices.Add(i); }
            interiorMask = new Mesh { name = "Hull waterline interior" };
            interiorMask.vertices = scaled;
            interiorMask.triangles = indices.ToArray();
            interiorMask.RecalculateBounds();
            maskMaterial = new Material(Shader.Find("Runeward/Travel/SkiffInteriorMask"));
            // Both objects share one mesh and one material, which OnDestroy releases.
            foreach (int layer in new[] { 29, 30 }) {
                var go = new GameObject("Dry skiff interior") { layer = layer };
                go.transform.SetParent(transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = interiorMask;
                var renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = maskMaterial;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
        }
        /// <summary>
        /// Only the owner can take the pilot seat. Anyone else allowed by MayBoard can take the
        /// second seat, but only while the owner is piloting.
        /// </summary>
        public bool TryBoard(string actor, System.Collections.Generic.ICollection<string> party, System.Collections.Generic.ICollection<string> raid, out string reason) {
            reason = "";
            if (!MayBoard(Owner, actor, party, raid)) { reason = "Only your party or raid can board."; return false; }
            // This is checked before the seat rules, so re-boarding reports "Already aboard"
            // rather than "Pilot seat occupied".
            if (actor == pilot || actor == second) { reason = "Already aboard."; return false; }
            if (actor == Owner) { if (pilot != null) { reason = "Pilot seat occupied."; return false; } pilot = actor; }
            else { if (pilot != Owner) { reason = "The owner must be aboard to pilot."; return false; } if (second != null) { reason = "The skiff has two seats and is full."; return false; } second = actor; }
            return true;
        }
        /// <summary>
        /// When the pilot leaves, the second seat is cleared and the boat stops. Save runs even if
        /// the actor was not aboard.
        /// </summary>
        public void Leave(string actor) { if (actor == pilot) { pilot = null; second = null; speed = 0; } else if (actor == second) second = null; Save(); }

        public Transform Seat(bool guest = false, bool reference = false) => Find(reference ? referenceHull : hull, guest ? "RowSeat0" : "RowSeat1");
        /// <summary>
        /// Returns the first child named Grip or Grip.* under Oar_{station}_{L|R}, or null if that
        /// oar does not exist.
        /// </summary>
        public Transform Grip(int station, bool left, bool reference = false) => Find(reference ? referenceHull : hull, $"Oar_{station}_{(left ? "L" : "R")}")?.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Grip" || t.name.StartsWith("Grip."));
        /// <summary>
        /// Searches depth-first, including inactive children, and returns the first exact name
        /// match or null.
        /// </summary>
        static Transform Find(Transform parent, string name) => parent.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

        public void Tick(Vector2 input, float heading, float swimSpeed, float dt) {
            // Turns toward the heading at most 75 degrees per second.
            if (Piloted) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.Euler(0, heading, 0), 75 * dt);
            // With input.y 1 and swimSpeed 2, the target is 5 solo and 7 crewed. Reversing with
            // input.y -1 solo gives -5, then -1.75 after the next line.
            float target = Piloted ? input.y * swimSpeed * (Crewed ? crewMultiplier : soloMultiplier) : 0;
            if (target < 0) target *= 0.35f;
            // Speed changes by at most 2.4 per second by default, so reaching 5 from rest takes
            // about 2.1 s.
            speed = Mathf.MoveTowards(speed, target, acceleration * dt);
            var delta = transform.forward * (speed * dt);
            if (delta.sqrMagnitude > 0) {
                var next = transform.position + delta;
                // A rejected move zeroes speed instead of sliding the boat.
                if (Navigable(next, transform.rotation) && !Blocked(delta)) transform.position = next; else speed = 0;
            }
            phase += Mathf.Abs(speed) * dt * .8f;
            // Stroke amplitude is full at speed 1.4 or faster and fades to nothing at rest.
            float amount = Mathf.Clamp01(Mathf.Abs(speed) / 1.4f);
            foreach (var o in oars) {
                // A lone pilot rows only the station 1 oars, and a crewed boat rows every oar.
                if (Piloted && (o.station == 1 || Crewed)) {
                    o.t.localPosition = o.position;
                    float fore = Mathf.Sin(phase) * 30 * amount, roll = Mathf.Max(0, Mathf.Cos(phase)) * 13 * amount;
                    o.t.localRotation = Quaternion.Euler(0, o.side * fore, o.side * roll) * o.rotation;
                } else {
                    // An idle oar gets a fixed stowed local pose, turned 88 degrees outward by
                    // side.
                    o.t.localPosition = new Vector3(o.side * .30f, .42f, o.station == 0 ? -.45f : .6f);
                    o.t.localRotation = Quaternion.Euler(0, o.side * 88, 0) * o.rotation;
                }
            }
            float sway = Mathf.Sin(Time.time * 1.4f) * .65f;
            // Bob and sway use Time.time rather than dt, and are applied identically to both hull
            // roots.
            foreach (var root in new[] { hull, referenceHull }) {
                root.localPosition = Vector3.up * (Mathf.Sin(Time.time * 1.15f) * .022f);
                root.localRotation = rest * Quaternion.Euler(sway * .35f, 0, sway);
            }
            // Height is pinned to waterLevel after every move.
            transform.position = new Vector3(transform.position.x, waterLevel, transform.position.z);
            saveAge += dt;
            if (saveAge > 3) { saveAge = 0; Save(); }
        }

        /// <summary>
        /// The position must lie within 243 on x and z. Five probes, at the center, the bow and
        /// stern at ±2.25 and the sides at ±0.55, are rotated with the boat and cast down from 4
        /// above over 60 units on layer 29, ignoring the boat's own children.
        /// </summary>
        public bool Navigable(Vector3 position, Quaternion rotation) {
            if (Mathf.Abs(position.x) > 243 || Mathf.Abs(position.z) > 243) return false;
            foreach (var o in new[] { Vector3.zero, new Vector3(0, 0, 2.25f), new Vector3(0, 0, -2.25f), new Vector3(.55f, 0, 0), new Vector3(-.55f, 0, 0) }) {
                var hit = Physics.RaycastAll(position + rotation * o + Vector3.up * 4, Vector3.down, 60, 1 << 29, QueryTriggerInteraction.Ignore).Where(h => !h.transform.IsChildOf(transform)).OrderBy(h => h.distance).FirstOrDefault();
                // A default RaycastHit has no collider, so a probe that hits nothing fails. A hit
                // must lie at least 0.52 below the water level.
                if (!hit.collider || hit.point.y > waterLevel - .52f) return false;
            }
            return true;
        }
        /// <summary>
        /// Sweeps a box of half extents (0.57, 0.28, 2.15) along the move, with a 0.03 margin. Own
        /// children and objects with a CharacterController never block.
        /// </summary>
        bool Blocked(Vector3 delta) => Physics.BoxCastAll(transform.position + Vector3.up * .18f, new Vector3(.57f, .28f, 2.15f), delta.normalized, transform.rotation, delta.magnitude + .03f, 1 << 29, QueryTriggerInteraction.Ignore).Any(h => !h.transform.IsChildOf(transform) && !h.collider.GetComponent<CharacterController>());
        public bool Load() {
            if (!File.Exists(SavePath)) return false;
            try {
                var loaded = JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath));
                // Any failed check throws into the catch, which returns false and leaves both data
                // and the file unchanged.
                if (loaded == null || loaded.version != 1 || loaded.owner != "local-player" || !Finite(loaded.position) || Mathf.Abs(loaded.position.x) > 243 || Mathf.Abs(loaded.position.z) > 243) throw new InvalidDataException("Invalid local boat save");
                data = loaded;
                data.cargo ??= new();
                // Cleaning after assignment means junk entries never reach Deposit or Withdraw.
                data.cargo.RemoveAll(c => c == null || string.IsNullOrWhiteSpace(c.item) || c.count <= 0);
                transform.SetPositionAndRotation(data.position, Quaternion.Euler(0, data.yaw, 0));
                return true;
            } catch (Exception ex) { Debug.LogWarning("Boat save retained but could not load: " + ex.Message); return false; }
        }
        static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
        public void Save() {
            if (string.IsNullOrEmpty(SavePath)) return;
            data.position = transform.position; data.yaw = transform.eulerAngles.y;
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
            var tmp = SavePath + ".tmp"; File.WriteAllText(tmp, JsonUtility.ToJson(data, true));
            // The JSON is written to .tmp first. File.Replace then swaps it in and keeps the old
            // file as .previous, and the first save just moves the temp file into place.
            if (File.Exists(SavePath)) File.Replace(tmp, SavePath, SavePath + ".previous"); else File.Move(tmp, SavePath);
        }
        /// <summary>
        /// Only the owner can deposit. A stack that would pass int.MaxValue is rejected, so a stack
        /// of int.MaxValue-1 refuses a deposit of 2.
        /// </summary>
        public bool Deposit(string actor, string item, int count) { if (actor != Owner || string.IsNullOrWhiteSpace(item) || count <= 0) return false; var c = data.cargo.FirstOrDefault(x => x.item == item); if (c != null && c.count > int.MaxValue - count) return false; if (c == null) data.cargo.Add(new Cargo { item = item, count = count }); else c.count += count; Save(); return true; }
        /// <summary>
        /// Withdrawing requires the owner and enough stock, and a stack that reaches zero is
        /// removed.
        /// </summary>
        public bool Withdraw(string actor, string item, int count) { var c = data.cargo.FirstOrDefault(x => x.item == item); if (actor != Owner || c == null || count <= 0 || c.count < count) return false; c.count -= count; if (c.count == 0) data.cargo.Remove(c); Save(); return true; }
        /// <summary>
        /// Blank actors are refused. The owner may always board, and others only when they share a
        /// party or raid collection with the owner.
        /// </summary>
        public static bool MayBoard(string owner, string actor, ICollection<string> party, ICollection<string> raid) { return !string.IsNullOrWhiteSpace(actor) && (actor == owner || (party != null && party.Contains(owner) && party.Contains(actor)) || (raid != null && raid.Contains(owner) && raid.Contains(actor))); }
        void OnApplicationQuit() => Save();
        /// <summary>
        /// The mask mesh and material are created at runtime, so they are destroyed here.
        /// </summary>
        void OnDestroy() { if (interiorMask) Destroy(interiorMask); if (maskMaterial) Destroy(maskMaterial); }
    }
}
