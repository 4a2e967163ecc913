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

        /// <summary>A chunk scene holds one root, saved at the map's origin for its cell, with its
        /// TundraChunk and a ground square that spans the chunk from that corner.</summary>
        public static void AddChunkScenes(TundraMapDefinition map)
        {
            var scenes = map.AllScenes;
            for (int i = 0; i < scenes.Length; i++)
            {
                if (names.Contains(scenes[i])) continue;
                string file = System.IO.Path.GetFileNameWithoutExtension(scenes[i]);
                float size = map.chunkSize;
                var origin = map.ChunkOrigin(i);
                // The cell whose origin this is (a connecting scene's lies off the grid's own cells).
                var cell = new Vector2Int(Mathf.RoundToInt(origin.x / size + map.grid.x * 0.5f), Mathf.RoundToInt(origin.z / size + map.grid.y * 0.5f));
                Add(scenes[i], () =>
                {
                    var root = new GameObject(file);
                    root.transform.position = origin;
                    var chunk = root.AddComponent<TundraChunk>();
                    chunk.cell = cell;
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
            // 8 × 2 chunks: with DemoChunkWorld's mapOffset the first cell lies east of the arena,
            // behind the loading gate at x = 50.
            demoMap = Asset<TundraMapDefinition>("SaltrockDemoMap");
            demoMap.grid = new Vector2Int(8, 2);
            demoMap.chunkSize = 100f;
            demoMap.chunkScenes = new[] { "Assets/MeldeMex/Chunks/Saltrock_Chunk_1_0.unity" };
            // The arena's own chunk, which the demo embeds: placed off the grid, at the arena's square.
            demoMap.connectingScenes = new[] { "Assets/MeldeMex/Chunks/Saltrock_Chunk_0_0.unity" };
            demoMap.connectingOrigins = new[] { new Vector3(-500f, 0f, -100f) };
            return demoMap;
        }

        static void BuildDemo()
        {
            var sun = Sun();
            sun.shadows = LightShadows.Soft;
            RenderSettings.sun = sun;
            // Prefab assets sit under an inactive holder: never awake, copied by Instantiate.
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            var weather = sun.gameObject.AddComponent<WeatherDirector>();
            weather.sun = sun;
            weather.rainPrefab = Prefab(prefabs, "Rain", typeof(ParticleSystem));
            var post = new GameObject("Global Volume").AddComponent<UnityEngine.Rendering.Volume>();
            post.profile = Asset<UnityEngine.Rendering.VolumeProfile>("Arena Post");
            post.profile.Add<UnityEngine.Rendering.Universal.Tonemapping>(true);
            var ground = Ground("Arena Ground", Vector3.zero, 100f);
            // The stone floor WeatherDirector wets while it rains.
            var floor = new GameObject("Arena floor", typeof(MeshFilter), typeof(MeshRenderer));
            floor.transform.SetParent(ground.transform, false);
            var stone = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Arena stone" };
            stone.SetFloat("_Smoothness", 0.2f);
            floor.GetComponent<MeshRenderer>().sharedMaterial = stone;
            var hero = Hero(new Vector3(0f, 0.1f, 0f));
            // The Saltrock arena's HUD wears the Norse skin, with its F6 camera comparison.
            hero.gameObject.AddComponent<ArenaHud>().useNorseSkin = true;
            var media = hero.gameObject.AddComponent<ArenaMedia>();
            media.cursorBasic = new Texture2D(32, 32) { name = "cursor_basic" };
            media.cursorAttack = new Texture2D(32, 32) { name = "cursor_attack" };
            media.windLoop = Clip("Wind loop", 8f);
            media.windGust = Clip("Wind gust", 2f);
            media.cloakOn = Clip("Cloak on", 1f);
            media.cloakOff = Clip("Cloak off", 1f);
            var camera = hero.cameraTransform.gameObject;
            camera.AddComponent<FogPostProcess>().fogMaterial = new Material(Shader.Find("Hidden/HeightFog")) { name = "Height fog" };
            camera.AddComponent<SetCameraDepthTexture>();
            new GameObject("VFX Library").AddComponent<ArenaVfxLibrary>();
            // The guardians are also the home tile's (t11) mobs online, where the server keeps their health by "tile:kind".
            var kinds = new[] { "cyclops", "nightmare", "soul" };
            for (int i = 0; i < 3; i++) Mob("Guardian " + (i + 1), new Vector3(-12f + 12f * i, 0.1f, 18f)).ConfigureNetworkIdentity("t11", kinds[i]);
            var world = new GameObject("Chunk World").AddComponent<DemoChunkWorld>();
            world.map = DemoMap();
            world.hasEmbeddedOriginalChunk = true;
            world.originalSceneryScene = world.map.connectingScenes[0];

            // Offline dressing: ground fog in the hollow and a school of fish in the pond.
            var offline = new GameObject("Offline Content");
            var fog = new GameObject("Local Fog");
            fog.transform.SetParent(offline.transform, false);
            fog.transform.localPosition = new Vector3(-30f, 0.5f, -25f);
            var mist = new GameObject("Mist", typeof(ParticleSystem));
            mist.transform.SetParent(fog.transform, false);
            var shape = mist.GetComponent<ParticleSystem>().shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 8f;
            fog.AddComponent<LocalFog>().sourceMaterial = new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit")) { name = "Fog puff" };
            var pond = new GameObject("Fish School");
            pond.transform.SetParent(offline.transform, false);
            pond.transform.localPosition = new Vector3(30f, -1.5f, -30f);
            var fish = pond.AddComponent<FishSchool>();
            SetField(fish, "fishPrefab", Prefab(prefabs, "Fish", typeof(MeshFilter), typeof(MeshRenderer)));
            SetField(fish, "fishCount", 12);
            new GameObject("Water Shadows").AddComponent<WaterShadowAutoSetup>();
            // Ambient wind streaks that follow the hero (AJUSTES switches them off).
            var wind = new GameObject("Ambient Wind");
            var streaks = new GameObject("Wind streaks", typeof(ParticleSystem));
            streaks.transform.SetParent(wind.transform, false);
            var gusts = streaks.GetComponent<ParticleSystem>();
            var box = gusts.shape;
            box.shapeType = ParticleSystemShapeType.Box;
            box.scale = new Vector3(60f, 8f, 60f);
            var blow = gusts.emission;
            blow.rateOverTime = 40f;
            wind.AddComponent<WindBoost>();
            var atmosphere = new GameObject("Saltrock Atmosphere").AddComponent<SaltrockAtmosphere>();
            atmosphere.offlineContent = offline;
            atmosphere.hero = hero.transform;
            atmosphere.followCamera = camera.GetComponent<ExplorerCamera>();
            atmosphere.offlineSpawn = hero.transform.position;

            // The touch stick in the lower left corner.
            var touch = new GameObject("Touch Controls", typeof(RectTransform), typeof(Canvas));
            touch.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var stick = new GameObject("Joystick", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            var area = (RectTransform)stick.transform;
            area.SetParent(touch.transform, false);
            area.anchorMin = area.anchorMax = Vector2.zero;
            area.anchoredPosition = new Vector2(160f, 160f);
            area.sizeDelta = new Vector2(200f, 200f);
            var knob = new GameObject("Knob", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            knob.transform.SetParent(area, false);
            ((RectTransform)knob.transform).sizeDelta = new Vector2(80f, 80f);
            stick.AddComponent<MobileJoystick>().knob = (RectTransform)knob.transform;

            // A blank clip standing in for a recorded sound the scene assigns.
            static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, (int)(44100 * seconds), 1, 44100, false);
        }

        /// <summary>A prefab asset under an inactive holder, with the given components.</summary>
        static GameObject Prefab(GameObject holder, string name, params Type[] components)
        {
            var prefab = new GameObject(name, components);
            prefab.transform.SetParent(holder.transform, false);
            return prefab;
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
            var center = new Vector3((x - 1) * 100f, 0f, (z - 1) * 100f);
            Ground($"Tile {x}{z} Ground", center, 100f);
            // One monster of the tile, known to the server as "t{x}{z}:kind"; the home tile is the demo scene, its guardians are its mobs.
            if (x == 1 && z == 1) return;
            string kind = new[] { "terror", "usurper", "cyclops", "soul" }[(x * 3 + z) % 4];
            Mob(kind == "cyclops" ? "Ciclope" : MountRider.NameOf(kind), center + new Vector3(10f, 0.1f, 10f)).ConfigureNetworkIdentity($"t{x}{z}", kind);
        }
    }
}
