/*
 * Streams a 40 by 40 grid of 100-unit cells around a focus point by loading and unloading one
 * additive scene per cell. It publishes which cells are loaded through a global shader texture and
 * swaps low-detail props and collision proxies to match. A boat component steers a two-seat skiff
 * over water, probing layer 29 colliders for depth and obstacles. It animates the oars and hull
 * and keeps position, heading and cargo in a JSON file. A breath component drains air underwater
 * and damages the world's player once air runs out. RefreshAt keeps busy true while it runs, and
 * Update, PrepareAt and Warp each check that flag before starting work.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MeldeMex.LorbeVia.RegionV4
{
    public sealed class RegionWorld : MonoBehaviour
    {
        public TundraMapDefinition map;
        public ExplorerController player;
        public Vector3 spawn;
        public float loadRadius = 320f;
        public Camera referenceCamera;
        public bool split;
        public Transform distantProps;
        public Transform terrainCollision;
        public int loadedCount;
        public bool busy;
        public Transform inspectionFocus;
        /// <summary>
        /// Keyed by cell index z * 40 + x, holding the scene that was opened for that cell.
        /// </summary>
        readonly Dictionary<int, Scene> loaded = new Dictionary<int, Scene>();
        /// <summary>
        /// One pixel per cell, white while the cell's detailed scene is loaded and black otherwise.
        /// </summary>
        Texture2D loadedCells;
        /// <summary>
        /// Time.time before which Update will not start another refresh.
        /// </summary>
        float next;
        Vector3 destination;
        /// <summary>
        /// Set for the whole of WarpTo so that a second Warp call is ignored until the first one
        /// finishes.
        /// </summary>
        bool warping;
        public bool Ready { get; private set; }

        IEnumerator Start()
        {
            // Point filtering and clamping let shaders read each cell's exact value without
            // blending it into its neighbours.
            loadedCells = new Texture2D(40, 40, TextureFormat.RGBA32, false, true)
            { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            // A fresh Color array is all zeros, so every cell starts out marked as unloaded.
            loadedCells.SetPixels(new Color[1600]);
            loadedCells.Apply();
            Shader.SetGlobalTexture("_RegionLoadedCells", loadedCells);
            // The player stays disabled while the cells around the spawn point load.
            player.enabled = false;
            destination = spawn;
            yield return RefreshAt(spawn);
            // Pushes the transforms of the newly loaded scenes into physics before the player is
            // placed on their colliders.
            Physics.SyncTransforms();
            player.PlaceAt(spawn, 30f);
            // The comparison camera is created disabled, and SetSplit leaves it off.
            referenceCamera = new GameObject("Inactive comparison camera").AddComponent<Camera>();
            referenceCamera.enabled = false;
            SetSplit(false);
            Ready = true;
        }
        /// <summary>
        /// Writes the cell's flag to pixel (i % 40, i / 40), so cell 845 lands at (5, 21). It then
        /// disables that cell's coarse collision proxy while detail is loaded and enables it again
        /// on unload.
        /// </summary>
        void SetLoaded(int i, bool value)
        {
            loadedCells.SetPixel(i % 40, i / 40,
                value ? Color.white : Color.black);
            // Uploads the change without regenerating mipmaps, since the texture has none.
            loadedCells.Apply(false);
            Transform collision = terrainCollision ? terrainCollision.Find("Cell_" + i) : null;
            if (collision) collision.gameObject.SetActive(!value);
        }
        void OnDestroy()
        {
            // Points shaders back at a black texture before the owned texture is destroyed.
            Shader.SetGlobalTexture("_RegionLoadedCells", Texture2D.blackTexture);
            if (loadedCells) Destroy(loadedCells);
        }

        /// <summary>
        /// Ignores its argument. Every call restores a single full-screen main camera, removes
        /// layer 30 from its culling mask and turns the comparison camera off.
        /// </summary>
        public void SetSplit(bool ignored)
        {
            split = false;
            if (player && player.cameraTransform)
            {
                Camera main = player.cameraTransform.GetComponent<Camera>();
                main.rect = new Rect(0, 0, 1, 1);
                main.cullingMask &= ~(1 << 30);
            }
            if (referenceCamera) referenceCamera.enabled = false;
        }
        void Update()
        {
            // Throttles streaming to at most one refresh every 0.75 seconds and never overlaps a
            // running refresh.
            if (!Ready || busy || Time.time < next) return;
            next = Time.time + 0.75f;
            // The inspection focus takes priority over the player's position when it is set.
            StartCoroutine(RefreshAt(inspectionFocus ? inspectionFocus.position : player.transform.position));
        }
        /// <summary>
        /// Lets callers wait for the current refresh to finish and then for a full refresh around
        /// their own point.
        /// </summary>
        public IEnumerator PrepareAt(Vector3 point)
        {
            while (busy) yield return null;
            yield return RefreshAt(point);
        }
        public void Warp(int index)
        {
            // Ignored while a refresh or another warp is already running.
            if (!busy && !warping) StartCoroutine(WarpTo(RegionLayout.Spot(index)));
        }
        IEnumerator WarpTo(Vector3 p)
        {
            warping = true;
            TravelControls c = Object.FindAnyObjectByType<TravelControls>();
            // While testInput is set, the controls receive an empty input frame, so the player
            // makes no moves of their own during the load.
            c.testInput = true;
            c.injected = new TravelControls.InputFrame();
            c.vehicles.ExitForDeathOrRevive();
            // Loads the destination's cells first, then syncs physics, so the teleport lands on
            // colliders that exist.
            yield return RefreshAt(p);
            Physics.SyncTransforms();
            c.Teleport(p + Vector3.up * 0.35f);
            c.testInput = false;
            warping = false;
        }
        /// <summary>
        /// Maps world x and z to cells with floor((v + 2000) / 100); for example, x = -1850 gives 1
        /// and x = 1999 gives 39. With the default loadRadius of 320, the radius is ceil(3.2) = 4
        /// cells, which covers a 9 by 9 square.
        /// </summary>
        IEnumerator RefreshAt(Vector3 p)
        {
            busy = true;
            HashSet<int> needed = new HashSet<int>();
            int cx = Mathf.FloorToInt((p.x + 2000f) / 100f);
            int cz = Mathf.FloorToInt((p.z + 2000f) / 100f);
            int radius = Mathf.CeilToInt(loadRadius / 100f);
            // Rings are walked from the centre cell outward, so the cells nearest the focus load
            // first.
            for (int r = 0; r <= radius; r++)
                for (int z = cz - r; z <= cz + r; z++)
                    for (int x = cx - r; x <= cx + r; x++)
                    {
                        // Skips cells outside the grid and cells inside the current ring, which
                        // earlier rings already handled; a cell is on ring r only when its
                        // Chebyshev distance from the centre equals r.
                        if (x < 0 || x >= 40 || z < 0 || z >= 40
                            || Mathf.Max(Mathf.Abs(x - cx), Mathf.Abs(z - cz)) != r) continue;
                        int i = z * 40 + x;
                        needed.Add(i);
                        // Already loaded cells still count as needed, so the cleanup pass below
                        // keeps them.
                        if (loaded.ContainsKey(i)) continue;
                        string path = map.chunkScenes[i];
                        Scene s = SceneManager.GetSceneByPath(path);
                        // A scene that is already open is adopted rather than loaded a second
                        // time.
                        if (!s.isLoaded)
                            yield return SceneManager.LoadSceneAsync(path, LoadSceneMode.Additive);
                        // Looked up again after the load, because the handle fetched before
                        // loading does not reflect the loaded scene.
                        s = SceneManager.GetSceneByPath(path);
                        loaded[i] = s;
                        SetLoaded(i, true);
                        Transform distant = distantProps ? distantProps.Find("Cell_" + i) : null;
                        if (distant) distant.gameObject.SetActive(false);
                    }
            // Keys are collected first, because the dictionary cannot change while it is being
            // enumerated.
            List<int> remove = new List<int>();
            foreach (KeyValuePair<int, Scene> item in loaded)
                if (!needed.Contains(item.Key)) remove.Add(item.Key);
            foreach (int i in remove)
            {
                SetLoaded(i, false);
                Transform distant = distantProps ? distantProps.Find("Cell_" + i) : null;
                if (distant) distant.gameObject.SetActive(true);
                // Unloads only scenes that are still open; each tracked entry is dropped either
                // way.
                if (loaded[i].isLoaded) yield return SceneManager.UnloadSceneAsync(loaded[i]);
                loaded.Remove(i);
            }
            loadedCount = loaded.Count;
            busy = false;
        }
        void OnGUI()
        {
            // Shows a loading banner until Start finishes its first refresh.
            if (!Ready)
                GUI.Box(new Rect(Screen.width / 2 - 190, 20, 380, 32),
                    "Loading Saltrock regional detail...");
        }
    }

    public sealed class TravelBoat : MonoBehaviour
    {
        public const int PartySize = 5, RaidSize = 10, SkiffCapacity = 2, DrakkarCapacity = 10;
        public Transform hull, referenceHull;
        public float waterLevel;
        /// <summary>
        /// The multipliers scale the swimmer's speed into boat speed for a solo pilot and for a
        /// crewed boat.
        /// </summary>
        public float soloMultiplier = 2.5f, crewMultiplier = 3.5f, acceleration = 2.4f, speed;
        /// <summary>
        /// Names of the actors in the pilot and guest seats, or null when a seat is empty.
        /// </summary>
        string pilot, second;
        float phase;
        float saveAge;
        Quaternion rest;
        readonly List<Oar> oars = new List<Oar>();
        public string Owner => data.owner;
        public bool Piloted => pilot != null;
        public bool Crewed => second != null;
        public string Pilot => pilot;
        public string Second => second;
        public IReadOnlyList<Cargo> Contents => data.cargo;
        public string SavePath { get; set; }

        /// <summary>
        /// Moves into oars.
        /// </summary>
        public void Initialize(Transform main, Transform reference, float level)
        {
            hull = main; referenceHull = reference; waterLevel = level; rest = Quaternion.identity;
            // Collects oars named Oar_<station>_<side> from both the main and reference hulls. It
            // reparents each one to its hull root while keeping its world pose and records its
            // rest local pose. For example, Oar_1_L gives station 1 and side -1, and int.Parse
            // throws if the middle part is not a number.
            foreach (Transform avatar in new[] { hull, referenceHull })
                foreach (Transform t in avatar.GetComponentsInChildren<Transform>(true))
                    if (t.name.StartsWith("Oar_") && t.name.Split('_').Length == 3)
                    {
                        t.SetParent(avatar, true);
                        oars.Add(new Oar
                        {
                            t = t, grip = t.Find("Grip"), rotation = t.localRotation, position = t.localPosition,
                            station = int.Parse(t.name.Split('_')[1]), side = t.name.EndsWith("L") ? -1 : 1
                        });
                    }
            // The save file sits in a folder beside the project's Assets directory rather than in
            // the build's data.
            SavePath = Path.GetFullPath(Path.Combine(Application.dataPath,
                "../AssetsRaw/SaltrockRegion/v04/LocalSave/owned-skiff.json"));
            BuildInteriorMask();
        }
        Mesh interiorMask;
        Material maskMaterial;
        /// <summary>
        /// Slices the Hull mesh with the plane y = 0.035 in boat space, takes the convex hull of
        /// the cut points, shrinks it and fills it to make a dry-interior mask.
        /// </summary>
        void BuildInteriorMask()
        {
            MeshFilter filter = Find(hull, "Hull").GetComponent<MeshFilter>();
            Mesh mesh = filter.sharedMesh;
            Vector3[] local = mesh.vertices.Select(p => transform.InverseTransformPoint(filter.transform.TransformPoint(p))).ToArray();
            int[] tris = mesh.triangles;
            List<Vector2> edge = new List<Vector2>();
            for (int i = 0; i < tris.Length; i += 3)
                for (int edgeIndex = 0; edgeIndex < 3; edgeIndex++)
                {
                    Vector3 a = local[tris[i + edgeIndex]], b = local[tris[i + (edgeIndex + 1) % 3]];
                    // The product is negative only when the edge crosses the plane; edges that
                    // touch it exactly or stay on one side are skipped.
                    if ((a.y - 0.035f) * (b.y - 0.035f) >= 0) continue;
                    // Interpolates to the crossing; with a.y = 0 and b.y = 0.07, t is 0.5.
                    Vector3 p = Vector3.Lerp(a, b, (0.035f - a.y) / (b.y - a.y));
                    edge.Add(new Vector2(p.x, p.z));
                }
            // Edges shared by neighbouring triangles produce repeated points, which Distinct
            // removes. Sorting by x and then z sets up a monotone-chain convex hull.
            edge = edge.Distinct().OrderBy(p => p.x).ThenBy(p => p.y).ToList();
            float Cross(Vector2 a, Vector2 b, Vector2 c) => (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
            // With fewer than three cut points no mask is built, and interiorMask stays null.
            if (edge.Count < 3) return;
            List<Vector2> hullPoints = new List<Vector2>();
            // Builds the lower chain, popping the last point whenever it does not make a strict
            // left turn, which also drops collinear points.
            foreach (Vector2 p in edge)
            {
                while (hullPoints.Count >= 2 && Cross(hullPoints[hullPoints.Count - 2], hullPoints[hullPoints.Count - 1], p) <= 0) hullPoints.RemoveAt(hullPoints.Count - 1);
                hullPoints.Add(p);
            }
            int lower = hullPoints.Count;
            // Builds the upper chain back along the sorted points; the lower guard keeps the lower
            // chain intact.
            for (int i = edge.Count - 2; i >= 0; i--)
            {
                Vector2 p = edge[i];
                while (hullPoints.Count > lower && Cross(hullPoints[hullPoints.Count - 2], hullPoints[hullPoints.Count - 1], p) <= 0) hullPoints.RemoveAt(hullPoints.Count - 1);
                hullPoints.Add(p);
            }
            // The upper chain ends on the first point again, so that duplicate is dropped.
            hullPoints.RemoveAt(hullPoints.Count - 1);
            Vector2 center = hullPoints.Aggregate(Vector2.zero, (a, b) => a + b) / hullPoints.Count;
            // Pulls each point toward the average of the hull points, by 8% along x and 4% along
            // z, so a point 1 unit out on x ends 0.92 out.
            Vector3[] vertices = hullPoints.Select(p => center + Vector2.Scale(p - center, new Vector2(0.92f, 0.96f)))
                .Select(p => new Vector3(p.x, 0.035f, p.y)).ToArray();
            List<int> indices = new List<int>();
            // Fans triangles from vertex 0, with each triangle's winding reversed relative to the
            // hull point order.
            for (int i = 1; i < vertices.Length - 1; i++) { indices.Add(0); indices.Add(i + 1); indices.Add(i); }
            interiorMask = new Mesh { name = "Hull waterline interior" };
            interiorMask.vertices = vertices; interiorMask.triangles = indices.ToArray(); interiorMask.RecalculateBounds();
            maskMaterial = new Material(Shader.Find("Runeward/Travel/SkiffInteriorMask"));
            // Makes one renderer-only copy on each of layers 29 and 30. Neither copy has a
            // collider, so the layer 29 raycasts in Navigable and Blocked never hit them.
            foreach (int mask in new[] { 29, 30 })
            {
                GameObject surface = new GameObject("Dry skiff interior") { layer = mask };
                surface.transform.SetParent(transform, false);
                surface.AddComponent<MeshFilter>().sharedMesh = interiorMask;
                MeshRenderer renderer = surface.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = maskMaterial;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
        }

        /// <summary>
        /// The actor must be non-blank and either be the owner or share the party or the raid with
        /// the owner. A null collection counts as no group.
        /// </summary>
        public static bool MayBoard(string owner, string actor, System.Collections.Generic.ICollection<string> party, System.Collections.Generic.ICollection<string> raid)
            => !string.IsNullOrWhiteSpace(actor) && (actor == owner || (party != null && party.Contains(owner) && party.Contains(actor)) || (raid != null && raid.Contains(owner) && raid.Contains(actor)));

        /// <summary>
        /// The owner can only take the pilot seat. Anyone else can only take the second seat, and
        /// only once the owner is piloting.
        /// </summary>
        public bool TryBoard(string actor, System.Collections.Generic.ICollection<string> party, System.Collections.Generic.ICollection<string> raid, out string reason)
        {
            reason = "";
            if (!MayBoard(Owner, actor, party, raid)) { reason = "Only your party or raid can board."; return false; }
            if (actor == pilot || actor == second) { reason = "Already aboard."; return false; }
            if (actor == Owner) { if (pilot != null) { reason = "Pilot seat occupied."; return false; } pilot = actor; return true; }
            if (pilot != Owner) { reason = "The owner must be aboard to pilot."; return false; }
            if (second != null) { reason = "The skiff has two seats and is full."; return false; }
            second = actor;
            return true;
        }
        public void Leave(string actor)
        {
            // When the pilot leaves, the guest is cleared too and the boat stops. The result is
            // saved either way.
            if (actor == pilot) { pilot = null; second = null; speed = 0; }
            else if (actor == second) second = null;
            Save();
        }
        /// <summary>
        /// The pilot sits at RowSeat1 and the guest at RowSeat0.
        /// </summary>
        public Transform Seat(bool guest = false, bool reference = false) => Find(reference ? referenceHull : hull, guest ? "RowSeat0" : "RowSeat1");
        public Transform Grip(int station, bool left, bool reference = false)
        {
            Transform blade = Find(reference ? referenceHull : hull, $"Oar_{station}_{(left ? "L" : "R")}");
            // Also accepts names that start with "Grip.", and returns null when the oar or its
            // grip is missing.
            return blade == null ? null : blade.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Grip" || t.name.StartsWith("Grip."));
        }

        /// <summary>
        /// Searches the whole hierarchy, inactive objects included, and returns the first match or
        /// null.
        /// </summary>
        static Transform Find(Transform parent, string name)
            => parent.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
        public void Tick(Vector2 input, float heading, float swimSpeed, float dt)
        {
            // Turns toward the heading at no more than 75 degrees per second, and only while
            // piloted.
            if (Piloted) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.Euler(0, heading, 0), 75f * dt);
            // With input 1 and swim speed 2, the target is 5 solo or 7 crewed. Reverse is scaled
            // by 0.35, so input -1 solo gives -1.75.
            float target = Piloted ? input.y * swimSpeed * (Crewed ? crewMultiplier : soloMultiplier) : 0f;
            if (target < 0) target *= 0.35f;
            // Accelerating at 2.4 per second takes about 2.1 seconds to reach 5 from rest.
            speed = Mathf.MoveTowards(speed, target, acceleration * dt);
            Vector3 delta = transform.forward * (speed * dt);
            if (delta.sqrMagnitude > 0)
            {
                // Moves only if the destination is navigable and the swept box is clear; otherwise
                // the boat stops dead.
                if (Navigable(transform.position + delta, transform.rotation) && !Blocked(delta))
                    transform.position += delta;
                else speed = 0;
            }
            phase += Mathf.Abs(speed) * dt * .8f;
            // The stroke reaches full amplitude at a speed of 1.4.
            float stroke = Mathf.Clamp01(Mathf.Abs(speed) / 1.4f);
            foreach (Oar oar in oars)
                if (Piloted && (oar.station == 1 || Crewed))
                {
                    oar.t.localPosition = oar.position;
                    float pull = Mathf.Sin(phase) * 30f * stroke, lift = Mathf.Max(0, Mathf.Cos(phase)) * 13f * stroke;
                    oar.t.localRotation = Quaternion.Euler(0, oar.side * pull, oar.side * lift) * oar.rotation;
                }
                else
                {
                    // Idle oars are stowed at a fixed pose and turned 88 degrees toward the hull.
                    oar.t.localPosition = new Vector3(oar.side * .3f, .42f, oar.station == 0 ? -.45f : .6f);
                    oar.t.localRotation = Quaternion.Euler(0, oar.side * 88, 0) * oar.rotation;
                }
            float roll = Mathf.Sin(Time.time * 1.4f) * .65f;
            foreach (Transform avatar in new[] { hull, referenceHull })
            {
                // Only the visual hulls bob and roll; the root stays level for the physics probes.
                avatar.localPosition = Vector3.up * (Mathf.Sin(Time.time * 1.15f) * .022f);
                avatar.localRotation = rest * Quaternion.Euler(roll * .35f, 0, roll);
            }
            // Pins the root to the water plane after every move.
            transform.position = new Vector3(transform.position.x, waterLevel, transform.position.z);
            saveAge += dt;
            // Autosaves about every three seconds of ticking.
            if (saveAge > 3) { saveAge = 0; Save(); }
        }
        /// <summary>
        /// Keeps positions 10 units inside the ±2000 extent that RegionWorld's grid covers.
        /// </summary>
        public static bool WithinWorld(Vector3 p) => p.x >= -1990 && p.z >= -1990 && p.x <= 1990 && p.z <= 1990;
        public bool Navigable(Vector3 position, Quaternion rotation)
        {
            if (!WithinWorld(position)) return false;
            Vector3[] probes = { Vector3.zero, new Vector3(0, 0, 2.25f), new Vector3(0, 0, -2.25f),
                new Vector3(.55f, 0, 0), new Vector3(-.55f, 0, 0) };
            foreach (Vector3 offset in probes)
            {
                RaycastHit hit = Physics.RaycastAll(position + rotation * offset + Vector3.up * 4, Vector3.down,
                        1000, 1 << 29, QueryTriggerInteraction.Ignore)
                    .Where(h => !h.transform.IsChildOf(transform)).OrderBy(h => h.distance).FirstOrDefault();
                if (!hit.collider || hit.point.y > waterLevel - .52f) return false;
            }
            return true;
        }
        bool Blocked(Vector3 delta)
            => Physics.BoxCastAll(transform.position + Vector3.up * .18f, new Vector3(.57f, .28f, 2.15f),
                    delta.normalized, transform.rotation, delta.magnitude + .03f, 1 << 29,
                    QueryTriggerInteraction.Ignore)
                .Any(h => !h.transform.IsChildOf(transform) && !h.collider.GetComponent<CharacterController>());

        [System.Serializable] public class Cargo { public string item; public int count; }
        [System.Serializable]
        public class SaveData
        {
            public int version = 1;
            public string owner = "local-player";
            public string boatId = "owned-skiff";
            public UnityEngine.Vector3 position;
            public float yaw;
            public List<Cargo> cargo = new List<Cargo>();
        }
        public SaveData data = new SaveData();
        public bool Load()
        {
            // Rejects a wrong version or owner, a non-finite position or an out-of-world position
            // by throwing into the catch. That leaves the file in place and the current data
            // unchanged.
            if (!File.Exists(SavePath)) return false;
            try
            {
                SaveData loadedData = UnityEngine.JsonUtility.FromJson<SaveData>(File.ReadAllText(SavePath));
                if (loadedData == null || loadedData.version != 1 || loadedData.owner != "local-player"
                    || !Finite(loadedData.position) || !WithinWorld(loadedData.position))
                    throw new InvalidDataException("Invalid local boat save");
                data = loadedData;
                // A save with no cargo list gets an empty one, and null, blank or non-positive
                // entries are dropped.
                data.cargo ??= new List<Cargo>();
                data.cargo.RemoveAll(c => c == null || string.IsNullOrWhiteSpace(c.item) || c.count <= 0);
                transform.SetPositionAndRotation(data.position, Quaternion.Euler(0, data.yaw, 0));
                return true;
            }
            catch (System.Exception error)
            {
                UnityEngine.Debug.LogWarning("Boat save retained but could not load: " + error.Message);
                return false;
            }
        }
        static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
        public void Save()
        {
            // Does nothing until a save path is set.
            if (string.IsNullOrEmpty(SavePath)) return;
            data.position = transform.position; data.yaw = transform.eulerAngles.y;
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
            // Writes to a temporary file first. An existing save is replaced and kept as
            // .previous, and a first save is simply moved into place.
            string temporary = SavePath + ".tmp";
            File.WriteAllText(temporary, UnityEngine.JsonUtility.ToJson(data, true));
            if (File.Exists(SavePath)) File.Replace(temporary, SavePath, SavePath + ".previous");
            else File.Move(temporary, SavePath);
        }
        public bool Deposit(string actor, string item, int count)
        {
            // Only the owner can deposit, and only a positive count of a named item.
            if (actor != Owner || string.IsNullOrWhiteSpace(item) || count <= 0) return false;
            Cargo holding = data.cargo.FirstOrDefault(c => c.item == item);
            // Refuses an add that would overflow; for example, a holding of int.MaxValue - 5
            // rejects a count of 6.
            if (holding != null && holding.count > int.MaxValue - count) return false;
            if (holding == null) data.cargo.Add(new Cargo { item = item, count = count });
            else holding.count += count;
            Save();
            return true;
        }
        public bool Withdraw(string actor, string item, int count)
        {
            Cargo holding = data.cargo.FirstOrDefault(c => c.item == item);
            // Fails for anyone but the owner, for a missing item, for a non-positive count or when
            // there are too few items.
            if (actor != Owner || holding == null || count <= 0 || holding.count < count) return false;
            holding.count -= count;
            // Empty stacks are removed so the cargo list never keeps zero counts.
            if (holding.count == 0) data.cargo.Remove(holding);
            Save();
            return true;
        }
        void OnApplicationQuit() => Save();
        /// <summary>
        /// Frees the mask mesh and material that BuildInteriorMask created.
        /// </summary>
        void OnDestroy() { if (interiorMask) Destroy(interiorMask); if (maskMaterial) Destroy(maskMaterial); }
        /// <summary>
        /// Per-oar rest pose, station number and side sign, -1 for left and +1 for right.
        /// </summary>
        class Oar { public Transform t, grip; public Quaternion rotation; public Vector3 position; public int station; public int side; }
    }

    public sealed class TravelBreath : MonoBehaviour
    {
        public float capacity = 60f;
        public float remaining = 60f;
        public float refillPerSecond = 15f;
        public float damageInterval = 2f;
        public float damageFraction = 0.1f;
        public int damageTicks;
        TravelControls owner;
        float damageClock;
        /// <summary>
        /// True only once the air is used up while the owner is submerged and alive.
        /// </summary>
        public bool IsDrowning => remaining <= 0f && owner && owner.submerged && !owner.dead;
        /// <summary>
        /// The divisor has a floor of 0.1, so a zero capacity cannot divide by zero.
        /// </summary>
        public float Fraction => Mathf.Clamp01(remaining / Mathf.Max(0.1f, capacity));
        public void Initialize(TravelControls controls)
        {
            owner = controls;
            ResetAir();
        }
        public void ResetAir()
        {
            remaining = capacity;
            damageClock = 0f;
        }
        /// <summary>
        /// Air falls by one unit per second of dt, and surfacing refills it at refillPerSecond and
        /// resets the damage clock. Only the part of dt left after the air runs out adds to
        /// drowning time. For example, 0.3 air with dt 0.5 gives 0.2 seconds of drowning.
        /// </summary>
        public void Tick(bool underwater, float dt)
        {
            if (!owner || owner.dead || dt <= 0f) return;
            if (!underwater)
            {
                remaining = Mathf.Min(capacity, remaining + refillPerSecond * dt);
                damageClock = 0f;
                return;
            }
            float breathing = Mathf.Min(remaining, dt);
            remaining -= breathing;
            float drowning = dt - breathing;
            if (remaining > 0f) return;
            damageClock += drowning;
            // Each full interval removes damageFraction of max health, clamped at zero. The loop
            // catches up on several intervals after a long frame and stops once the owner dies.
            while (damageClock >= damageInterval && !owner.dead)
            {
                damageClock -= damageInterval;
                ExplorerController player = owner.world.player;
                player.ApplyServerVitals(Mathf.Max(0f, player.Health - player.MaxHealth * damageFraction),
                    player.Mana, player.Level, player.MaxHealth);
                damageTicks++;
                if (player.Health <= 0f) owner.Die();
            }
        }
    }
}
