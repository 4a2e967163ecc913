using System;
using System.Collections.Generic;
using MeldeMex;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    /// <summary>The scenes the game loads, written as the few root objects and fields a scene file
    /// of that name would hold (engine scenes are not written). Each entry is registered by name.</summary>
    public static partial class Scenes
    {
        public const string Login = "MeldeMex_Login";
        public const string Demo = "MeldeMex_Demo";

        static readonly List<string> names = new List<string>();
        public static IEnumerable<string> Names { get { if (names.Count == 0) RegisterAll(); return names; } }

        public static void RegisterAll()
        {
            names.Clear();
            Add(Login, BuildLogin);
            Add(Demo, BuildDemo);
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    int x = i, z = j;
                    Add($"MeldeMex_Tile_{i}{j}", () => BuildTile(x, z));
                }
            AddChunkScenes(DemoMap());
            RegisterPrototypes();
            RegisterLorbeVia();
            RegisterRegions();
            RegisterChapterV();
            RegisterTools();
        }

        static void Add(string name, Action build)
        {
            SceneManager.Register(name, build);
            names.Add(name);
        }

        // Each group of scenes lives in a file of its own (Scenes.*.cs).
        static partial void RegisterPrototypes();
        static partial void RegisterLorbeVia();
        static partial void RegisterRegions();
        static partial void RegisterChapterV();
        static partial void RegisterTools();

        // ---- pieces every scene uses ----

        /// <summary>A flat ground collider of the given size, its top at y = 0.</summary>
        public static GameObject Ground(string name, Vector3 center, float size, Transform parent = null)
        {
            var ground = new GameObject(name);
            if (parent) ground.transform.SetParent(parent, false);
            ground.transform.localPosition = center;
            var box = ground.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, -0.5f, 0f);
            box.size = new Vector3(size, 1f, size);
            return ground;
        }

        public static Light Sun()
        {
            var sun = new GameObject("Directional Light").AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            return sun;
        }

        public static Camera MainCamera(string name = "Main Camera")
        {
            var go = new GameObject(name);
            go.tag = "MainCamera";
            var camera = go.AddComponent<Camera>();
            go.AddComponent<AudioListener>();
            return camera;
        }

        /// <summary>The core hero as every world holds it: CharacterController, Animator on its model,
        /// ExplorerController and the camera that follows it.</summary>
        public static ExplorerController Hero(Vector3 position)
        {
            var go = new GameObject("Hero");
            go.transform.position = position;
            var body = go.AddComponent<CharacterController>();
            body.center = new Vector3(0f, 1f, 0f);
            body.height = 2f;
            body.radius = 0.4f;
            var model = new GameObject("Model");
            model.transform.SetParent(go.transform, false);
            model.AddComponent<MeshRenderer>();
            var hero = go.AddComponent<ExplorerController>();
            hero.animator = model.AddComponent<Animator>();
            var camera = MainCamera();
            camera.transform.position = position + new Vector3(0f, 12f, -12f);
            var follow = camera.gameObject.AddComponent<ExplorerCamera>();
            follow.target = go.transform;
            hero.cameraTransform = camera.transform;
            return hero;
        }

        public static T Asset<T>(string name) where T : ScriptableObject
        {
            var asset = ScriptableObject.CreateInstance<T>();
            asset.name = name;
            return asset;
        }

        /// <summary>A chunk scene holds one root with its TundraChunk and a ground square that
        /// spans the chunk from its origin corner.</summary>
        public static void AddChunkScenes(TundraMapDefinition map)
        {
            foreach (var path in map.AllScenes)
            {
                if (names.Contains(path)) continue;
                string file = System.IO.Path.GetFileNameWithoutExtension(path);
                float size = map.chunkSize;
                Add(path, () =>
                {
                    var root = new GameObject(file);
                    var chunk = root.AddComponent<TundraChunk>();
                    chunk.size = size;
                    Ground("Ground", new Vector3(size * 0.5f, 0f, size * 0.5f), size, root.transform);
                });
            }
        }

        // ---- the core game ----

        static void BuildLogin()
        {
            MainCamera("Login Camera").gameObject.AddComponent<LoginCameraDrift>();
            new GameObject("Media").AddComponent<ArenaMedia>();
            new GameObject("Login").AddComponent<LoginScreen>();
        }

        static TundraMapDefinition demoMap;
        public static TundraMapDefinition DemoMap()
        {
            if (demoMap) return demoMap;
            demoMap = Asset<TundraMapDefinition>("SaltrockDemoMap");
            demoMap.grid = new Vector2Int(2, 1);
            demoMap.chunkSize = 100f;
            demoMap.chunkScenes = new[]
            {
                "Assets/MeldeMex/Chunks/Saltrock_Chunk_0_0.unity",
                "Assets/MeldeMex/Chunks/Saltrock_Chunk_1_0.unity",
            };
            return demoMap;
        }

        static void BuildDemo()
        {
            Sun().gameObject.AddComponent<WeatherDirector>().sun = UnityEngine.Object.FindAnyObjectByType<Light>();
            Ground("Arena Ground", Vector3.zero, 100f);
            var hero = Hero(new Vector3(0f, 0.1f, 0f));
            hero.gameObject.AddComponent<ArenaMedia>();
            new GameObject("VFX Library").AddComponent<ArenaVfxLibrary>();
            for (int i = 0; i < 3; i++) Mob("Guardian " + (i + 1), new Vector3(-12f + 12f * i, 0.1f, 18f));
            var world = new GameObject("Chunk World").AddComponent<DemoChunkWorld>();
            world.map = DemoMap();
            world.hasEmbeddedOriginalChunk = true;
            world.originalSceneryScene = world.map.chunkScenes[0];
        }

        public static ExplorationMob Mob(string name, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            var body = go.AddComponent<CharacterController>();
            body.center = new Vector3(0f, 1f, 0f);
            body.height = 2f;
            body.radius = 0.5f;
            var mob = go.AddComponent<ExplorationMob>();
            mob.animator = go.AddComponent<Animator>();
            return mob;
        }

        /// <summary>An online world tile: its ground square at the tile's place.</summary>
        static void BuildTile(int x, int z)
        {
            Ground($"Tile {x}{z} Ground", new Vector3((x - 1) * 100f, 0f, (z - 1) * 100f), 100f);
        }
    }
}
