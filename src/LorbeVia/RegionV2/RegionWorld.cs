/*
 * Streams a 40 by 40 grid of 100-unit terrain cells, each an additively loaded scene, around a
 * moving focus point. Start builds a shared loaded-cell texture and loads the cells around the
 * spawn before setting Ready. After that, Update re-centres on the inspection focus or the player
 * every 0.75 s. RefreshAt is the one routine that loads and unloads scenes, and the busy flag
 * keeps Update, PrepareAt and Warp from starting a second pass while one is yielding. Each load or
 * unload is mirrored in the shader texture, the distant prop cell and the collision cell of the
 * same index.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MeldeMex.LorbeVia.RegionV2
{
    public sealed class RegionWorld : MonoBehaviour
    {
        public TundraMapDefinition map;
        public ExplorerController player;
        public Vector3 spawn;
        public Camera referenceCamera;
        public bool Ready { get; private set; }
        public bool split;
        public Transform distantProps, terrainCollision;
        public float loadRadius = 320f;
        public int loadedCount;
        public bool busy;
        public Transform inspectionFocus;
        Texture2D loadedCells;
        readonly Dictionary<int, Scene> loaded = new();
        float next;
        Vector3 destination;
        bool warping;

        IEnumerator Start()
        {
            // One texel per cell, point-filtered and non-sRGB, so shaders read the exact value of
            // cell i at texel (i % 40, i / 40).
            loadedCells = new Texture2D(40, 40, TextureFormat.RGBA32, false, true)
            {
                filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp
            };
            // new Color[1600] is all zeros, so every cell starts marked unloaded until RefreshAt
            // marks it.
            loadedCells.SetPixels(new Color[1600]);
            loadedCells.Apply();
            Shader.SetGlobalTexture("_RegionLoadedCells", loadedCells);
            // The player stays disabled while the spawn cells load, and PlaceAt runs only after
            // Physics.SyncTransforms, so placement happens against the loaded colliders.
            player.enabled = false;
            destination = spawn;
            yield return RefreshAt(spawn);
            Physics.SyncTransforms();
            player.PlaceAt(spawn, 30f);
            referenceCamera = new GameObject("Inactive comparison camera").AddComponent<Camera>();
            referenceCamera.enabled = false;
            SetSplit(false);
            Ready = true;
        }

        /// <summary>
        /// Writes cell i into the shared texture and hides the collision object Cell_i under
        /// terrainCollision while the detailed scene is loaded, showing it again on unload.
        /// </summary>
        void SetLoaded(int i, bool value)
        {
            loadedCells.SetPixel(i % 40, i / 40, value ? Color.white : Color.black);
            loadedCells.Apply(false);
            var local = terrainCollision ? terrainCollision.Find("Cell_" + i) : null;
            if (local) local.gameObject.SetActive(!value);
        }

        void OnDestroy()
        {
            Shader.SetGlobalTexture("_RegionLoadedCells", Texture2D.blackTexture);
            if (loadedCells) Destroy(loadedCells);
        }

        /// <summary>
        /// The argument is not used: this always forces the single full-screen view, drops layer 30
        /// from the main camera (one of TravelBoat's two interior-mask layers) and disables the
        /// comparison camera.
        /// </summary>
        public void SetSplit(bool ignored)
        {
            split = false;
            if (player && player.cameraTransform)
            {
                var c = player.cameraTransform.GetComponent<Camera>();
                c.rect = new Rect(0, 0, 1, 1); c.cullingMask &= ~(1 << 30);
            }
            if (referenceCamera) referenceCamera.enabled = false;
        }

        void Update()
        {
            // Starts at most one refresh every 0.75 s, and none while a pass is still running.
            if (!Ready || busy || Time.time < next) return;
            next = Time.time + .75f;
            StartCoroutine(RefreshAt(inspectionFocus ? inspectionFocus.position : player.transform.position));
        }

        /// <summary>
        /// Waits for any running pass to finish first, so a caller can yield on this to have the
        /// cells around point loaded.
        /// </summary>
        public IEnumerator PrepareAt(Vector3 point)
        {
            while (busy) yield return null;
            yield return RefreshAt(point);
        }

        /// <summary>
        /// Ignored while a refresh or a warp is in progress.
        /// </summary>
        public void Warp(int index) { if (!busy && !warping) StartCoroutine(WarpTo(RegionLayout.Spot(index))); }

        IEnumerator WarpTo(Vector3 p)
        {
            // Input is switched to injected test mode and vehicles are exited before the move; the
            // destination cells are then loaded and transforms synced so the teleport, 0.35 up,
            // meets live colliders.
            warping = true;
            var travel = FindAnyObjectByType<TravelControls>();
            travel.testInput = true; travel.injected = default;
            travel.vehicles.ExitForDeathOrRevive();
            yield return RefreshAt(p);
            Physics.SyncTransforms();
            travel.Teleport(p + Vector3.up * .35f);
            travel.testInput = false;
            warping = false;
        }

        IEnumerator RefreshAt(Vector3 p)
        {
            busy = true;
            var needed = new HashSet<int>();
            // The grid is offset by 2000, so x = -2000 is column 0; for example p.x = 150 gives
            // floor(2150 / 100) = 21. With loadRadius 320 the radius is ceil(3.2) = 4, a block of
            // up to 9 by 9 cells.
            int cx = Mathf.FloorToInt((p.x + 2000f) / 100f), cz = Mathf.FloorToInt((p.z + 2000f) / 100f), radius = Mathf.CeilToInt(loadRadius / 100f);
            // Rings run from the centre outward, and only cells whose Chebyshev distance equals r
            // pass, so the nearest cells load first and no cell is visited twice.
            for (int r = 0; r <= radius; r++)
            for (int z = cz - r; z <= cz + r; z++)
            for (int x = cx - r; x <= cx + r; x++)
            {
                if (x < 0 || x >= 40 || z < 0 || z >= 40 || Mathf.Max(Mathf.Abs(x - cx), Mathf.Abs(z - cz)) != r) continue;
                int i = z * 40 + x; needed.Add(i);
                if (loaded.ContainsKey(i)) continue;
                string path = map.chunkScenes[i];
                var s = SceneManager.GetSceneByPath(path);
                // A scene that is already loaded is adopted without reloading; the handle is
                // fetched again afterward because the earlier one predates the load.
                if (!s.isLoaded) yield return SceneManager.LoadSceneAsync(path, LoadSceneMode.Additive);
                s = SceneManager.GetSceneByPath(path); loaded[i] = s; SetLoaded(i, true);
                var d = distantProps ? distantProps.Find("Cell_" + i) : null; if (d) d.gameObject.SetActive(false);
            }
            // Stale cells are collected first because loaded cannot change while it is enumerated;
            // each one gets its distant props back before its scene is unloaded.
            var stale = new List<int>();
            foreach (var kv in loaded) if (!needed.Contains(kv.Key)) stale.Add(kv.Key);
            foreach (int i in stale)
            {
                SetLoaded(i, false);
                var d = distantProps ? distantProps.Find("Cell_" + i) : null; if (d) d.gameObject.SetActive(true);
                if (loaded[i].isLoaded) yield return SceneManager.UnloadSceneAsync(loaded[i]);
                loaded.Remove(i);
            }
            // busy clears only after the last yield, so it covers the whole pass.
            loadedCount = loaded.Count; busy = false;
        }

        void OnGUI() { if (!Ready) GUI.Box(new Rect(Screen.width / 2 - 190, 20, 380, 32), "Loading Saltrock regional detail..."); }
    }
}
