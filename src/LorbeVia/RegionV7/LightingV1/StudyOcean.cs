/*
 * Replaces a region's authored water with a camera-following ocean mesh whose Gerstner swell, foam
 * and colour follow the weather. It also answers CPU-side height, depth and attenuation queries
 * for buoyancy solvers, shore foam and wakes. Initialize must run first: it records the original
 * renderer and its enabled state, copies and reconfigures a material, caches the seabed depth and
 * a coast-exposure grid, and builds the hidden surface and shore objects. SetActive then swaps the
 * original water for this one. LateUpdate ramps sea state, pushes material values, rebuilds the
 * mesh as the camera moves, and keeps boat solvers and wakes matched to the current boats.
 * OnDestroy restores the original renderer.
 */
using MeldeMex.LorbeVia.RegionV7.RealmV1;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using StylizedWater3;

namespace MeldeMex.LorbeVia.RegionV7.LightingV1
{
    /// <summary>High-detail camera-local water driven by a varied Gerstner swell profile, replacing the region's original water while active.</summary>
    [DefaultExecutionOrder(200)]
    public sealed class StudyOcean : MonoBehaviour
    {
        /// <summary>
        /// Supplies weather, daylight, camera, vehicles and surge events. It is dereferenced
        /// without a null check in Height, SetBoatPreview and LateUpdate, so it must be assigned
        /// before the ocean is activated.
        /// </summary>
        public LightingWeatherStudy study;
        public bool Ready { get; private set; }
        public Material WaterMaterial => material;
        /// <summary>
        /// Gives other components the same shallow-water and shelter factor that Height multiplies
        /// the swell by.
        /// </summary>
        public float LocalWaveAttenuation(Vector3 p) => Attenuation(p);
        /// <summary>
        /// Moved in LateUpdate toward a weather target between .05 and 1, or copied from the shared
        /// environment when the world is shared.
        /// </summary>
        public float SeaState { get; private set; }
        public GameObject shorelinePrefab;
        public GameObject wakePrefab;
        public bool storm;
        public bool boatPreview;
        /// <summary>
        /// Reads back the _WaveHeight that LateUpdate derives from SeaState, and is 0 before a
        /// material exists. Height passes it to the Gerstner solver as the vertical strength.
        /// </summary>
        public float WaveScale => material ? material.GetFloat("_WaveHeight") : 0f;
        public int ShoreEffects => shoreWash ? shoreWash.Segments : 0;
        public StudyShoreFoam shoreWash;
        /// <summary>
        /// Phase of one travelling plane wave along a fixed heading. Its angular speed is Sqrt(9.8
        /// * frequency), the deep-water relation, and it uses the same .75 time scale as Height and
        /// _WaveSpeed so it keeps pace with the rendered swell.
        /// </summary>
        public float SwellPhase(Vector3 p)
        {
            const float frequency = 0.14279968f, direction = 4.101524f;
            return (Mathf.Sin(direction) * p.x + Mathf.Cos(direction) * p.z) * frequency - Mathf.Sqrt(9.8f * frequency) * SaltrockRealm.WaterSeconds * .75f;
        }

        /// <summary>
        /// Spawn point of the demonstration skiff, which also patrols around it.
        /// </summary>
        public readonly Vector3 PreviewCenter = new(1685, 0, 475);
        public StudyBuoyancy preview;
        /// <summary>
        /// source is the region's own water renderer, which is only toggled and never destroyed;
        /// renderer belongs to the surface object created here.
        /// </summary>
        private MeshRenderer source, renderer;
        private Material original, material;
        private Mesh mesh;
        private WaveProfile waves;
        private Texture2D depth;
        private Color[] bed;
        private int bedSize;
        /// <summary>
        /// sourceEnabled is captured once in Initialize, so deactivation and OnDestroy put the
        /// original back exactly as it was found rather than forcing it on.
        /// </summary>
        private bool sourceEnabled, active;
        private GameObject surface, shoreRoot, ownedWake;
        private StudyBuoyancy playerBody;
        private TravelBoat followedBoat;
        /// <summary>
        /// Earliest unscaled time at which LateUpdate may check whether the mesh must be rebuilt.
        /// </summary>
        private float nextUpdate;
        /// <summary>
        /// Starts far from any real camera position, so the first active LateUpdate always finds
        /// the focus more than 32 m away and builds the mesh.
        /// </summary>
        private Vector2 anchor = new(99999, 99999), shoreAnchor = new(99999, 99999);
        /// <summary>
        /// Pooled shore-wave objects. PlaceShoreWaves never places more than this list holds.
        /// </summary>
        private readonly List<GameObject> shores = new();
        /// <summary>
        /// One wake per shared-world boat, added and removed in LateUpdate as boats appear and
        /// vanish.
        /// </summary>
        private readonly Dictionary<TravelBoat, GameObject> sharedWakes = new();
        private float[] exposure;
        /// <summary>
        /// The exposure grid has 64 cells per side, so 65 × 65 samples spaced 62.5 m cover the 4000
        /// m square from -2000 to 2000.
        /// </summary>
        private const int ExposureGrid = 64, ShoreSlots = 18;

