/*
 * Provides three pieces: a path-to-asset library loaded from Resources; hero-centred streaming of
 * chunk scenes on a 40×40 grid of 100-unit cells spanning -2000 to 2000 on x and z; and two helper
 * views for a camp and a boat wake. RegionWorld loads the chunk cells around a focus point, and
 * for each cell it keeps a global shader texture, a collision proxy and a distant-prop group in
 * step with the cell's loaded state. Warps and first placement reuse that streaming, then ray-cast
 * the loaded chunk terrain to find ground. Only one refresh runs at a time, guarded by busy.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using StylizedWater3;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MeldeMex.LorbeVia.RegionV7
{
    public sealed class SharedAssetLibrary : ScriptableObject
    {
        [System.Serializable] public class Entry { public string path; public Object asset; }
        public Entry[] entries;
        public Shader[] runtimeShaders;
        private static SharedAssetLibrary current;
        private Dictionary<string, Object> lookup;
        /// <summary>
        /// The library is cached in the static field after the first load. This throws if the
        /// library is absent, lists no shaders, or any listed shader is null.
        /// </summary>
        public static void PrepareRuntime()
        {
            if (!current) current = Resources.Load<SharedAssetLibrary>("SharedWorld/v01/AssetLibrary");
            if (!current || current.runtimeShaders == null || current.runtimeShaders.Length == 0)
                throw new System.InvalidOperationException("The standalone runtime shader library is missing.");
            foreach (var shader in current.runtimeShaders)
                if (!shader) throw new System.InvalidOperationException("A packaged runtime shader is missing.");
        }
        public static T Load<T>(string path) where T : Object
        {
            if (!current) current = Resources.Load<SharedAssetLibrary>("SharedWorld/v01/AssetLibrary");
            if (!current) throw new System.InvalidOperationException("The standalone world asset library is missing.");
            // The lookup is built once, on first use. For duplicate paths the later entry wins,
            // and entries added afterwards are not seen.
            if (current.lookup == null)
            {
                current.lookup = new Dictionary<string, Object>();
                foreach (var entry in current.entries) current.lookup[entry.path] = entry.asset;
            }
            // An asset of the wrong type throws the same exception as a missing one.
            if (current.lookup.TryGetValue(path, out Object asset) && asset is T typed) return typed;
            throw new System.InvalidOperationException("Standalone world resource is missing: " + path);
        }
    }

    // Hero-centered scene streaming for visiting nearby real regions.
    public sealed class RegionWorld : MonoBehaviour
    {
        public TundraMapDefinition map;
        public ExplorerController player;
        public float loadRadius = 320f;
        public Vector3 spawn;
        public Camera referenceCamera;
        public bool split;
        public Transform distantProps;
        public Transform terrainCollision;
        public int loadedCount;
        public bool busy;
        public Transform inspectionFocus;
        /// <summary>
        /// Maps each cell index (z*40+x) to its additively loaded chunk scene.
        /// </summary>
        private readonly Dictionary<int, Scene> loaded = new();
        /// <summary>
        /// One texel per grid cell, white when loaded and black otherwise. It is linear and
        /// point-filtered, so shaders can read exact per-cell values.
        /// </summary>
        private Texture2D loadedCells;
        /// <summary>
        /// The Time.time at which Update may start its next refresh.
        /// </summary>
        private float next;
        private Vector3 destination;
        private bool warping;
        public bool Ready { get; private set; }

        private IEnumerator Start()
        {
            loadedCells = new Texture2D(40, 40, TextureFormat.RFloat, false, true)
            { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            // new Color[1600] is all zeros, so every cell starts out marked unloaded before the
            // texture is published globally.
            loadedCells.SetPixels(new Color[1600]); loadedCells.Apply();
            Shader.SetGlobalTexture("_RegionLoadedCells", loadedCells);
            player.enabled = false; destination = spawn;
            // The spawn cell has to be loaded, and its colliders synced, before
            // ResolveGroundPosition can find ground there.
            yield return RefreshAt(spawn);
            Physics.SyncTransforms();
            player.PlaceAt(ResolveGroundPosition(spawn), 30f);
            referenceCamera = new GameObject("Inactive comparison camera").AddComponent<Camera>();
            referenceCamera.enabled = false; SetSplit(false); Ready = true;
        }
        private void SetLoaded(int i, bool value)
        {
            // Example: cell 843 is the texel at (3, 21). Apply(false) uploads the change
            // immediately on each call.
            loadedCells.SetPixel(i % 40, i / 40, value ? Color.white : Color.black);
            loadedCells.Apply(false);
            Transform collision = terrainCollision ? terrainCollision.Find("Cell_" + i) : null;
            // A cell's collision proxy stays active only while the real chunk is not loaded.
            if (collision) collision.gameObject.SetActive(!value);
        }
        private void OnDestroy()
        {
            // Resets the global texture so that shaders see no loaded cells once this world is
            // gone.
            Shader.SetGlobalTexture("_RegionLoadedCells", Texture2D.blackTexture);
            if (loadedCells) Destroy(loadedCells);
        }
        /// <summary>
        /// The argument is unused: the player camera is always reset to the full viewport with
        /// layer 30 culled, and the reference camera is kept off.
        /// </summary>
        public void SetSplit(bool ignored)
        {
            // Comparison feeds are never displayed; inspection follows the review target.
            split = false;
            if (player && player.cameraTransform)
            {
                var cam = player.cameraTransform.GetComponent<Camera>();
                cam.rect = new Rect(0, 0, 1, 1);
                cam.cullingMask &= ~(1 << 30);
            }
            if (referenceCamera) referenceCamera.enabled = false;
        }

        private void Update()
        {
            // Refreshes at most every 0.75 s and never while one is already running. It centres on
            // inspectionFocus when that is set, otherwise on the player.
            if (!Ready || busy || Time.time < next) return;
            next = Time.time + .75f;
            StartCoroutine(RefreshAt(inspectionFocus ? inspectionFocus.position : player.transform.position));
        }

        /// <summary>
        /// Waits out any running refresh so that two refreshes never interleave their loads and
        /// unloads.
        /// </summary>
        public IEnumerator PrepareAt(Vector3 point)
        {
            while (busy) yield return null;
            yield return RefreshAt(point);
        }

        public void Warp(int index)
        {
            if (!busy && !warping) StartCoroutine(WarpTo(RegionLayout.Spot(index)));
        }

        public Vector3 ResolveGroundPosition(Vector3 p)
        {
            // Converts world x and z to a cell. Example: (-1950, 150) gives cx 0 and cz 21, so i =
            // 840.
            int cx = Mathf.FloorToInt((p.x + 2000f) / 100f), cz = Mathf.FloorToInt((p.z + 2000f) / 100f);
            int i = cz * 40 + cx;
            if (cx < 0 || cx >= 40 || cz < 0 || cz >= 40 || !loaded.TryGetValue(i, out Scene scene) || !scene.isLoaded)
                throw new System.InvalidOperationException("Placement requires the destination terrain to be loaded");
            foreach (var root in scene.GetRootGameObjects())
            {
                var chunk = root.GetComponent<TundraChunk>();
                if (!chunk || !chunk.terrain) continue;
                var collider = chunk.terrain.GetComponent<MeshCollider>();
                // The ray starts at y 2000 and runs 4000 down, covering heights from 2000 to
                // -2000. The result is lifted 0.25 above the hit.
                if (collider && collider.Raycast(new Ray(new Vector3(p.x, 2000f, p.z), Vector3.down), out RaycastHit hit, 4000f))
                    return new Vector3(p.x, hit.point.y + .25f, p.z);
            }
            throw new System.InvalidOperationException("Destination terrain has no collision surface");
        }

        private IEnumerator WarpTo(Vector3 p)
        {
            warping = true;
            var controls = FindAnyObjectByType<TravelControls>();
            // Controls are off while terrain loads. The finally block re-enables them only if the
            // teleport completed and they were on before; if placement throws, they stay disabled.
            bool wasEnabled = controls.enabled; bool completed = false;
            controls.testInput = true; controls.injected = default;
            // The player is taken out of any vehicle before moving, and injected input is cleared.
            controls.vehicles.ExitForDeathOrRevive();
            controls.enabled = false;   // prevent any pre-teleport input/physics integration
            try
            {
                yield return RefreshAt(p);
                Physics.SyncTransforms();
                controls.Teleport(ResolveGroundPosition(p));
                completed = true;
            }
            finally
            {
                controls.testInput = false;
                controls.enabled = completed && wasEnabled;
                warping = false;
            }
        }

        /// <summary>
        /// Loads cells ring by ring by Chebyshev distance, so the centre cell arrives first; the
        /// loaded area is a square, not a circle. Example: loadRadius 320 gives cr 4, so up to 9×9
        /// = 81 cells. Any loaded cell outside that square is then unloaded.
        /// </summary>
        private IEnumerator RefreshAt(Vector3 p)
        {
            busy = true;
            var needed = new HashSet<int>();
            int cx = Mathf.FloorToInt((p.x + 2000f) / 100f), cz = Mathf.FloorToInt((p.z + 2000f) / 100f);
            int cr = Mathf.CeilToInt(loadRadius / 100f);
            for (int r = 0; r <= cr; r++)
            for (int z = cz - r; z <= cz + r; z++)
            for (int x = cx - r; x <= cx + r; x++)
            {
                // Skips cells off the grid, as well as cells that belong to a different ring than
                // r.
                if (x < 0 || x >= 40 || z < 0 || z >= 40 || Mathf.Max(Mathf.Abs(x - cx), Mathf.Abs(z - cz)) != r)
                    continue;
                int i = z * 40 + x;
                needed.Add(i);
                if (!loaded.ContainsKey(i))
                {
                    string path = map.chunkScenes[i];
                    var scene = SceneManager.GetSceneByPath(path);
                    // The load is skipped if another path already has this scene open. The scene
                    // is looked up again afterwards so that the stored handle refers to the loaded
                    // scene.
                    if (!scene.isLoaded) yield return SceneManager.LoadSceneAsync(path, LoadSceneMode.Additive);
                    scene = SceneManager.GetSceneByPath(path);
                    loaded[i] = scene; SetLoaded(i, true);
                    Transform collection = distantProps ? distantProps.Find("Cell_" + i) : null;
                    if (collection) collection.gameObject.SetActive(false);
                }
            }
            // The keys are copied first, because the loop removes entries from loaded.
            var remove = loaded.Keys.Where(i => !needed.Contains(i)).ToList();
            foreach (var i in remove)
            {
                // The cell is marked unloaded and its proxy collision and props are restored
                // before the scene unloads, so the area is never left without them.
                SetLoaded(i, false);
                Transform collection = distantProps ? distantProps.Find("Cell_" + i) : null;
                if (collection) collection.gameObject.SetActive(true);
                if (loaded[i].isLoaded) yield return SceneManager.UnloadSceneAsync(loaded[i]);
                loaded.Remove(i);
            }
            loadedCount = loaded.Count; busy = false;
        }
        private void OnGUI()
        {
            if (!Ready) GUI.Box(new Rect(Screen.width / 2 - 190, 20, 380, 32), "Loading Saltrock regional detail...");
        }
    }

    public sealed class SharedCampView : MonoBehaviour
    {
        private LineRenderer ring;
        private Light glow;
        private Material material;
        public GameObject Fire { get; private set; }
        public bool Lit { get; private set; }
        /// <summary>
        /// Looks up the fire and light by child name, then builds a 128-point closed ring of radius
        /// camp.radius around camp.fire.
        /// </summary>
        public void Initialize(MeldeMex.LorbeVia.RegionV7.RealmV1.RealmCamp camp)
        {
            Fire = transform.Find("Hearth Fire")?.gameObject;
            glow = GetComponentsInChildren<Light>(true).FirstOrDefault(l => l.name == "Warm flickering hearth light");
            var go = new GameObject("Shared warmth boundary"); go.transform.SetParent(transform, false); go.layer = 29;
            ring = go.AddComponent<LineRenderer>(); ring.useWorldSpace = true; ring.loop = true;
            ring.positionCount = 128; ring.widthMultiplier = .055f;
            // This material belongs to this component and is destroyed in OnDestroy.
            material = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            material.SetColor("_BaseColor", new Color(1, .65f, .19f)); ring.sharedMaterial = material;
            for (int i = 0; i < 128; i++)
            {
                float angle = i / 128f * Mathf.PI * 2f;
                var p = new Vector3(camp.fire.x + Mathf.Cos(angle) * camp.radius, camp.fire.y + 8, camp.fire.z + Mathf.Sin(angle) * camp.radius);
                // Each point is dropped from 8 above the fire height, up to 20 units, onto layer
                // 29 only. On a miss it falls back to RegionLayout.Height. Points sit 0.055 above
                // the surface.
                if (Physics.Raycast(p, Vector3.down, out RaycastHit hit, 20f, 1 << 29, QueryTriggerInteraction.Ignore)) p.y = hit.point.y + .055f;
                else p.y = RegionLayout.Height(p.x, p.z) + .055f;
                ring.SetPosition(i, p);
            }
            SetLit(camp.lit);
        }
        public void SetLit(bool lit)
        {
            Lit = lit;
            if (Fire) Fire.SetActive(lit);
            if (ring) ring.enabled = lit;
        }
        private void Update()
        {
            // Flicker around 2.4 of about ±0.425, since Perlin noise stays roughly within 0 to 1.
            if (glow && Lit) glow.intensity = 2.4f + (Mathf.PerlinNoise(MeldeMex.LorbeVia.RegionV7.RealmV1.SaltrockRealm.WaterSeconds * 5.1f, 2.9f) - .5f) * .85f;
        }
        private void OnDestroy() { if (material) Destroy(material); }
    }

    /// <summary>
    /// Order 210 runs after scripts with lower order, so the boat has already moved this frame.
    /// </summary>
    [DefaultExecutionOrder(210)]
    public sealed class SharedBoatWake : MonoBehaviour
    {
        private TravelBoat boat;
        private TrailRenderer[] trails;
        private Vector3 previous;
        private bool placed;
        public bool Emitting { get; private set; }
        public float LongestTrail { get; private set; }
        public void Initialize(TravelBoat owner)
        {
            // The trails are gathered once. Each trail lasts at most 3 s and starts out cleared
            // and not emitting.
            boat = owner; trails = GetComponentsInChildren<TrailRenderer>();
            foreach (var trail in trails)
            {
                trail.emitting = false; trail.time = Mathf.Min(trail.time, 3f); trail.Clear();
            }
            foreach (var effect in GetComponentsInChildren<DynamicEffect>()) effect.UpdateMaterial();
            Place();
        }
        private void Place()
        {
            if (!boat) return;
            var flat = Quaternion.Euler(0, boat.transform.eulerAngles.y, 0);
            // Sits 1.8 units behind the boat along its yaw only, flattened to y 0.
            var point = boat.transform.position + flat * (Vector3.back * 1.8f);
            point.y = 0f;
            // Counts as a jump on the first placement or after a move of more than 12 units, and
            // the trails are then cleared so no streak is drawn across the gap.
            bool teleported = !placed || Vector3.Distance(previous, point) > 12f;
            transform.SetPositionAndRotation(point, flat);
            previous = point; placed = true;
            // Emits only while the boat is active and |speed| exceeds 0.18.
            Emitting = boat.gameObject.activeInHierarchy && Mathf.Abs(boat.speed) > .18f;
            LongestTrail = 0f;
            foreach (var trail in trails)
            {
                if (teleported) trail.Clear();
                trail.emitting = Emitting;
                LongestTrail = Mathf.Max(LongestTrail, trail.bounds.size.magnitude);
            }
        }
        private void LateUpdate()
        {
            // The wake removes itself once its boat is destroyed.
            if (!boat) { Destroy(gameObject); return; }
            Place();
        }
        private void OnDisable()
        {
            // trails is null until Initialize runs, so disabling before then does nothing.
            if (trails == null) return;
            foreach (var trail in trails) { trail.emitting = false; trail.Clear(); }
            Emitting = false;
        }
    }
}
