using System.Collections.Generic;
using DistantLands.Cozy;
using MeldeMex;
using MeldeMex.LorbeVia.RegionV7;
using MeldeMex.LorbeVia.RegionV7.LightingV1;
using MeldeMex.LorbeVia.RegionV7.OnlineV1;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    /// <summary>RegionV7 "Saltrock Online": the login scene, the shared world (ChapterV) and the region on
    /// its own at the quarry path that the V2 soundtrack waits for (Saltrock_Region_Quarry).</summary>
    public static partial class Scenes
    {
        public const string ChapterV = "ChapterV";
        public const string ChapterVLogin = "SaltrockOnlineLogin";
        public const string RegionQuarry = Fenvetor.SaltrockAudio.V2.RegionAmbientMusic.TargetScene;
        public const string RegionQuarryName = "Saltrock_Region_Quarry";
        static TundraMapDefinition chapterVMap;

        static partial void RegisterChapterV()
        {
            Add(ChapterVLogin, () => new GameObject("Online Login").AddComponent<OnlineLogin>());
            // Loaded by name from OnlineSession: a file of its own beside the shared world's assets.
            SceneManager.Register("Assets/LorbeVia/SaltrockRegion/v07/SharedWorld/v01/ChapterV.unity", BuildChapterV);
            names.Add(ChapterV);
            SceneManager.Register(RegionQuarry, BuildRegionQuarry);
            names.Add(RegionQuarryName);
            var map = ChapterVMap();
            for (int i = 0; i < map.chunkScenes.Length; i++)
            {
                int x = i % 40, z = i / 40;
                string path = map.chunkScenes[i];
                SceneManager.Register(path, () => ChapterVCell(x, z, System.IO.Path.GetFileNameWithoutExtension(path)));
            }
        }

        /// <summary>The 40 × 40 cells of 100 m that RegionWorld streams (index z * 40 + x, origin -2000).</summary>
        public static TundraMapDefinition ChapterVMap()
        {
            if (chapterVMap) return chapterVMap;
            chapterVMap = Asset<TundraMapDefinition>("SaltrockRegionMap v07");
            chapterVMap.grid = new Vector2Int(40, 40);
            chapterVMap.chunkSize = 100f;
            chapterVMap.chunkScenes = new string[1600];
            for (int i = 0; i < 1600; i++)
                chapterVMap.chunkScenes[i] = $"Assets/LorbeVia/SaltrockRegion/v07/Chunks/Saltrock_Cell_{i % 40}_{i / 40}.unity";
            return chapterVMap;
        }

        /// <summary>A cell: its TundraChunk's terrain patch, shaped by RegionLayout.</summary>
        static void ChapterVCell(int cx, int cz, string name) => HeightCell(cx, cz, name, RegionLayout.Height);

        /// <summary>The beach below the Whalebone Shore's cliff, 60 m from the sea, facing it.</summary>
        public static Vector3 ChapterVSpawn()
        {
            var shore = RegionLayout.Spot(0);
            shore.z -= 300f;
            shore.y = RegionLayout.Height(shore.x, shore.z) + 0.3f;
            return shore;
        }

        static GameObject ChapterVPrefab(Transform holder, string name) => Prefab(holder.gameObject, name, typeof(MeshFilter), typeof(MeshRenderer));

        /// <summary>The shared world: the region with the bootstrap that enters it as one realm.</summary>
        static void BuildChapterV()
        {
            var prefabs = BuildRegionV7();
            var crab = ChapterVPrefab(prefabs, "Azure Clawed Crab");
            crab.AddComponent<Animator>();
            var bootstrap = new GameObject("Shared World").AddComponent<SharedWorldBootstrap>();
            bootstrap.shoreWave = ChapterVPrefab(prefabs, "Shore Wave");
            bootstrap.wake = ChapterVPrefab(prefabs, "Boat Wake");
            bootstrap.wake.AddComponent<TrailRenderer>();
            bootstrap.crab = crab;
            bootstrap.hammer = ChapterVPrefab(prefabs, "Thrown Hammer");
            bootstrap.axe = ChapterVPrefab(prefabs, "Thrown Axe");
            bootstrap.legacyEffects = new[] { ChapterVPrefab(prefabs, "Lightning Bolt"), ChapterVPrefab(prefabs, "Frost Nova"), ChapterVPrefab(prefabs, "Healing Light") };
            bootstrap.thrownAlbedo = new Texture2D(512, 512) { name = "Thrown Albedo" };
            bootstrap.thrownNormal = new Texture2D(512, 512) { name = "Thrown Normal" };
            bootstrap.classic = new RuntimeAnimatorController { name = "Classic Combat" };
            bootstrap.nordic = new RuntimeAnimatorController { name = "Nordic Combat" };
        }

        /// <summary>The region on its own: no shared-world bootstrap, so the local entry's own paths run
        /// (saved skiff, god mode's teleport, the local realm). It holds the lighting study the bootstrap
        /// would otherwise add; the combat presentation is not held, as only the bootstrap brings it up.</summary>
        static void BuildRegionQuarry()
        {
            var prefabs = BuildRegionV7();
            var lighting = new GameObject("Saltrock atmosphere").AddComponent<LightingWeatherStudy>();
            lighting.shoreWavePrefab = ChapterVPrefab(prefabs, "Shore Wave");
            lighting.boatWakePrefab = ChapterVPrefab(prefabs, "Boat Wake");
            lighting.boatWakePrefab.AddComponent<TrailRenderer>();
        }

        /// <summary>The RegionV7 roots both scenes hold; returns the inactive holder of their prefabs.</summary>
        static Transform BuildRegionV7()
        {
            Sun();
            var spawn = ChapterVSpawn();
            var hero = Hero(spawn);
            hero.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            hero.cameraTransform.GetComponent<ExplorerCamera>().yaw = 180f;

            // Prefab assets sit under an inactive holder: never awake, copied by Instantiate.
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);

            var world = new GameObject("Saltrock Region").AddComponent<RegionWorld>();
            world.map = ChapterVMap();
            world.player = hero;
            world.spawn = spawn;

            var hud = new GameObject("Travel HUD").AddComponent<TravelHud>();
            hud.barArt = new Texture2D(2056, 765) { name = "barArt" };
            hud.classicBar = new Texture2D(2056, 765) { name = "classicBar" };
            hud.ringArt = new Texture2D(512, 512) { name = "ringArt" };
            hud.classicMap = new Texture2D(512, 512) { name = "classicMap" };
            hud.regionArt = new Texture2D(512, 512) { name = "regionArt" };
            hud.atlasLeft = new Texture2D(512, 512) { name = "atlasLeft" };
            hud.atlasRight = new Texture2D(512, 512) { name = "atlasRight" };
            hud.coldArt = new Texture2D(512, 512) { name = "coldArt" };
            hud.foodArt = new Texture2D(512, 512) { name = "foodArt" };

            var travel = new GameObject("Travel");
            var vehicles = travel.AddComponent<TravelVehicles>();
            vehicles.classicWolfPrefab = RegionWolf(prefabs.transform, "Black Wolf");
            vehicles.nordicWolfPrefab = RegionWolf(prefabs.transform, "Nordic Wolf");
            vehicles.boatPrefab = RegionSkiff(prefabs.transform);
            vehicles.ridingController = new RuntimeAnimatorController { name = "Riding" };
            var controls = travel.AddComponent<TravelControls>();
            controls.world = world;
            controls.classicPrefab = RegionSubject(prefabs.transform, "Classic Viking", true);
            controls.nordicPrefab = RegionSubject(prefabs.transform, "Nordic Viking", false);
            controls.thirdPrefab = RegionSubject(prefabs.transform, "Runeward Viking", false);
            // Each Viking animates with its resident locomotion controller, the one the realm's keepers borrow.
            foreach (var subject in new[] { controls.classicPrefab, controls.nordicPrefab, controls.thirdPrefab })
                subject.animator.runtimeAnimatorController = new RuntimeAnimatorController { name = subject.title + " Locomotion" };
            controls.hud = hud;

            new GameObject("Region Tour").AddComponent<RegionTour>().world = world;

            // COZY's weather sphere starts inactive; RegionEnvironment turns it on once the camera is set.
            var cozy = new GameObject("Cozy Weather Sphere");
            cozy.SetActive(false);
            var sphere = cozy.AddComponent<CozyWeather>();
            cozy.AddComponent<CozyAtmosphereModule>();
            cozy.AddComponent<CozyTimeModule>();
            cozy.AddComponent<CozyWeatherModule>();
            var environment = new GameObject("Region Environment").AddComponent<RegionEnvironment>();
            environment.world = world;
            environment.cozy = sphere;
            // The sea: one water surface at level 0 over the whole region.
            var water = new GameObject("Saltrock Water");
            var sea = new Mesh { name = "Sea", vertices = new[] { new Vector3(-2000f, 0f, -2000f), new Vector3(-2000f, 0f, 2000f), new Vector3(2000f, 0f, 2000f), new Vector3(2000f, 0f, -2000f) }, triangles = new[] { 0, 1, 2, 0, 2, 3 } };
            sea.RecalculateNormals();
            sea.RecalculateBounds();
            water.AddComponent<MeshFilter>().sharedMesh = sea;
            var seaMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Saltrock Water" };
            // The preserved coastal depth: metres of water over the bed, 64 samples across the region.
            var bed = new Texture2D(64, 64, TextureFormat.RFloat, false, true) { name = "Saltrock bed depth" };
            for (int z = 0; z < 64; z++)
                for (int x = 0; x < 64; x++)
                    bed.SetPixel(x, z, new Color(Mathf.Max(0f, -RegionLayout.Height(x * 4000f / 63f - 2000f, z * 4000f / 63f - 2000f)), 0f, 0f));
            bed.Apply();
            seaMaterial.SetTexture("_SaltBedDepth", bed);
            water.AddComponent<MeshRenderer>().sharedMaterial = seaMaterial;
            environment.saltrockWater = water;

            // The quarry lift at the foot of the descent: its car rests at the lower stop.
            var lift = new GameObject("Quarry Lift").AddComponent<QuarryLift>();
            var foot = RegionLayout.QuarryTrack(1f);
            lift.transform.position = new Vector3(foot.x, 0f, foot.z - 20f);
            var car = Ground("Lift Car", new Vector3(0f, lift.lower, 0f), 7f, lift.transform);
            car.layer = 29;
            lift.car = car.transform;
            Transform Gate(string name, Transform parent, float z)
            {
                var gate = new GameObject(name).transform;
                gate.SetParent(parent, false);
                gate.localPosition = new Vector3(0f, 1.2f, z);
                gate.gameObject.AddComponent<BoxCollider>().size = new Vector3(6f, 2.4f, 0.2f);
                return gate;
            }
            Transform Landing(string name, float y)
            {
                var landing = new GameObject(name).transform;
                landing.SetParent(lift.transform, false);
                landing.localPosition = new Vector3(0f, y, 0f);
                return landing;
            }
            lift.carGate = Gate("Car Gate", car.transform, 3.6f);
            lift.lowerGate = Gate("Lower Gate", Landing("Lower Landing", lift.lower), 4f);
            lift.upperGate = Gate("Upper Gate", Landing("Upper Landing", lift.upper), 4f);

            // The mine: a closed shell that reaches below the sea off the shore, its floor 4 m under water.
            var mine = new GameObject("Saltcutter Mine");
            mine.transform.position = new Vector3(spawn.x, 0f, spawn.z - 40f);
            var shell = new GameObject("Mine Shell");
            shell.transform.SetParent(mine.transform, false);
            var collider = shell.AddComponent<MeshCollider>();
            collider.sharedMesh = RegionBox(new Vector3(0f, -1f, 0f), new Vector3(16f, 8f, 16f), inward: true);
            Ground("Mine Floor", new Vector3(0f, -4f, 0f), 16f, mine.transform).layer = 29;
            mine.AddComponent<MineInteriorRegion>().shell = collider;
            return prefabs.transform;
        }
    }
}