        /// <summary>
        /// True only once the replacement is off and the original renderer's enabled flag matches
        /// the value captured at initialization.
        /// </summary>
        public bool Restored => !active && source && source.enabled == sourceEnabled;

        /// <summary>
        /// Throws if the comparison shader is missing or unsupported, or if the original depth
        /// texture is absent or unreadable. Ready stays false then, so every other method does
        /// nothing.
        /// </summary>
        public void Initialize(RegionEnvironment environment)
        {
            source = environment.saltrockWater.GetComponent<MeshRenderer>();
            original = source.sharedMaterial;
            sourceEnabled = source.enabled;
            // In a shared-world entry the shared ocean material is the template; otherwise the
            // region's own material is copied, so the original is never edited.
            Material authored = SaltrockRealm.SharedEntry ? SharedAssetLibrary.Load<Material>("Assets/LorbeVia/SaltrockRegion/v07/SharedWorld/v01/Resources/SharedWorld/v01/OnlineOcean.mat") : original;
            material = new Material(authored) { name = "Local weather ocean comparison" };
            var shader = Shader.Find("RUNEWARD/Underwater coast/Offshore water");
            if (!shader || !shader.isSupported) throw new InvalidOperationException("The comparison water shader is unavailable.");
            material.shader = shader;
            material.SetFloat("_Cull", 0);
            material.SetFloat("_ReceiveDynamicEffectsHeight", 0);
            material.SetFloat("_ReceiveDynamicEffectsFoam", 1);
            material.SetFloat("_ReceiveDynamicEffectsNormal", 1);
            material.SetFloat("_VertexColorFoam", 0);
            material.SetFloat("_FoamClipping", .55f);
            material.SetFloat("_FoamStrength", .65f);
            material.SetColor("_BaseColor", new Color(.065f, .19f, .27f, .98f));
            material.SetColor("_ShallowColor", new Color(.23f, .48f, .51f, .2f));
            material.SetColor("_SaltDeepTint", new Color(.58f, .75f, .84f, 1));

            // The texture must be CPU-readable because GetPixels copies it into bed, which Depth
            // samples every call.
            depth = original.GetTexture("_SaltBedDepth") as Texture2D;
            if (!depth || !depth.isReadable) throw new InvalidOperationException("The preserved coastal depth texture must be readable for the water comparison.");
            bed = depth.GetPixels();
            bedSize = depth.width;
            exposure = new float[(ExposureGrid + 1) * (ExposureGrid + 1)];
            for (int z = 0; z <= ExposureGrid; z++)
                for (int x = 0; x <= ExposureGrid; x++)
                {
                    // Example: x = 32 gives 32 * 62.5 - 2000 = 0, the square's centre.
                    var point = new Vector3(x * 62.5f - 2000, 0, z * 62.5f - 2000);
                    float distance = RegionLayout.CoastDistance(new Vector2(point.x, point.z));
                    // Exposure falls from 1 near the coast to .12 beyond 240 m. Example: at 170 m
                    // InverseLerp gives .5, SmoothStep keeps .5, and the result is Lerp(1, .12,
                    // .5) = .56.
                    exposure[z * (ExposureGrid + 1) + x] = Mathf.Lerp(1, .12f, Mathf.SmoothStep(0, 1, Mathf.InverseLerp(100, 240, distance)));
                }

            waves = ScriptableObject.CreateInstance<WaveProfile>();
            waves.name = "Saltrock varied ocean swell";
            waves.layers = new[]
            {
                new WaveProfile.Wave{ waveLength=44, amplitude=1.05f, steepness=.32f, direction=235 },
                new WaveProfile.Wave{ waveLength=25, amplitude=.48f, steepness=.24f, direction=249 },
                new WaveProfile.Wave{ waveLength=12, amplitude=.20f, steepness=.15f, direction=216 },
                new WaveProfile.Wave{ waveLength=6.5f, amplitude=.075f, steepness=.10f, direction=277 }
            };
            // Order matters: averages are computed before the shader parameters (including the
            // lookup texture freed in OnDestroy) are built, and both come before they are copied
            // into the material.
            waves.RecalculateAverages();
            waves.UpdateShaderParameters();
            waves.ApplyToMaterial(material);
            material.EnableKeyword("_WAVES");
            material.SetFloat("_WaveMaxLayers", 4);
            material.SetFloat("_WaveFrequency", 1);
            material.SetFloat("_WaveSpeed", .75f);
            material.SetFloat("_Speed", 1);
            material.SetFloat("_WaveNormalStr", 1);
            material.SetFloat("_WaveSteepness", .40f);
            material.SetVector("_Direction", new Vector4(1, 1, 0, 0));
            material.SetFloat("_VertexColorWaveFlattening", 1);
            material.SetVector("_WaveFadeDistance", new Vector4(1100, 2000, 0, 0));

            surface = new GameObject("Comparison ocean · local surface detail");
            surface.transform.SetParent(transform, false);
            // Layer 29 is shared with the preview skiff and every wake added by AddWake.
            surface.layer = 29;
            // 32-bit indices are required because the inner grid alone has 225 × 225 = 50,625
            // vertices and the four outer rings add 4 × 73 × 225 more.
            mesh = new Mesh { name = "Camera-local ocean rings", indexFormat = IndexFormat.UInt32 };
            // Marked dynamic because BuildMesh refills it whenever the camera moves beyond 32 m of
            // the anchor.
            mesh.MarkDynamic();
            var filter = surface.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            renderer = surface.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = true;
            var runtimeWater = surface.AddComponent<WaterObject>();
            runtimeWater.material = material;
            runtimeWater.meshFilter = filter;
            runtimeWater.meshRenderer = renderer;
            shoreRoot = new GameObject("Local breaking shore waves");
            shoreRoot.transform.SetParent(transform, false);
            shoreWash = shoreRoot.AddComponent<StudyShoreFoam>();
            shoreWash.Initialize(this);
            // Both objects stay hidden until SetActive(true), so initializing does not replace the
            // original water.
            surface.SetActive(false);
            shoreRoot.SetActive(false);
            Ready = true;
        }

