using System;
using System.Reflection;
using BrateLor.CinematicExplosionsFree;
using Elsalio;
using GalriDex;
using MeldeMex;
using MeldeMex.LorbeVia;
using Quaranix;
using Unity.Cinemachine;
using UnityEngine;

namespace Host
{
    /// <summary>The tool and effect components of the vendors' folders and the ambient tools, each in
    /// a small scene of the kind their demo scenes are: the lake, the laser arena, the scanner, the
    /// explosion test, the archer and the ambience.</summary>
    public static partial class Scenes
    {
        public const string Lake = "Lake", Laser = "Laser", Scanner = "Scanner", Explosions = "Explosions",
            Archer = "Archer", Ambience = "Ambience";

        static partial void RegisterTools()
        {
            Add(Lake, BuildLake);
            Add(Laser, BuildLaser);
            Add(Scanner, BuildScanner);
            Add(Explosions, BuildExplosions);
            Add(Archer, BuildArcher);
            Add(Ambience, BuildAmbience);
        }

        /// <summary>A free survey camera (the preview's fly controls over a map with no chunks), so a
        /// player can fly around a tool scene and into its water.</summary>
        static Camera FlyCamera(Vector3 position, float pitch)
        {
            var camera = MainCamera();
            camera.transform.position = position;
            camera.transform.rotation = Quaternion.Euler(pitch, 0f, 0f);
            var fly = camera.gameObject.AddComponent<TundraWorldPreview>();
            fly.map = Asset<TundraMapDefinition>("Fly camera");
            fly.map.chunkScenes = new string[0];
            fly.surveyCamera = camera;
            return camera;
        }


        static Material ToolMaterial(string shader, string name) => new Material(Shader.Find(shader)) { name = name };

        /// <summary>A 20 × 20 lake at y = 0 over a terrain, with a baked reflection probe, the path
        /// LOD strip beside it and the camera above the water (fly down with Q to go under).</summary>
        static void BuildLake()
        {
            var sun = Sun();
            sun.shadows = LightShadows.Soft;
            var terrain = new GameObject("Terrain").AddComponent<Terrain>();
            terrain.terrainData = new TerrainData { size = new Vector3(100f, 30f, 100f) };
            terrain.transform.position = new Vector3(-50f, -20f, -50f);
            var probe = new GameObject("Reflection Probe").AddComponent<ReflectionProbe>();
            probe.bakedTexture = new Texture2D(64, 64) { name = "Lake reflection" };
            FlyCamera(new Vector3(0f, 6f, -14f), 20f);

            var lake = new GameObject("Lake", typeof(MeshFilter), typeof(MeshRenderer));
            lake.transform.localScale = new Vector3(20f, 1f, 20f);
            var tool = lake.AddComponent<LakeTool>();
            tool.lakeMaterial = ToolMaterial("Elsalio/Lake", "Lake water");
            tool.underwaterMaterial = ToolMaterial("Elsalio/Underwater", "Underwater");

            var path = new GameObject("Path LOD").AddComponent<PathLODHeightMultiplier>();
            path.transform.position = new Vector3(14f, 0f, 0f);
            for (int i = 0; i < 4; i++)
            {
                var level = new GameObject("Path LOD" + i, typeof(MeshFilter), typeof(MeshRenderer));
                level.transform.SetParent(path.transform, false);
                level.transform.localPosition = new Vector3(0f, 0f, i * 2f);
            }
        }

        /// <summary>The laser arena: a turret (the "Player") whose continuous beam looks down +z, three
        /// enemies placed through their pool, one in the beam, a falling-objects spawner and a burst
        /// that returns to the turret's muzzle when its particles stop.</summary>
        static void BuildLaser()
        {
            Sun();
            Ground("Arena", Vector3.zero, 60f);
            var camera = MainCamera();
            camera.transform.position = new Vector3(0f, 14f, -12f);
            camera.transform.rotation = Quaternion.Euler(45f, 0f, 0f);
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);

