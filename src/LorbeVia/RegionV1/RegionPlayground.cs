/*
 * RegionLayout describes a square map 4000 units wide with its centre at the origin. The map is
 * split into 100-unit cells, giving 40 per side. From named places, a coastline polygon, road
 * polylines, lakes and noise it works out terrain height, splat weights and area names.
 * RegionWorld loads additive chunk scenes for the cells around the player every 0.75 seconds and
 * unloads the rest. It records each cell's state in a global 40x40 texture and swaps coarse
 * collision and distant props for each cell. RegionTour's F8 menu warps to a place through
 * RegionWorld.Warp, which loads the target cells before teleporting. RegionFoliage draws instanced
 * mesh batches every frame.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MeldeMex.LorbeVia.RegionV1
{
    public static class RegionLayout
    {
        /// <summary>
        /// Size spans the whole map with the origin at its centre, so x and z run from -2000 to
        /// 2000. Size / Cell gives the 40 cells per side that RegionWorld uses as a literal.
        /// </summary>
        public const float Size = 4000f, Cell = 100f;
        /// <summary>
        /// Names[i] is the label for Places[i], and the tour menu passes that shared index to Warp
        /// and Spot.
        /// </summary>
        public static readonly string[] Names = { "Whalebone Shore", "Crystal Spires", "The Great Brine", "Saltcutter Camp", "Brine Queen's Pool",
            "Knut Salt-Beard", "Valorakk South Gate", "Valorakk Harbor", "Brine Pits", "Titan Valley Pass" };
        public static readonly Vector2[] Places =
        {
            new Vector2(-880,-1240), new Vector2(-680,440), new Vector2(-1100,-440), new Vector2(1000,-280), new Vector2(850,-720),
            new Vector2(0,-1280), new Vector2(480,280), new Vector2(1240,620), new Vector2(1280,1320), new Vector2(-240,1540)
        };
        /// <summary>
        /// The edge loop in CoastDistance joins the last point back to the first, closing the
        /// polygon. Points inside it are land and points outside are sea.
        /// </summary>
        static readonly Vector2[] Coast =
        {
            new Vector2(-960,2100), new Vector2(-800,1350), new Vector2(-940,900), new Vector2(-1190,610), new Vector2(-1310,200), new Vector2(-1400,-120),
            new Vector2(-1620,-500), new Vector2(-1450,-1040), new Vector2(-1150,-1520), new Vector2(-480,-1640), new Vector2(80,-1540), new Vector2(640,-1420),
            new Vector2(1080,-1150), new Vector2(1340,-750), new Vector2(1410,-300), new Vector2(1300,100), new Vector2(1430,620), new Vector2(1600,1000),
            new Vector2(2100,1310), new Vector2(2100,2100)
        };
        /// <summary>
        /// Roads reuse Places entries so that routes run through the named locations. Each array is
        /// an open polyline measured segment by segment.
        /// </summary>
        public static readonly Vector2[][] Roads =
        {
            new []{Places[0],new Vector2(-840,-1030),new Vector2(-1040,-800),new Vector2(-1180,-420),new Vector2(-1100,-30),
                Places[1],new Vector2(-280,330),Places[6],new Vector2(480,760),new Vector2(480,1360),Places[9]},
            new []{Places[0],new Vector2(-400,-1350),Places[5],new Vector2(360,-1280),new Vector2(840,-1010),new Vector2(960,-650),
                Places[3],new Vector2(1120,170),new Vector2(1140,580),Places[7]},
            new []{Places[6],new Vector2(480,625),new Vector2(1100,625),new Vector2(1120,1060),Places[8]},
            new []{Places[1],new Vector2(-960,-150),new Vector2(-1050,-460)},
            new []{Places[3],new Vector2(800,-420),new Vector2(850,-750)},
            new []{new Vector2(480,760),new Vector2(480,625),new Vector2(1060,625),Places[7]}
        };
        /// <summary>
        /// Lifts the spawn point 0.25 units above the terrain height at that place.
        /// </summary>
        public static Vector3 Spot(int i) { var p = Places[i]; return new Vector3(p.x, Height(p.x, p.y) + 0.25f, p.y); }
        /// <summary>
        /// Projects p onto segment ab, clamps the parameter to [0,1] and returns the distance to
        /// that nearest point. The Max guards zero-length segments. For example, p=(5,5), a=(0,0),
        /// b=(10,0) gives t=0.5, nearest point (5,0) and distance 5.
        /// </summary>
        public static float Segment(Vector2 p, Vector2 a, Vector2 b) { var v = b - a; float t = Mathf.Clamp01(Vector2.Dot(p - a, v) / Mathf.Max(0.01f, v.sqrMagnitude)); return Vector2.Distance(p, a + v * t); }
        /// <summary>
        /// Brute-force minimum over every segment of every route. Height and Weights call it once
        /// per sample.
        /// </summary>
        public static float Road(float x, float z)
        {
            Vector2 p = new Vector2(x, z); float d = 9999f;
            foreach (var route in Roads) for (int i = 1; i < route.Length; i++) d = Mathf.Min(d, Segment(p, route[i - 1], route[i]));
            return d;
        }
        /// <summary>
        /// Even-odd ray test toward +x combined with the nearest edge distance. The result is
        /// positive inside the coastline (land) and negative outside (sea).
        /// </summary>
        static float CoastDistance(Vector2 p)
        {
            bool inside = false; float d = 9999f;
            for (int i = 0, j = Coast.Length - 1; i < Coast.Length; j = i++)
            {
                var a = Coast[i]; var b = Coast[j];
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
                d = Mathf.Min(d, Segment(p, a, b));
            }
            return inside ? d : -d;
        }
        /// <summary>
        /// Scaled radial distance: 1 on the ellipse with semi-axes r, below 1 inside it.
        /// </summary>
        static float Lake(Vector2 p, Vector2 c, Vector2 r) => new Vector2((p.x - c.x) / r.x, (p.y - c.y) / r.y).magnitude;
        public static bool City(float x, float z) => x > 0f && x < 1050f && z > 350f && z < 1300f;
        /// <summary>
        /// Adjustments are applied in a fixed order: coast slope, noise, northern mountains, harbor
        /// flattening, lakes, road grading, bridge. Each later step blends over the earlier result.
        /// </summary>
        public static float Height(float x, float z)
        {
            Vector2 p = new Vector2(x, z); float water = CoastDistance(p);
            float noise = Mathf.PerlinNoise(x * 0.003f + 54.8f, z * 0.003f + 71.4f);
            // Land rises 0.12 per unit from the coast and caps at 23 about 192 units in. The sea
            // floor drops 0.13 per unit and caps at -85 about 654 units out.
            float y = water < 0f ? -Mathf.Min(85f, -water * 0.13f) : Mathf.Min(23f, water * 0.12f);
            // Noise of ±4.5 fades in over the first 70 units of land, so shorelines stay smooth.
            if (water > 12f) y += (noise - 0.5f) * 9f * Mathf.Clamp01(water / 70f);
            if (water > 70f)
            {
                // Mountains ramp in between z 1070 and 1710, adding 75 to 205 units scaled by
                // squared noise.
                float north = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1070f, 1710f, z));
                y += north * (75f + 130f * Mathf.Pow(Mathf.PerlinNoise(x * .006f + 13, z * .006f + 19), 2f));
            }
            // Distance inside the rectangle x -80..1120, z 260..1380, turned into a blend over 90
            // units that goes negative and clamps to 0 outside. At x=-35, z=800 the distance is
            // 45, so the blend is 0.5 and the height sits halfway toward 25.
            float harbor = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Min(Mathf.Min(x + 80f, 1120f - x), Mathf.Min(z - 260f, 1380f - z)) / 90f));
            y = Mathf.Lerp(y, 25f, harbor);
            // Each Vector4 holds a centre (x, z) and the radii (x, z) of an elliptical lake.
            var lakes = new[] { new Vector4(-640, -440, 400, 260), new Vector4(560, -720, 245, 175), new Vector4(-450, -1060, 180, 105),
                new Vector4(170, -1130, 100, 75), new Vector4(-1040, 160, 105, 65) };
            // Inside 0.78 of the radius the floor is -8. It blends back to the existing height by
            // 1.25.
            foreach (var l in lakes) { float d = Lake(p, new Vector2(l.x, l.y), new Vector2(l.z, l.w)); if (d < 1.25f) y = Mathf.Lerp(-8f, y, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.78f, 1.25f, d))); }
            float road = Road(x, z);
            // Within 24 units of a road, and more than 15 units inland, ground is graded toward a
            // target. North of z 1100 the target climbs from 26 to 100 over 800 units. In the city
            // it is 25, elsewhere min(22, water*0.1). The target is fully applied within 8 units
            // of the road.
            if (road < 24f && water > 15f) y = Mathf.Lerp(z > 1100 ? Mathf.Lerp(26f, 100f, Mathf.Clamp01((z-1100f)/800f)) : City(x, z) ? 25f : Mathf.Min(22f, water * .1f), y, Mathf.SmoothStep(0, 1, Mathf.InverseLerp(8, 24, road)));
            // Bridge ramp on land inside x 1020..1440, z 375..870. The deck falls from 25 at
            // x≤1040 to 2.7 at x≥1290 and blends in over 45 units from the rectangle's edge.
            if (water > 0f && x > 1020f && x < 1440f && z > 375f && z < 870f)
            {
                float bridge = Mathf.Min(Mathf.Min(x - 1020f, 1440f - x), Mathf.Min(z - 375f, 870f - z));
                var deck = Mathf.Lerp(25f, 2.7f, Mathf.Clamp01((x - 1040f) / 250f));
                y = Mathf.Lerp(y, deck, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(bridge / 45f)));
            }
            return y;
        }
        /// <summary>
        /// Packs unnormalized splat weights as r=beach, g=stone, b=path, a=grass. Beach is full at
        /// height 2 or below and gone by 13. Path is full within 5 units of a road and gone by 13.
        /// Stone grows from height 40 to a 0.7 cap at 110.
        /// </summary>
        public static Color Weights(float x, float z, float height)
        {
            float path = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(5f, 13f, Road(x, z)));
            float beach = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(2f, 13f, height));
            float stone = Mathf.Clamp01((height - 40f) / 70f) * .7f;
            float grass = Mathf.Clamp01(.55f + Mathf.PerlinNoise(x * .008f + 15, z * .008f + 23) * .5f) * (1 - beach) * (1 - path);
            return new Color(beach, stone, path, grass);
        }
        /// <summary>
        /// The first matching test wins, so order decides overlaps: for example, the city rectangle
        /// is checked before the harbor and the Titan Valley band. Anything unmatched is named by
        /// the sign of Height.
        /// </summary>
        public static string Area(float x, float z)
        {
            if (City(x, z)) return "Valorakk"; if (x > 1080f && z > 350f && z < 940f) return "Valorakk Harbor";
            if (z > 1100f) return x > 800f ? "Brine Pits" : "Titan Valley Pass"; if (z < -1130f) return x < -250f ? "Whalebone Shore" : "Salt-Beard's Coast";
            if (x < -350f && z > 70f && z < 900f) return "Crystal Spires"; if (x < -300f && z < 70f) return "The Great Brine";
            if (x > 750f && z > -550f && z < 300f) return "Saltcutter Camp"; if (x > 200f && z < -500f) return "Brine Queen's Pool";
            return Height(x, z) < 0f ? "Saltrock Coastal Waters" : "Saltrock Flats";
        }
    }

    public sealed class RegionWorld : MonoBehaviour
    {
        public TundraMapDefinition map;
        public ExplorerController player;
        public Vector3 spawn;
        public float loadRadius = 320f;
        public Camera referenceCamera;
        public bool split;
        public Transform distantProps, terrainCollision;
        /// <summary>
        /// Cell index (z*40 + x) mapped to the scene loaded for it.
        /// </summary>
        readonly Dictionary<int, Scene> loaded = new Dictionary<int, Scene>();
        Texture2D loadedCells;
        /// <summary>
        /// Set only once the spawn cells have loaded; Update, the tour menu and the loading overlay
        /// all check it.
        /// </summary>
        public bool Ready { get; private set; }
        public int loadedCount;
        /// <summary>
        /// True while RefreshAt runs. Update and Warp skip while it is set, so refreshes don't
        /// overlap.
        /// </summary>
        public bool busy;
        /// <summary>
        /// Time of the next allowed periodic refresh.
        /// </summary>
        float next;

        /// <summary>
        /// The player stays disabled until the spawn cells are in. SyncTransforms makes the new
        /// colliders visible to physics before PlaceAt runs.
        /// </summary>
        IEnumerator Start()
        {
            loadedCells = new Texture2D(40, 40, TextureFormat.RGBA32, false, true)
            {
                filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp
            };
            // A zeroed array marks all 1600 cells as not loaded before any scene arrives.
            loadedCells.SetPixels(new Color[1600]); loadedCells.Apply();
            Shader.SetGlobalTexture("_RegionLoadedCells", loadedCells);
            player.enabled = false;
            destination = spawn;
            yield return RefreshAt(spawn);
            Physics.SyncTransforms(); player.PlaceAt(spawn, 30f);
            referenceCamera = new GameObject("Inactive comparison camera").AddComponent<Camera>();
            referenceCamera.enabled = false;
            SetSplit(false); Ready = true;
        }
        /// <summary>
        /// Writes white or black at pixel (x, z) of the cell. Apply uploads the texture on each
        /// call. The coarse collision body for the cell is hidden while its detailed scene is
        /// loaded and shown again after.
        /// </summary>
        void SetLoaded(int i, bool value)
        {
            loadedCells.SetPixel(i % 40, i / 40, value ? Color.white : Color.black);
            loadedCells.Apply(false);
            var body = terrainCollision ? terrainCollision.Find("Cell_" + i) : null;
            if (body) body.gameObject.SetActive(!value);
        }
        void OnDestroy()
        {
            Shader.SetGlobalTexture("_RegionLoadedCells", Texture2D.blackTexture);
            if (loadedCells) Destroy(loadedCells);
        }

        /// <summary>
        /// The argument is ignored. The player camera always ends up full-screen with layer 30
        /// culled, and the comparison camera stays off.
        /// </summary>
        public void SetSplit(bool ignored)
        {
            split = false;
            if (player && player.cameraTransform)
            {
                var c = player.cameraTransform.GetComponent<Camera>(); c.rect = new Rect(0, 0, 1, 1);
                c.cullingMask &= ~(1 << 30);
            }
            if (referenceCamera) referenceCamera.enabled = false;
        }

        void Update()
        {
            // Throttles refreshes to one start every 0.75 seconds, at the player's current
            // position.
            if (!Ready || busy || Time.time < next) return;
            next = Time.time + .75f; StartCoroutine(RefreshAt(player.transform.position));
        }
        bool warping;
        public void Warp(int index)
        {
            if (!busy && !warping) StartCoroutine(WarpTo(RegionLayout.Spot(index)));
        }
        /// <summary>
        /// Zeroes injected input and takes the player out of vehicles. It then loads the
        /// destination cells before teleporting 0.35 units above Spot, so the player lands with
        /// colliders present.
        /// </summary>
        IEnumerator WarpTo(Vector3 p)
        {
            warping = true;
            var controls = FindAnyObjectByType<TravelControls>();
            controls.testInput = true; controls.injected = new TravelControls.InputFrame();
            controls.vehicles.ExitForDeathOrRevive();
            yield return RefreshAt(p);
            Physics.SyncTransforms(); controls.Teleport(p + Vector3.up * .35f); controls.testInput = false;
            warping = false;
        }
        /// <summary>
        /// Cell coordinates come from shifting by half the map size. For example, x=-880, z=-1240
        /// gives cx=11, cz=7, i=291. loadRadius 320 gives radius 4, so up to a 9x9 block of cells
        /// is needed.
        /// </summary>
        IEnumerator RefreshAt(Vector3 p)
        {
            busy = true;
            var needed = new HashSet<int>();
            int cx = Mathf.FloorToInt((p.x + RegionLayout.Size * .5f) / RegionLayout.Cell);
            int cz = Mathf.FloorToInt((p.z + RegionLayout.Size * .5f) / RegionLayout.Cell);
            int radius = Mathf.CeilToInt(loadRadius / RegionLayout.Cell);
            // Rings are walked outward from r=0, so the cells nearest the player load first. The
            // Chebyshev check skips inner cells, and indices outside 0..39 are dropped at the map
            // edge.
            for (int r = 0; r <= radius; r++)
            {
                for (int z = cz - r; z <= cz + r; z++) for (int x = cx - r; x <= cx + r; x++)
                {
                    if (x < 0 || x >= 40 || z < 0 || z >= 40 || Mathf.Max(Mathf.Abs(x - cx), Mathf.Abs(z - cz)) != r) continue;
                    int i = z * 40 + x; needed.Add(i);
                    if (!loaded.ContainsKey(i))
                    {
                        string path = map.chunkScenes[i];
                        var scene = SceneManager.GetSceneByPath(path);
                        // Loads one scene at a time and waits for each. A scene already loaded for
                        // that path is reused rather than loaded again.
                        if (!scene.isLoaded) yield return SceneManager.LoadSceneAsync(path, LoadSceneMode.Additive);
                        scene = SceneManager.GetSceneByPath(path);
                        loaded[i] = scene;
                        SetLoaded(i, true);
                        var far = distantProps ? distantProps.Find("Cell_" + i) : null;
                        if (far) far.gameObject.SetActive(false);
                    }
                }
            }
            // Keys are gathered first because the dictionary can't change while it is being
            // enumerated.
            var remove = new List<int>();
            foreach (var item in loaded) if (!needed.Contains(item.Key)) remove.Add(item.Key);
            foreach (int i in remove)
            {
                SetLoaded(i, false);
                var far = distantProps ? distantProps.Find("Cell_" + i) : null;
                if (far) far.gameObject.SetActive(true);
                if (loaded[i].isLoaded) yield return SceneManager.UnloadSceneAsync(loaded[i]);
                loaded.Remove(i);
            }
            loadedCount = loaded.Count; busy = false;
        }
        Vector3 destination;
        void OnGUI()
        {
            if (!Ready) GUI.Box(new Rect(Screen.width / 2 - 190, 20, 380, 32), "Loading Saltrock regional detail...");
        }
    }

    public sealed class RegionFoliage : MonoBehaviour
    {
        /// <summary>
        /// One instanced draw: a mesh, submesh and material, plus one transform per instance.
        /// </summary>
        [System.Serializable] public class Batch { public Mesh mesh; public Material material; public int submesh; public Matrix4x4[] matrices; }
        public Batch[] batches;
        /// <summary>
        /// Batches missing a mesh or material, or with no matrices, are skipped. Instances cast no
        /// shadows, receive shadows and draw on layer 29.
        /// </summary>
        void LateUpdate()
        {
            if (batches == null) return;
            foreach (var b in batches)
                if (b.mesh && b.material && b.matrices.Length > 0)
                    Graphics.DrawMeshInstanced(b.mesh, b.submesh, b.material, b.matrices, b.matrices.Length,
                        null, UnityEngine.Rendering.ShadowCastingMode.Off, true, 29);
        }
    }

    public sealed class RegionTour : MonoBehaviour
    {
        public RegionWorld world;
        bool open;
        /// <summary>
        /// The most recently awakened tour, the one Toggle flips.
        /// </summary>
        static RegionTour current;
        void Awake() => current = this;
        public static void Toggle() { if (current) current.open = !current.open; }
        /// <summary>
        /// F8 is ignored while TravelHud reports typing.
        /// </summary>
        void Update() { if (!TravelHud.Typing && Input.GetKeyDown(KeyCode.F8)) open = !open; }
        void OnGUI()
        {
            if (!world || !world.Ready) return;
            GUI.Box(new Rect(Screen.width / 2 - 280, 5, 560, 27), "SALTROCK TUNDRA · BLOCKOUT · V: bird’s-eye · F8: destinations");
            if (!open) return;
            GUILayout.BeginArea(new Rect(Screen.width / 2 - 160, 50, 320, 415), GUI.skin.box);
            GUILayout.Label("REGION REVIEW DESTINATIONS");
            // Destination buttons are disabled during a refresh; Warp also ignores calls while
            // busy or warping. Picking a destination closes the menu.
            GUI.enabled = !world.busy;
            for (int i = 0; i < RegionLayout.Names.Length; i++)
                if (GUILayout.Button(RegionLayout.Names[i], GUILayout.Height(29))) { world.Warp(i); open = false; }
            GUI.enabled = true;
            if (GUILayout.Button("Close")) open = false;
            GUILayout.EndArea();
        }
    }
}