        /// <summary>
        /// Bilinearly samples the red channel of the cached seabed over the 4000 m square centred
        /// on the origin, with rows indexed by z.
        /// </summary>
        public float Depth(Vector3 p)
        {
            // Clamping to bedSize - 1.001 keeps x + 1 and z + 1 inside the texture at the far
            // edge.
            float gx = Mathf.Clamp((p.x + 2000f) / 4000f * (bedSize - 1), 0, bedSize - 1.001f);
            float gz = Mathf.Clamp((p.z + 2000f) / 4000f * (bedSize - 1), 0, bedSize - 1.001f);
            int x = (int)gx, z = (int)gz;
            float h0 = Mathf.Lerp(bed[z * bedSize + x].r, bed[z * bedSize + x + 1].r, gx - x);
            float h1 = Mathf.Lerp(bed[(z + 1) * bedSize + x].r, bed[(z + 1) * bedSize + x + 1].r, gx - x);
            float d = Mathf.Lerp(h0, h1, gz - z);
            // Outside the square the edge value is extended and deepened by .15 per metre of
            // Chebyshev distance. Example: (2100, 0, 0) adds 100 * .15 = 15.
            return d + Mathf.Max(0, Mathf.Max(Mathf.Abs(p.x), Mathf.Abs(p.z)) - 2000f) * .15f;
        }

        public float OceanExposure(Vector3 p)
        {
            // Before Initialize fills the grid, every point counts as fully exposed.
            if (exposure == null) return 1;
            float gx = Mathf.Clamp((p.x + 2000f) / 62.5f, 0, ExposureGrid - .001f);
            float gz = Mathf.Clamp((p.z + 2000f) / 62.5f, 0, ExposureGrid - .001f);
            int x = (int)gx, z = (int)gz, stride = ExposureGrid + 1;
            // Bilinear blend of the four exposure samples around p, clamped to the grid like
            // Depth.
            return Mathf.Lerp(Mathf.Lerp(exposure[z * stride + x], exposure[z * stride + x + 1], gx - x), Mathf.Lerp(exposure[(z + 1) * stride + x], exposure[(z + 1) * stride + x + 1], gx - x), gz - z);
        }

