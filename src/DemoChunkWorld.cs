/*
 * Runs single-player world streaming as a coroutine. It checks that the map is configured and
 * records a rectangle for each chunk. It then builds walls where no chunk borders another, and
 * adds additively each scenery scene that is not already loaded, from west to east. Each loaded
 * chunk's single root is moved to its grid origin. After the last chunk, transforms are synced,
 * Ready is set and the temporary entrance gate is disabled. If any step fails, Error is set,
 * loading stops, and OnGUI shows the message in place of the progress counter. Destroying the
 * component unloads the scenes it loaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MeldeMex.Net;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MeldeMex
{
    /// <summary>
    /// A chunk-streamed world for Single Player.  Loads the map's standalone chunks additively
    /// (no network), places each at its grid origin and walls off the outer edge of the world.
    /// </summary>
    [DefaultExecutionOrder(-250)]
    public sealed class DemoChunkWorld : MonoBehaviour
    {
        /// <summary>
        /// The original chunk is already part of this scene and is not loaded additively.
        /// </summary>
        public bool hasEmbeddedOriginalChunk = true;
        public TundraMapDefinition map;
        public string originalSceneryScene;
        public static DemoChunkWorld Instance { get; private set; }
        /// <summary>
        /// This is false when the component was disabled in Awake for an online session, or when
        /// Instance is gone.
        /// </summary>
        public static bool Active => Instance && Instance.enabled && !NetSession.Online;
        public bool Ready { get; private set; }
        /// <summary>
        /// The embedded original chunk counts as loaded even though it is not in the loaded list.
        /// </summary>
        public int LoadedCount => loaded.Count + (hasEmbeddedOriginalChunk ? 1 : 0);
        public string Error { get; private set; }
        /// <summary>
        /// This is added to every map.ChunkOrigin, both for the area rectangles and for placing
        /// chunk roots.
        /// </summary>
        public Vector3 mapOffset = new(450f, 0f, 50f);
        public string[] SceneryScenes => map ? map.AllScenes.Where(p =>
            !hasEmbeddedOriginalChunk || p != originalSceneryScene).ToArray() : Array.Empty<string>();
        private readonly List<Scene> loaded = new();
        /// <summary>
        /// These are the ground footprints of all chunks, including ones not yet loaded. A Rect's y
        /// holds world z.
        /// </summary>
        private readonly List<Rect> areas = new();
        private BoxCollider entrance;

        private void Awake()
        {
            if (NetSession.Online)
            {
                enabled = false;
                return;
            }
            Instance = this;
        }

        private IEnumerator Start()
        {
            if (!Active)
            {
                yield break;
            }
            // With an embedded original chunk, its scene must be named and present in the map, or
            // nothing is loaded.
            if (!map || (hasEmbeddedOriginalChunk && (string.IsNullOrEmpty(originalSceneryScene) ||
                !map.AllScenes.Contains(originalSceneryScene))))
            {
                Fail("The demo's chunk map is not configured.");
                yield break;
            }
            // Original is already in the scene tree and is never additively loaded or reparented.
            if (hasEmbeddedOriginalChunk)
            {
                // The original chunk spans x and z from -50 to 50, so its center is (0, 0).
                areas.Add(new Rect(-50f, -50f, 100f, 100f)); // (0,0) chunk at 100 m
            }
            for (int i = 0; i < map.AllScenes.Length; i++)
            {
                if (hasEmbeddedOriginalChunk && map.AllScenes[i] == originalSceneryScene)
                {
                    continue;
                }
                Vector3 origin = map.ChunkOrigin(i) + mapOffset;
                areas.Add(new Rect(origin.x, origin.z, map.chunkSize, map.chunkSize));
            }
            BuildOuterBoundary();
            if (hasEmbeddedOriginalChunk)
            {
                // The gate sits on the original chunk's east edge (x = 50) and blocks that trail
                // until loading finishes.
                entrance = Wall("Loading gate — east trail", new Vector3(50f, 5f, -25f), new Vector3(1f, 14f, 12f));
            }
            // Sorting by origin x loads chunks from west to east.
            foreach (var path in SceneryScenes.OrderBy(p => OriginFor(p).x))
            {
                var scene = SceneManager.GetSceneByPath(path);
                if (!scene.IsValid() || !scene.isLoaded)
                {
                    // SceneManager.LoadSceneAsync throws for a scene that is not in Build Settings,
                    // so check first: a chunk missing from the build must fail readably.
                    if (!Application.CanStreamedLevelBeLoaded(path))
                    {
                        Fail("Chunk is missing from Build Settings: " + path);
                        yield break;
                    }
                    // C# does not allow a yield inside a try block that has a catch, so only the
                    // call is inside the try and the wait comes after it.
                    AsyncOperation request = null;
                    try
                    {
                        request = SceneManager.LoadSceneAsync(path, LoadSceneMode.Additive);
                    }
                    catch (Exception e)
                    {
                        Fail(e.Message);
                    }
                    if (request == null)
                    {
                        yield break;
                    }
                    yield return request;
                    scene = SceneManager.GetSceneByPath(path);
                }
                if (!scene.IsValid() || !scene.isLoaded)
                {
                    Fail("Could not load chunk: " + path);
                    yield break;
                }
                var roots = scene.GetRootGameObjects();
                // The chunk is accepted only when the scene has exactly one root object and that
                // root carries a TundraChunk.
                var chunk = roots.Select(g => g.GetComponent<TundraChunk>()).SingleOrDefault(c => c);
                if (!chunk || roots.Length != 1)
                {
                    Fail("Expected one independent scenery root: " + path);
                    yield break;
                }
                chunk.transform.position = OriginFor(path);
                loaded.Add(scene);
            }
            // Chunk roots were moved by setting transform.position. The sync makes physics queries
            // see the new positions before Ready is set.
            Physics.SyncTransforms();
            Ready = true;
            if (entrance)
            {
                entrance.enabled = false;
            }
            Debug.Log($"DEMO_WORLD_READY: {LoadedCount} chunks, real ExplorerController and HUD. " +
                $"Map: {map.name}.");
            var hero = FindAnyObjectByType<ExplorerController>();
            if (hero)
            {
                hero.Notify(hasEmbeddedOriginalChunk
                    ? "Mundo carregado — siga a trilha a leste para a tundra"
                    : "Saltrock carregado — explore a costa e os cristais");
            }
        }

        public Vector3 OriginFor(string path)
        {
            // Only paths listed in map.AllScenes have an origin. Any other path throws.
            int slot = Array.IndexOf(map.AllScenes, path);
            if (slot < 0)
            {
                throw new ArgumentException("Scene is not part of this map: " + path);
            }
            return map.ChunkOrigin(slot) + mapOffset;
        }
        /// <summary>
        /// A point counts only after every chunk has loaded, and only if its x and z fall inside
        /// any chunk rectangle, edges included.
        /// </summary>
        public bool ReadyAt(Vector3 point) => Ready && areas.Any(r => point.x >= r.xMin && point.x <= r.xMax &&
            point.z >= r.yMin && point.z <= r.yMax);

        private void Fail(string message)
        {
            Error = message;
            Debug.LogError($"DEMO_WORLD_LOAD_FAILED: {message}");
        }
        private BoxCollider Wall(string label, Vector3 position, Vector3 size)
        {
            var go = new GameObject(label);
            go.transform.SetParent(transform, false);
            go.transform.position = position;
            var box = go.AddComponent<BoxCollider>();
            box.size = size;
            return box;
        }
        private void BuildOuterBoundary()
        {
            foreach (var r in areas)
            {
                Vector2 c = r.center;
                foreach (var dir in new[] { Vector2.left, Vector2.right, Vector2.up, Vector2.down })
                {
                    // The neighbor check compares rectangle centers one chunkSize apart with a 1
                    // cm tolerance. With chunkSize 100 and no area centered at (100, 0), the area
                    // at (0, 0) gets a wall at x = 50 sized (1, 220, 101).
                    var neighbor = c + dir * map.chunkSize;
                    if (areas.Any(o => Vector2.Distance(o.center, neighbor) < 0.01f))
                    {
                        continue;
                    }
                    Vector2 face = c + dir * map.chunkSize * 0.5f;
                    Wall("World edge", new Vector3(face.x, 90f, face.y),
                        dir.x != 0 ? new Vector3(1f, 220f, map.chunkSize + 1f) : new Vector3(map.chunkSize + 1f, 220f, 1f));
                }
            }
        }

        private void OnGUI()
        {
            if (!Active || Ready)
            {
                return;
            }
            // After Fail, Error replaces the counter. The denominator adds 1 for the embedded
            // chunk, to match LoadedCount.
            GUI.Box(new Rect(Screen.width * 0.5f - 230f, 24f, 460f, 55f),
                Error ?? $"Carregando o mundo… {LoadedCount}/{SceneryScenes.Length + (hasEmbeddedOriginalChunk ? 1 : 0)}");
        }

        private bool quitting;
        private void OnApplicationQuit()
        {
            quitting = true;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
            // When quitting, or outside play mode, the scenes are not unloaded here.
            if (quitting || !Application.isPlaying)
            {
                return;
            }
            foreach (var scene in loaded)
            {
                // Never unload the final active scene.
                if (scene.IsValid() && scene.isLoaded && SceneManager.sceneCount > 1)
                {
                    SceneManager.UnloadSceneAsync(scene);
                }
            }
        }
    }
}
