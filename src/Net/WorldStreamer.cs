/*
 * Streams a 3x3 tile grid around the player, where the middle tile is the boot scene and stays
 * loaded. Each other tile is loaded additively when the player comes within 40 m of its edge and
 * unloaded beyond 60 m, so the band between those distances keeps a tile from flickering in and
 * out. Coroutines do the loading and unloading, and the busy set stops a second one from starting
 * for the same tile. Solid gates on the twelve shared borders stay on while either neighbour is
 * missing. When DemoChunkWorld is active, streaming is skipped and queries go to it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MeldeMex.Net
{
    // Nine scenes, one per part of the land, kept in a 3x3 arrangement around the player.
    // Each tile is 100 m across; this only decides which pieces of scenery are loaded.
    public sealed class WorldStreamer : MonoBehaviour
    {
        public const int Grid = 3;
        public const float TileSize = 100f;
        /// <summary>
        /// This is half the grid's width (3 x 100 / 2), so the grid spans -150 to 150 m on x and z
        /// with the home tile centred on the origin.
        /// </summary>
        public const float Half = 150f;

        const float PreloadDistance = 40f;
        const float UnloadDistance = 60f;
        const int Home = 1;

        public static WorldStreamer Instance { get; private set; }

        readonly Dictionary<string, Scene> loaded = new Dictionary<string, Scene>();
        readonly HashSet<string> busy = new HashSet<string>();
        readonly List<Gate> gates = new List<Gate>();
        ExplorerController hero;
        float nextNotice;

        sealed class Gate { public BoxCollider collider; public string a, b; }

        static string Id(int i, int j) => "t" + i + j;
        static string SceneName(int i, int j) => "MeldeMex_Tile_" + i + j;
        static Vector2 Center(int i, int j) => new Vector2((i - Home) * TileSize, (j - Home) * TileSize);

        static void Cell(Vector3 p, out int i, out int j)
        {
            // Example: x = -120 gives floor(30 / 100) = 0 and x = 60 gives 2. Points beyond the
            // grid clamp to the edge tile, so x = 400 also gives 2.
            i = Mathf.Clamp(Mathf.FloorToInt((p.x + Half) / TileSize), 0, Grid - 1);
            j = Mathf.Clamp(Mathf.FloorToInt((p.z + Half) / TileSize), 0, Grid - 1);
        }

        void Awake()
        {
            Instance = this;
            hero = GetComponent<ExplorerController>();
        }

        void Start()
        {
            // The boot scene is recorded as the home tile before the demo check, so it counts as
            // loaded from the start and is never streamed.
            loaded[Id(Home, Home)] = gameObject.scene;

            if (DemoChunkWorld.Active)
                return;

            for (int j = 0; j < Grid; j++)
            for (int i = 0; i < Grid; i++)
            {
                Vector2 c = Center(i, j);
                // Gates straddle each shared edge, offset a quarter tile from the tile centre, and
                // are 12 m wide along that edge; the two loops create 6 east-west and 6
                // north-south gates.
                if (i + 1 < Grid)
                    gates.Add(MakeGate(Id(i, j), Id(i + 1, j),
                        new Vector3(c.x + TileSize / 2f, 1.5f, c.y - TileSize / 4f),
                        new Vector3(1.2f, 4f, 12f)));
                if (j + 1 < Grid)
                    gates.Add(MakeGate(Id(i, j), Id(i, j + 1),
                        new Vector3(c.x - TileSize / 4f, 1.5f, c.y + TileSize / 2f),
                        new Vector3(12f, 4f, 1.2f)));
            }
            UpdateGates();
        }

        static Gate MakeGate(string a, string b, Vector3 position, Vector3 size)
        {
            var go = new GameObject("Passage " + a + "-" + b);
            go.transform.position = position;
            var collider = go.AddComponent<BoxCollider>();
            collider.size = size;
            return new Gate { collider = collider, a = a, b = b };
        }

        public int LoadedCount =>
            DemoChunkWorld.Active ? DemoChunkWorld.Instance.LoadedCount : loaded.Count;

        // True once the tile under that point is in the world.
        public bool ReadyAt(Vector3 position)
        {
            if (DemoChunkWorld.Active)
                return DemoChunkWorld.Instance.ReadyAt(position);
            Cell(position, out int i, out int j);
            return loaded.ContainsKey(Id(i, j));
        }

        // How far a point is from the nearest edge of a tile: 0 while they overlap.
        static float DistanceTo(int i, int j, Vector3 point)
        {
            Vector2 center = Center(i, j);
            // Example: tile (2,1) is centred at (100, 0), so a player at x = 45, z = 0 is 55 - 50
            // = 5 m from its west edge, inside the 40 m preload distance.
            float dx = Mathf.Max(0f, Mathf.Abs(point.x - center.x) - TileSize / 2f);
            float dz = Mathf.Max(0f, Mathf.Abs(point.z - center.y) - TileSize / 2f);
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        void Update()
        {
            if (DemoChunkWorld.Active)
                return;

            // Nothing is loaded or unloaded while offline.
            if (!NetSession.Online)
                return;

            for (int j = 0; j < Grid; j++)
            for (int i = 0; i < Grid; i++)
            {
                if (i == Home && j == Home)
                    continue;                       // always the boot scene

                string id = Id(i, j);
                if (busy.Contains(id))
                    continue;

                float d = DistanceTo(i, j, transform.position);
                if (!loaded.ContainsKey(id) && d < PreloadDistance)
                    StartCoroutine(Load(id, SceneName(i, j)));
                else if (loaded.ContainsKey(id) && d > UnloadDistance)
                    StartCoroutine(Unload(id));
            }

            // At most one notice is shown every 2 s, and only for an enabled gate within 8 m.
            if (Time.time >= nextNotice)
                foreach (Gate gate in gates)
                    if (gate.collider && gate.collider.enabled &&
                        Vector3.Distance(transform.position, gate.collider.transform.position) < 8f)
                    {
                        hero.Notify("Preparando a próxima área...");
                        nextNotice = Time.time + 2f;
                        break;
                    }
        }

        IEnumerator Load(string id, string sceneName)
        {
            busy.Add(id);
            // A failed load is logged instead of swallowed.
            AsyncOperation op = null;
            try
            {
                op = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive);
            }
            catch (System.Exception e)
            {
                Debug.LogError("World tile " + id + ": " + e.Message);
            }
            // If the load could not start, busy is cleared so a later frame retries.
            if (op == null) { busy.Remove(id); yield break; }

            yield return op;
            Scene scene = SceneManager.GetSceneByName(sceneName);
            if (scene.IsValid() && scene.isLoaded)
            {
                // Mobs of the new tile go to NetworkWorld when it exists; otherwise the hero
                // refreshes its own list. A scene that did not come up is not recorded and will be
                // tried again.
                loaded[id] = scene;
                if (NetworkWorld.Instance)
                    NetworkWorld.Instance.RegisterMobs(scene);
                else if (hero)
                    hero.RefreshWorldMobs();
            }
            busy.Remove(id);
            UpdateGates();
        }

        IEnumerator Unload(string id)
        {
            busy.Add(id);
            Scene scene = loaded[id];
            if (NetworkWorld.Instance)
                NetworkWorld.Instance.UnregisterMobs(scene);
            AsyncOperation op = SceneManager.UnloadSceneAsync(scene);
            if (op != null) yield return op;
            loaded.Remove(id);
            busy.Remove(id);
            if (hero) hero.RefreshWorldMobs();
            UpdateGates();
        }

        void UpdateGates()
        {
            foreach (Gate gate in gates)
                if (gate.collider)
                    gate.collider.enabled = !loaded.ContainsKey(gate.a) || !loaded.ContainsKey(gate.b);
        }

        void OnDestroy()
        {
            // Gate objects are created at the root, not under this object, so they must be
            // destroyed here.
            foreach (Gate gate in gates)
                if (gate.collider) Destroy(gate.collider.gameObject);
            if (Instance == this) Instance = null;
        }
    }
}