        float Attenuation(Vector3 p)
        {
            // Shallow water (or ground sampled above sea level) fades the local swell to zero; sheltered coast is damped further.
            float d = Mathf.Max(0, Depth(p));
            // The tighter of the two ramps wins. Example: at depth 2 SmoothStep(.5) is .5 and 2 /
            // 4.6 is .435, so .435 times exposure. From 4.6 m down only exposure remains.
            return OceanExposure(p) * Mathf.Min(Mathf.SmoothStep(0, 1, Mathf.Clamp01(d / 4f)), Mathf.Clamp01(d / 4.6f));
        }

        public float Height(Vector3 p)
        {
            // Gives 0 whenever the replacement ocean is not in use, so callers then see a flat
            // sea.
            if (!Ready || !active) return 0;
            var layers = waves; float dummyScale = 0; float2 pos = new(p.x, p.z);
            // The .75 time scale matches _WaveSpeed, so this CPU height follows the shader's
            // displacement.
            float attenuation = 1, time = SaltrockRealm.WaterSeconds * .75f; float2 n = 1; float3 strength = new(1, WaveScale, 1);
            float offset = StylizedWater3.Gerstner.ComputeHeight(layers, dummyScale, pos, ref attenuation, ref time, ref n, ref strength, layers.layers.Length - 1);
            // Storm surge from the study's events is added after attenuation, so it also raises
            // shallow water where the swell has faded out.
            return offset * Attenuation(p) + (study.events ? study.events.SurgeHeight(p) : 0);
        }

        public void SetActive(bool value)
        {
            // Ignored until Initialize has finished, which leaves the original water untouched.
            if (!Ready) return;
            active = value;
            // The original is re-enabled only if it was enabled when captured.
            if (source) source.enabled = !value && sourceEnabled;
            if (surface) surface.SetActive(value);
            if (shoreRoot) shoreRoot.SetActive(value);
            if (preview) preview.gameObject.SetActive(value && boatPreview);
            if (playerBody) playerBody.gameObject.SetActive(value);
            if (ownedWake) ownedWake.SetActive(value);
            foreach (var wake in sharedWakes.Values) if (wake) wake.SetActive(value);
            if (followedBoat) followedBoat.WavePoseDriven = value;
            // Turning off clears the hull's local offset so the boat sits in its authored pose
            // without the wave solver.
            if (!value && followedBoat && followedBoat.hull) { followedBoat.hull.localPosition = Vector3.zero; followedBoat.hull.localRotation = Quaternion.identity; }
        }

        public void SetBoatPreview(bool value)
        {
            boatPreview = value;
            // The preview works only against the replacement ocean, so turning it on switches the
            // study away from the original water.
            if (value && study.Original) study.SetOriginal(false);
            if (value && !preview)
            {
                var root = new GameObject("Ocean demonstration skiff");
                root.transform.SetParent(transform);
                root.transform.position = PreviewCenter;
                var axis = new GameObject("Forward axis").transform;
                axis.SetParent(root.transform, false);
                // The model sits under a 180-degree turned axis so its forward direction matches
                // the root's.
                axis.localRotation = Quaternion.Euler(0, 180, 0);
                var model = UnityEngine.Object.Instantiate(study.controls.vehicles.boatPrefab, axis);
                TravelVehicles.Layer(model.transform, 29);
                // Colliders are removed so the display skiff cannot push or block anything.
                foreach (var col in model.GetComponentsInChildren<Collider>()) UnityEngine.Object.Destroy(col);
                preview = root.AddComponent<StudyBuoyancy>(); preview.Initialize(this, null);
                preview.patrol = true; preview.patrolCenter = PreviewCenter; AddWake(root.transform);
            }
            // The skiff is shown only while both the preview flag and the ocean are on, so calling
            // this while inactive creates it hidden.
            if (preview) preview.gameObject.SetActive(value && active);
        }