            var turret = new GameObject("Turret");
            turret.tag = "Player";
            var muzzle = new GameObject("Muzzle").transform;
            muzzle.SetParent(turret.transform, false);
            muzzle.localPosition = new Vector3(0f, 0.5f, 0f);
            var beam = new GameObject("Laser", typeof(LineRenderer));
            beam.transform.SetParent(muzzle, false);
            var hit = new GameObject("Hit", typeof(ParticleSystem));
            hit.transform.SetParent(beam.transform, false);
            var flash = new GameObject("Flash", typeof(ParticleSystem));
            flash.transform.SetParent(beam.transform, false);
            var laser = beam.AddComponent<HS_Laser>();
            laser.continuous = true;
            laser.HitEffect = hit;
            laser.FlashEffect = flash;
            laser.enemyHitEffectPrefab = Prefab(prefabs, "Enemy Hit Sparks", typeof(ParticleSystem));
            var sparks = laser.enemyHitEffectPrefab.GetComponent<ParticleSystem>().main;
            sparks.loop = false;
            sparks.duration = 0.3f;
            sparks.startLifetime = 0.3f;

            var enemy = Prefab(prefabs, "Enemy", typeof(MeshFilter), typeof(MeshRenderer));
            var body = enemy.AddComponent<SphereCollider>();
            body.center = new Vector3(0f, 0.5f, 0f);
            body.radius = 0.5f;
            enemy.AddComponent<Rigidbody>();
            var pool = new GameObject("Enemy Pool").AddComponent<HS_EnemyPool>();
            pool.player = turret.transform;
            pool.healthCamera = camera;
            var kind = enemy.AddComponent<HS_Enemy>();
            foreach (var place in new[] { new Vector3(0f, 0f, 5f), new Vector3(-5f, 0f, 7f), new Vector3(5f, 0f, 7f) })
                pool.Spawn(kind, place, Quaternion.LookRotation(-place));

            var falling = new GameObject("Falling Objects").AddComponent<HS_FallingObjects>();
            falling.prefab = Prefab(prefabs, "Crate", typeof(MeshFilter), typeof(MeshRenderer), typeof(Rigidbody));
            falling.spawnCenter = new Vector3(-16f, 8f, 0f);
            falling.poolSize = 10;

            var burst = new GameObject("Muzzle Burst", typeof(ParticleSystem));
            burst.transform.position = new Vector3(0f, 3f, 3f);
            var once = burst.GetComponent<ParticleSystem>().main;
            once.loop = false;
            once.duration = 1f;
            once.startLifetime = 0.5f;
            once.stopAction = ParticleSystemStopAction.Callback;
            SetField(burst.AddComponent<HS_CallBackParent>(), "parentObject", muzzle);
        }

        /// <summary>The scanner on the main camera above a field of tagged targets; LMB sends a wave
        /// that marks each target as it passes.</summary>
        static void BuildScanner()
        {
            Sun();
            Ground("Field", Vector3.zero, 120f);
            var camera = MainCamera();
            camera.transform.position = new Vector3(0f, 1f, 0f);
            // The scan shader rebuilds world positions from the camera's depth texture.
            camera.gameObject.AddComponent<SetCameraDepthTexture>();
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            var scanner = camera.gameObject.AddComponent<HS_Map_scanner_Multi>();
            scanner.screenMat = ToolMaterial("Quaranix/ScannerPostProcess", "Scanner");
            scanner.prefabToPlace = Prefab(prefabs, "Scan Marker", typeof(MeshFilter), typeof(MeshRenderer));
            for (int i = 0; i < 4; i++)
            {
                var target = new GameObject("Target " + (i + 1), typeof(MeshFilter), typeof(MeshRenderer));
                target.tag = "ScannerTarget";
                target.transform.position = new Vector3(0f, 1f, 8f + 10f * i);
            }
        }

        /// <summary>The explosion test: the frame-rate buttons and an explosion that sends its
        /// Cinemachine impulse when it goes off.</summary>
        static void BuildExplosions()
        {
            Sun();
            Ground("Range", Vector3.zero, 40f);
            var camera = MainCamera();
            camera.transform.position = new Vector3(0f, 3f, -12f);
            new GameObject("FPS Test").AddComponent<FPSTest>();
            var explosion = new GameObject("Explosion", typeof(ParticleSystem));
            explosion.transform.position = new Vector3(0f, 0f, 6f);
            explosion.AddComponent<CinemachineImpulseSource>();
            explosion.AddComponent<CustomImpulse>();
        }