        GameObject AddWake(Transform target)
        {
            // Returns null without a prefab. Callers store that null and later skip it.
            if (!wakePrefab) return null;
            var effect = UnityEngine.Object.Instantiate(wakePrefab, target); effect.name = "Moving hull wake";
            TravelVehicles.Layer(effect.transform, 29);
            // Placed 1.8 m behind the target's origin at .45 scale. The name is what OnDestroy
            // searches the followed hull for.
            effect.transform.localPosition = new Vector3(0, 0, -1.8f); effect.transform.localRotation = Quaternion.identity; effect.transform.localScale = Vector3.one*.45f;
            // The model wake is authored for arm's length from a full boat; at the study's 4 m scale the same physical
            // emitters are scaled down, shortened and driven weaker so they sit on the hull like the engine's do.
            foreach (var trail in effect.GetComponentsInChildren<TrailRenderer>()) { trail.widthMultiplier *= .22f; trail.time = Mathf.Min(trail.time, 8); }
            foreach (var emitter in effect.GetComponentsInChildren<StylizedWater3.DynamicEffect>()) emitter.foamAmount *= .6f;
            return effect;
        }

        private void LateUpdate()
        {
            if (!Ready || !active) return;
            float precipitation = study.weatherAir ? Mathf.Max(study.weatherAir.Rain, study.weatherAir.Snow) : 0;
            // Storm forces 1. Weather 2 or above scales with the stronger of rain and snow, e.g.
            // precipitation .5 gives Lerp(.08, .95, .5) = .515. Weather 1 gives .3, anything else
            // .05.
            float target = storm ? 1f : study.weather >= 2 ? Mathf.Lerp(.08f, .95f, precipitation) : study.weather == 1 ? .3f : .05f;
            // Locally the state moves at most 1/8 per second, so going from .05 to .3 takes about
            // 2 seconds.
            SeaState = study.SharedWorld ? SaltrockRealm.Shared.Environment.seaState : Mathf.MoveTowards(SeaState, target, Time.unscaledDeltaTime / 8);
            // The engine's open-ocean Saltrock mesh uses about 0.46 m scale; storm state no longer inflates it to 4.4 m.
            material.SetFloat("_WaveHeight", Mathf.Lerp(.46f, 2.2f, SeaState));
            material.SetFloat("_NormalStrength", Mathf.Lerp(.16f, .34f, SeaState));
            // The shared no-bow physical sea owns the dynamic whitecaps; keep only a very small faint baseline.
            material.SetFloat("_FoamBaseAmount", Mathf.Lerp(0, .015f, SeaState));
            // The crest foam height window lowers as the sea rises, so more of each wave reaches
            // foam.
            material.SetVector("_FoamCrestMinMaxHeight", new Vector4(Mathf.Lerp(1.05f, .94f, SeaState), Mathf.Lerp(1.4f, 1.28f, SeaState), 0, 0));
            material.SetFloat("_IntersectionLength", .3f); material.SetFloat("_IntersectionRippleStrength", .15f); material.SetFloat("_IntersectionStrength", .12f);
            material.SetColor("_SaltHazeColor", Color.Lerp(new Color(.016f, .033f, .052f), new Color(.30f, .46f, .52f), study.Daylight));
            var camera = study.controls.cameraControl.transform;
            var focus = new Vector2(camera.position.x, camera.position.z);
            // The camera check runs at most every .7 seconds. The mesh is rebuilt only after the
            // camera strays more than 32 m from the anchor, with the new anchor snapped to a 32 m
            // grid.
            if (Time.unscaledTime > nextUpdate)
            {
                nextUpdate = Time.unscaledTime + .7f;
                if (Vector2.Distance(focus, anchor) > 32)
                {
                    anchor = new Vector2(Mathf.Round(focus.x / 32) * 32, Mathf.Round(focus.y / 32) * 32);
                    BuildMesh();
                }
            }

            var boat = study.controls.vehicles.boat;
            // In a shared world the locally owned solver, wake and followed boat are dropped, and
            // wakes are kept in step with the live shared boats instead.
            if (study.SharedWorld)
            {
                if (playerBody) Destroy(playerBody.gameObject);
                if (ownedWake) Destroy(ownedWake);
                if (followedBoat) followedBoat.WavePoseDriven = false;
                playerBody = null; ownedWake = null; followedBoat = null;
                var boats = study.controls.vehicles.SharedBoats.Where(b => b).ToArray();
                foreach (var authority in boats) if (!sharedWakes.ContainsKey(authority))
                {
                    var effect = AddWake(transform);
                    sharedWakes[authority] = effect;
                    if (effect) effect.AddComponent<SharedBoatWake>().Initialize(authority);
                }
                // Keys are copied first because entries are removed while iterating. Destroyed or
                // departed boats lose their wake.
                foreach (var authority in sharedWakes.Keys.ToArray()) if (!authority || !boats.Contains(authority))
                {
                    if (sharedWakes[authority]) Destroy(sharedWakes[authority]);
                    sharedWakes.Remove(authority);
                }
            } else
            {
            // Outside a shared world, any shared wakes left from before are destroyed.
            foreach (var effect in sharedWakes.Values) if (effect) Destroy(effect);
            sharedWakes.Clear();
            // A newly assigned boat replaces the previous solver and wake and releases the old
            // boat from wave-driven posing.
            if (boat && boat != followedBoat)
            {
                if (playerBody) Destroy(playerBody.gameObject);
                if (ownedWake) Destroy(ownedWake);
                if (followedBoat) followedBoat.WavePoseDriven = false;
                followedBoat = boat; boat.WavePoseDriven = true;
                var root = new GameObject("Owned skiff buoyancy solver");
                root.transform.SetParent(transform);
                root.transform.position = boat.transform.position;
                playerBody = root.AddComponent<StudyBuoyancy>(); playerBody.Initialize(this, boat);
                ownedWake = AddWake(boat.hull);
            }
            if (playerBody && boat)
            {
                // The solver runs only while the boat object itself is active.
                playerBody.gameObject.SetActive(boat.gameObject.activeSelf);
                if (boat.hull)
                {
                    // The hull copies the solver's world pose every frame, so the boat rides the
                    // simulated surface.
                    boat.hull.position = playerBody.transform.position;
                    boat.hull.rotation = playerBody.transform.rotation;
                    if (study.controls.vehicles.mode == TravelVehicles.Mode.Rowing)
                    {
                        // Rowing owns the torso/arm chain, not the existing low cockpit seat. Feed the hero's own
                        // rigid waterline into the hand IK without adding a model or repositioning an oar placement.
                        var hero = study.controls.Hero; hero.position = new Vector3(hero.position.x, playerBody.transform.position.y, hero.position.z);
                    }
                }
            }
            }
        }

        /// <summary>
        /// Picks shore-wave spots where depth is between .15 and 3.5 on a 15 × 15 grid of points 30
        /// m apart, reaching 210 m each way.
        /// </summary>
        void PlaceShoreWaves(Vector2 camera)
        {
            // The visible water mesh is intentionally dense immediately around the player, so a coastal ring must step outward
            // until it covers the whole engaged foam range rather than spending all its budget in that inner bowl.
            var candidates = new List<Vector3>();
            for (int dz = -7; dz <= 7; dz++) for (int dx = -7; dx <= 7; dx++)
            {
                var p = new Vector3(camera.x + dx * 30, 0, camera.y + dz * 30);
                float d = Depth(p); if (d > .15f && d < 3.5f) candidates.Add(p);
            }
            // Nearest candidates come first, so the limited pool is spent closest to the camera.
            candidates.Sort((a, b) => {
                var da = new Vector2(a.x, a.z) - camera; var db = new Vector2(b.x, b.z) - camera; return da.sqrMagnitude.CompareTo(db.sqrMagnitude);
            });
            var placed = new List<Vector3>();
            foreach (var p in candidates)
            {
                if (placed.Count >= shores.Count) break;
                // Spots closer than 55 m to one already placed are skipped.
                if (placed.Any(q => (q - p).sqrMagnitude < 55f * 55f)) continue;
                // Central differences 6 m apart point toward deeper water. Flat spots, with a
                // squared gradient under .03, get no wave.
                Vector3 toward = new(Depth(p + Vector3.right * 6) - Depth(p - Vector3.right * 6), 0, Depth(p + Vector3.forward * 6) - Depth(p - Vector3.forward * 6));
                float gradient = toward.sqrMagnitude;
                if (gradient < .03f) continue;
                int index = placed.Count; placed.Add(p);
                // Each wave sits 12 m toward deeper water and faces the shallows.
                var sign = shores[index]; sign.transform.SetPositionAndRotation(p + toward.normalized * 12, Quaternion.LookRotation(-toward));
                // Perlin noise at the spot gives a steady scale between .7 and .9, so the size
                // does not flicker between placements.
                sign.transform.localScale = Vector3.one * (.7f + .2f * Mathf.PerlinNoise(p.x, p.z)); sign.SetActive(true);
            }
            // Pool entries left unused are hidden.
            for (int i = placed.Count; i < shores.Count; i++) shores[i].SetActive(false);
        }