        /// <summary>The archer: its spine follows the aiming proxy, and an arrow flies down the range
        /// for two seconds.</summary>
        static void BuildArcher()
        {
            Sun();
            Ground("Range", Vector3.zero, 80f);
            var camera = MainCamera();
            camera.transform.position = new Vector3(4f, 3f, -6f);
            var archer = new GameObject("Human Archer");
            var spine = new GameObject("Spine").transform;
            spine.SetParent(archer.transform, false);
            spine.localPosition = new Vector3(0f, 1.2f, 0f);
            spine.localRotation = Quaternion.Euler(0f, 10f, 0f);
            var proxy = new GameObject("Spine Proxy").transform;
            proxy.SetParent(archer.transform, false);
            proxy.localPosition = spine.localPosition;
            SetField(proxy.gameObject.AddComponent<SpineProxy>(), "originalSpine", spine);
            var arrow = new GameObject("Arrow", typeof(MeshFilter), typeof(MeshRenderer));
            arrow.transform.position = new Vector3(0f, 1.4f, 0.5f);
            arrow.AddComponent<HumanArcherArrow>();
            var target = new GameObject("Target", typeof(MeshFilter), typeof(MeshRenderer));
            target.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 0.2f);
            target.transform.position = new Vector3(0f, 1.4f, 30f);
        }

        /// <summary>The ambient dressing: height fog on the camera, a fog patch, a
        /// school of fish, the water shadow hook on the sun and a rock whose collider follows its
        /// mesh.</summary>
        static void BuildAmbience()
        {
            var sun = Sun();
            sun.shadows = LightShadows.Soft;
            Ground("Shore", Vector3.zero, 80f);
            var camera = FlyCamera(new Vector3(0f, 4f, -16f), 10f);
            camera.gameObject.AddComponent<FogPostProcess>().fogMaterial = ToolMaterial("Hidden/HeightFog", "Height fog");
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);

            var fog = new GameObject("Local Fog");
            fog.transform.position = new Vector3(-10f, 0.5f, 0f);
            var mist = new GameObject("Mist", typeof(ParticleSystem));
            mist.transform.SetParent(fog.transform, false);
            var shape = mist.GetComponent<ParticleSystem>().shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 2f;
            shape.radiusThickness = 0.5f;
            var local = fog.AddComponent<LocalFog>();
            local.sourceMaterial = ToolMaterial("Universal Render Pipeline/Particles/Unlit", "Fog puff");
            // The particle material asset carries both colours.
            local.sourceMaterial.SetColor("_Color", Color.white);
            local.sourceMaterial.SetColor("_EmissionColor", Color.black);
            local.emissionColor = new Color(0.2f, 0.3f, 0.4f);
            // The editor ran OnValidate when these values were set; the scene file holds its result.
            typeof(LocalFog).GetMethod("OnValidate", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(local, null);

            var school = new GameObject("Fish School");
            school.transform.position = new Vector3(10f, -1.5f, 0f);
            var fish = school.AddComponent<FishSchool>();
            SetField(fish, "fishPrefab", Prefab(prefabs, "Fish", typeof(MeshFilter), typeof(MeshRenderer)));
            SetField(fish, "fishCount", 12);

            new GameObject("Water Shadows").AddComponent<WaterShadowAutoSetup>();

            var rock = new GameObject("Rock", typeof(MeshFilter), typeof(MeshRenderer), typeof(MeshCollider));
            rock.transform.position = new Vector3(0f, 0f, 6f);
            rock.GetComponent<MeshFilter>().sharedMesh = PrimitiveMesh(PrimitiveType.Cube);
            rock.AddComponent<ModelBoundCollision>();
        }

        static Mesh PrimitiveMesh(PrimitiveType type)
        {
            var shape = GameObject.CreatePrimitive(type);
            var mesh = shape.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.DestroyImmediate(shape);
            return mesh;
        }
    }
}