        /// <summary>
        /// Rebuilds a world-space mesh around the anchor: a dense 1 m inner grid plus four outer
        /// strips, one for each side of a growing square.
        /// </summary>
        void BuildMesh()
        {
            var verts = new List<Vector3>(51_000); var colors = new List<Color>(51_000); var normals = new List<Vector3>(51_000); var uv = new List<Vector2>(51_000);
            void V(float x, float z)
            {
                var p = new Vector3(x + anchor.x, 0, z + anchor.y);
                verts.Add(p); normals.Add(Vector3.up); uv.Add(new Vector2(p.x * .1f, p.z * .1f));
                // Blue holds 1 - Attenuation so the shader's vertex-colour flattening removes
                // swell in shallow or sheltered water.
                colors.Add(new Color(0, 0, 1 - Attenuation(p), 0));
            }
            // 1 m spacing lets the oscillator's long-crest phase and amplitude travel continuously
            // across the flat local ocean while still avoiding hard tessellation seams.
            var local = new List<int>();
            const int localCells = 224;
            // 224 one-metre cells span -112 to 112, giving 50,625 vertices; this is why the lists
            // start at 51,000.
            for (int z = 0; z <= localCells; z++) for (int x = 0; x <= localCells; x++) V(-112 + x, -112 + z);
            for (int z = 0; z < localCells; z++) for (int x = 0; x < localCells; x++)
            {
                int a = z * (localCells+1) + x;
                local.AddRange(new[]{a,a+localCells+1,a+1,a+1,a+localCells+1,a+localCells+2});
            }
            for (int ring = 0; ring < 4; ring++)
            {
                // Keep the 1 m focus close to the player, then move the 8 m-per-cell support out
                // with the distant long swell.
                int start = verts.Count;
                const int segs = 72, width = 224;
                for (int i = 0; i <= segs; i++)
                {
                    // Radii step 8 m from 112 to 560, then grow quadratically to 5000. Example: i
                    // = 64 gives 560 + 4440 * .25 = 1670.
                    float r = i <= 56 ? 112 + i * 8 : 560 + 4440 * Mathf.Pow((i - 56) / 16f, 2);
                    for (int z = 0; z <= width; z++)
                    {
                        float f = Mathf.Lerp(-r, r, z / (float)width);
                        // Each ring index lays one side of the square at distance r, with 225
                        // points spread from -r to r.
                        if (ring == 0) V(f, -r); else if (ring == 1) V(r, f); else if (ring == 2) V(-f, r); else V(-r, -f);
                    }
                }
                for (int i = 0; i < segs; i++) for (int z = 0; z < width; z++)
                {
                    int a = start + i * (width+1) + z;
                    local.AddRange(new[]{a,a+1,a+width+1,a+1,a+width+2,a+width+1});
                }
            }
            mesh.Clear(); mesh.SetVertices(verts); mesh.SetNormals(normals); mesh.SetUVs(0, uv); mesh.SetColors(colors); mesh.SetTriangles(local, 0);
            // Set by hand to cover the ±5000 m outer edge, plus vertical room for the displacement
            // the shader adds.
            mesh.bounds = new Bounds(new Vector3(anchor.x, 0, anchor.y), new Vector3(10010, 65, 10010));
        }

        /// <summary>
        /// Releases the shared wakes and the followed boat's wave posing, restores the original
        /// renderer's enabled state, and destroys the material, mesh and wave profile created here.
        /// </summary>
        void OnDestroy()
        {
            foreach (var effect in sharedWakes.Values) if (effect) Destroy(effect);
            sharedWakes.Clear();
            if (followedBoat) followedBoat.WavePoseDriven = false;
            if (source) source.enabled = sourceEnabled;
            // The profile's lookup texture is destroyed separately from the profile.
            if (waves) { if (waves.shaderParametersLUT) Destroy(waves.shaderParametersLUT); Destroy(waves); }
            if (material) Destroy(material); if (mesh) Destroy(mesh);
            // The owned wake was parented to the boat hull, so it is found by the name AddWake
            // gave it.
            if (followedBoat && followedBoat.hull) { var old = followedBoat.hull.Find("Moving hull wake"); if (old) Destroy(old.gameObject); }
        }
    }
}
