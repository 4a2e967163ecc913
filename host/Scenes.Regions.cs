/*
 * Builds the six Saltrock region scenes and each version's 1600 cell scenes, reaching every
 * version's classes only through reflection because they share names across namespaces.
 * RegisterRegions adds one builder per version and, for every cell path of that version's cached
 * map, a builder that shapes the cell's terrain from the version's RegionLayout.Height.
 * BuildRegion places the hero by walking south from the layout's first spot to the shore, then
 * creates the prefabs, world, HUD, vehicles, controls, tour, foliage, environment and mine and
 * links them with SetField, so every field name used must exist on that version's types. RegionBox
 * supplies the box meshes used for rigs, hull, foliage and mine shell.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DistantLands.Cozy;
using MeldeMex;
using MeldeMex.LorbeVia;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    /// <summary>The six Saltrock Tundra blockouts (LorbeVia RegionV1 … RegionV6). Their classes share
    /// names in one namespace per version, so one builder takes the version and finds the types there.</summary>
    public static partial class Scenes
    {
        /// <summary>The path the V1 soundtrack waits for (Fenvetor.SaltrockAudio.V1.RegionAmbientMusic).</summary>
        public const string RegionCapital = "Assets/LorbeVia/SaltrockRegion/v06/Saltrock_Region_Capital.unity";
        /// <summary>
        /// Cells per side: 40 cells of 100 m cover -2000 to 2000 m on both axes, the same span as
        /// the water plane.
        /// </summary>
        const int RegionCells = 40;
        /// <summary>
        /// One map per version, filled by RegionMap and reused by cell registration and
        /// BuildRegion.
        /// </summary>
        static readonly Dictionary<int, TundraMapDefinition> regionMaps = new Dictionary<int, TundraMapDefinition>();

        static partial void RegisterRegions()
        {
            for (int v = 1; v <= 6; v++)
            {
                // A fresh copy per iteration for the lambda; capturing v would leave every builder
                // with 7 once the loop ends.
                int version = v;
                Add("RegionV" + v, () => BuildRegion(version));
                // Each version's cell scenes are registered here, next to the version's own scene.
                RegionChunkScenes(version);
            }
            // The capital path builds the same scene as RegionV6.
            Add(RegionCapital, () => BuildRegion(6));
        }

        /// <summary>
        /// Looks up MeldeMex.LorbeVia.RegionV{version}.{name} in the assembly that holds
        /// ExplorerController; nested types are written with +, as in RegionFoliage+Batch. Passing
        /// true makes a missing type throw instead of returning null.
        /// </summary>
        public static Type RegionType(int version, string name) =>
            typeof(ExplorerController).Assembly.GetType("MeldeMex.LorbeVia.RegionV" + version + "." + name, true);

        /// <summary>
        /// Calls the version's public static RegionLayout.Height(x, z) by reflection on every
        /// sample, with nothing cached; the result must be a boxed float or the unboxing cast
        /// throws.
        /// </summary>
        static float RegionHeight(int version, float x, float z) =>
            (float)RegionType(version, "RegionLayout").GetMethod("Height").Invoke(null, new object[] { x, z });

        /// <summary>The 40 × 40 cell map each version streams (RegionWorld indexes chunkScenes by z * 40 + x).</summary>
        public static TundraMapDefinition RegionMap(int version)
        {
            // Reuses the cached map unless Unity reports it destroyed; a fresh load then
            // overwrites the asset's grid, chunk size and chunk list.
            if (regionMaps.TryGetValue(version, out var map) && map) return map;
            map = Asset<TundraMapDefinition>("SaltrockRegionMap v0" + version);
            map.grid = new Vector2Int(RegionCells, RegionCells);
            map.chunkSize = 100f;
            map.chunkScenes = new string[RegionCells * RegionCells];
            // Index i is column i % 40 and row i / 40: i = 41 gives Saltrock_Cell_1_1, the same
            // cell that z * 40 + x finds.
            for (int i = 0; i < map.chunkScenes.Length; i++)
                map.chunkScenes[i] = $"Assets/LorbeVia/SaltrockRegion/v0{version}/Chunks/Saltrock_Cell_{i % RegionCells}_{i / RegionCells}.unity";
            regionMaps[version] = map;
            return map;
        }

        /// <summary>A cell's scene holds its terrain patch on layer 29 (the layer the travel code reads
        /// ground and water depth from), a mesh collider shaped by the version's RegionLayout at 10 m
        /// spacing. The 9600 cell scenes are registered straight with the scene manager so the host's
        /// scene list stays readable.</summary>
        static void RegionChunkScenes(int version)
        {
            var map = RegionMap(version);
            for (int i = 0; i < map.chunkScenes.Length; i++)
            {
                // x, z and path are declared inside the loop body, so each lambda captures its own
                // values.
                int x = i % RegionCells, z = i / RegionCells;
                string path = map.chunkScenes[i];
                SceneManager.Register(path, () => RegionCell(version, x, z, System.IO.Path.GetFileNameWithoutExtension(path)));
            }
        }

        static void RegionCell(int version, int cx, int cz, string name) =>
            HeightCell(cx, cz, name, (x, z) => RegionHeight(version, x, z));

        /// <summary>A region cell: one root with its TundraChunk and a 100 m terrain patch on layer 29,
        /// shaped by the given height at 10 m spacing (cells start at -2000 m).</summary>
        public static TundraChunk HeightCell(int cx, int cz, string name, Func<float, float, float> height)
        {
            // 11 samples a side at 100 / 10 = 10 m spacing; cell cx starts at cx × 100 - 2000, so
            // cx = 0 starts at -2000 and cx = 39 at 1900.
            const int samples = 11;
            float cell = 100f, step = cell / (samples - 1), x0 = cx * cell - 2000f, z0 = cz * cell - 2000f;
            var vertices = new Vector3[samples * samples];
            for (int j = 0; j < samples; j++)
                for (int i = 0; i < samples; i++)
                    vertices[j * samples + i] = new Vector3(i * step, height(x0 + i * step, z0 + j * step), j * step);
            var triangles = new List<int>();
            for (int j = 0; j < samples - 1; j++)
                for (int i = 0; i < samples - 1; i++)
                {
                    // a and b are neighbours along x, c and d the row above them; each grid square
                    // becomes triangles (a, c, d) and (a, d, b), 200 per cell.
                    int a = j * samples + i, b = a + 1, c = a + samples, d = c + 1;
                    triangles.AddRange(new[] { a, c, d, a, d, b });
                }
            var mesh = new Mesh { name = name + " terrain", vertices = vertices, triangles = triangles.ToArray() };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var root = new GameObject(name);
            var chunk = root.AddComponent<TundraChunk>();
            chunk.cell = new Vector2Int(cx, cz);
            var terrain = new GameObject("Terrain");
            terrain.layer = 29;
            terrain.transform.SetParent(root.transform, false);
            // The root stays at the world origin and only the terrain child moves to the cell
            // corner, so the patch lands at (x0, 0, z0).
            terrain.transform.position = new Vector3(x0, 0f, z0);
            chunk.terrain = terrain.AddComponent<MeshFilter>();
            chunk.terrain.sharedMesh = mesh;
            terrain.AddComponent<MeshRenderer>();
            terrain.AddComponent<MeshCollider>().sharedMesh = mesh;
            return chunk;
        }

        /// <summary>A shore spot: 3 m inland of the waterline south of the whale-bone shore, so that
        /// swimming water and the skiff's coast are close.</summary>
        static Vector3 RegionSpawn(int version)
        {
            // Starts at the layout's spot 0 and steps south 1 m while the ground is above 0.3 m,
            // going at most 600 m.
            var place = (Vector3)RegionType(version, "RegionLayout").GetMethod("Spot").Invoke(null, new object[] { 0 });
            float x = place.x, z = place.z;
            while (RegionHeight(version, x, z) > 0.3f && z > place.z - 600f) z -= 1f;
            // Steps back 3 m north onto land: if the ground first drops to 0.3 m at place.z - 40,
            // the spawn ends at place.z - 37, 0.3 m above the ground there; if the walk runs its
            // full 600 m, it ends at place.z - 597.
            z += 3f;
            return new Vector3(x, RegionHeight(version, x, z) + 0.3f, z);
        }

        /// <summary>
        /// Adds the version's type by short name, e.g. RegionWorld for version 3 becomes
        /// MeldeMex.LorbeVia.RegionV3.RegionWorld.
        /// </summary>
        static Component AddRegion(GameObject go, int version, string type) => go.AddComponent(RegionType(version, type));

        /// <summary>Sets a serialized field, public or private, as the scene file holds it.</summary>
        static void SetField(object target, string field, object value)
        {
            // Finds fields declared on the target's own type and non-private fields inherited from
            // its bases, but not private fields of a base class. A missing field throws with the
            // type's name, so a renamed field stops the scene build at once.
            var info = target.GetType().GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                ?? throw new MissingFieldException(target.GetType().FullName, field);
            // SetValue throws if the value's type does not fit the field.
            info.SetValue(target, value);
        }

        static void BuildRegion(int version)
        {
            Sun();
            var spawn = RegionSpawn(version);
            var hero = Hero(spawn);

            // Prefab assets sit under an inactive holder: never awake, copied by Instantiate.
            var prefabs = new GameObject("Prefabs");
            // Made inactive before any subject is created under it.
            prefabs.SetActive(false);
            var classic = RegionSubject(prefabs.transform, "Classic Viking", true);
            var nordic = RegionSubject(prefabs.transform, "Nordic Viking", false);
            // The third prefab uses the Nordic rig under the Runeward name.
            var third = RegionSubject(prefabs.transform, "Runeward Viking", false);

            var worldObject = new GameObject("Saltrock Region");
            var world = AddRegion(worldObject, version, "RegionWorld");
            SetField(world, "map", RegionMap(version));
            SetField(world, "player", hero);
            SetField(world, "spawn", spawn);

            var hudObject = new GameObject("Travel HUD");
            var hud = AddRegion(hudObject, version, "TravelHud");
            // barArt and classicBar get 2056 × 765 textures, the others 512 × 512; every name here
            // must be a field of the version's TravelHud.
            foreach (var art in new[] { "barArt", "ringArt", "classicBar", "classicMap", "regionArt", "atlasLeft", "atlasRight", "coldArt", "foodArt" })
                SetField(hud, art, new Texture2D(art == "barArt" || art == "classicBar" ? 2056 : 512, art == "barArt" || art == "classicBar" ? 765 : 512) { name = art });

            var travel = new GameObject("Travel");
            // Vehicles and controls share the Travel GameObject.
            var vehicles = AddRegion(travel, version, "TravelVehicles");
            SetField(vehicles, "classicWolfPrefab", RegionWolf(prefabs.transform, "Black Wolf"));
            SetField(vehicles, "nordicWolfPrefab", RegionWolf(prefabs.transform, "Nordic Wolf"));
            SetField(vehicles, "boatPrefab", RegionSkiff(prefabs.transform));
            // A plain controller named Riding, with no clips.
            SetField(vehicles, "ridingController", new RuntimeAnimatorController { name = "Riding" });
            var controls = AddRegion(travel, version, "TravelControls");
            SetField(controls, "world", world);
            SetField(controls, "classicPrefab", classic);
            SetField(controls, "nordicPrefab", nordic);
            SetField(controls, "thirdPrefab", third);
            // The controls get the same HUD instance created above.
            SetField(controls, "hud", hud);

            SetField(AddRegion(new GameObject("Region Tour"), version, "RegionTour"), "world", world);

            var foliage = AddRegion(new GameObject("Region Foliage"), version, "RegionFoliage");
            var batchType = RegionType(version, "RegionFoliage+Batch");
            // The batch is an instance of the version's nested Batch type; if that type is a
            // struct, SetField changes this boxed copy, which is why all three fields are set
            // before the box is copied into the array.
            var batch = Activator.CreateInstance(batchType);
            var matrices = new Matrix4x4[64];
            for (int i = 0; i < matrices.Length; i++)
            {
                // An 8 × 8 grid at 6 m spacing north of the spawn: i = 9 gives offset ((1 - 4) ×
                // 6, (1 + 2) × 6) = (-18, 18), so x runs -24 to 18 and z 12 to 54.
                var p = spawn + new Vector3((i % 8 - 4) * 6f, 0f, (i / 8 + 2) * 6f);
                // Each plant takes its height from the terrain, so it stands on the ground rather
                // than at the spawn's height.
                p.y = RegionHeight(version, p.x, p.z);
                matrices[i] = Matrix4x4.TRS(p, Quaternion.identity, Vector3.one);
            }
            SetField(batch, "mesh", RegionBox(new Vector3(0f, 0.3f, 0f), new Vector3(0.2f, 0.6f, 0.2f), inward: false));
            SetField(batch, "material", new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Tundra grass" });
            SetField(batch, "matrices", matrices);
            // Array.CreateInstance builds an array of the exact Batch type, so it matches the
            // field's element type where an object array would not.
            var batches = Array.CreateInstance(batchType, 1);
            batches.SetValue(batch, 0);
            SetField(foliage, "batches", batches);
            // Only versions whose RegionFoliage has a public plants field also get plants and
            // bounds; the bounds, 60 × 20 × 60 centred 30 m north of the spawn, enclose the whole
            // grid above.
            if (foliage.GetType().GetField("plants") != null)
            {
                SetField(foliage, "plants", matrices.Length);
                SetField(foliage, "bounds", new Bounds(spawn + new Vector3(0f, 0f, 30f), new Vector3(60f, 20f, 60f)));
            }

            // COZY's weather sphere starts inactive; RegionEnvironment turns it on once the camera is set.
            var cozy = new GameObject("Cozy Weather Sphere");
            cozy.SetActive(false);
            var sphere = cozy.AddComponent<CozyWeather>();
            cozy.AddComponent<CozyAtmosphereModule>();
            cozy.AddComponent<CozyTimeModule>();
            cozy.AddComponent<CozyWeatherModule>();
            var environment = AddRegion(new GameObject("Region Environment"), version, "RegionEnvironment");
            SetField(environment, "world", world);
            SetField(environment, "cozy", sphere);
            // Both waters are separate full-region planes made by RegionWater.
            SetField(environment, "saltrockWater", RegionWater("Saltrock Water"));
            SetField(environment, "sourceWater", RegionWater("Westfall Source Water"));

            // The mine: a closed shell that reaches below the sea off the shore, its floor 4 m under water where the sea bed lies deeper.
            var mine = new GameObject("Saltcutter Mine");
            float mineZ = spawn.z;
            while (RegionHeight(version, spawn.x, mineZ) > -6f && mineZ > spawn.z - 400f) mineZ -= 2f;
            mine.transform.position = new Vector3(spawn.x, 0f, mineZ - 10f);
            var shell = new GameObject("Mine Shell");
            shell.transform.SetParent(mine.transform, false);
            var collider = shell.AddComponent<MeshCollider>();
            // The shell box is 16 × 8 × 16 centred 1 m down, spanning -5 to 3 m in y; inward faces
            // make the collider face into the hollow.
            collider.sharedMesh = RegionBox(new Vector3(0f, -1f, 0f), new Vector3(16f, 8f, 16f), inward: true);
            // The floor at -4 m lies 1 m above the shell's bottom and takes layer 29, so it is
            // read as ground.
            Ground("Mine Floor", new Vector3(0f, -4f, 0f), 16f, mine.transform).layer = 29;
            SetField(AddRegion(mine, version, "MineInteriorRegion"), "shell", collider);
        }

        /// <summary>A viking rig as the travel code reads it: the classic skeleton's bone_* names or
        /// the Nordic root/pelvis/chest names, the three cloak chains, armor, belt and weapon meshes.</summary>
        static NewVikingSubject RegionSubject(Transform holder, string name, bool classicRig)
        {
            var go = new GameObject(name);
            go.transform.SetParent(holder, false);
            Transform Bone(string bone, Transform parent, float x, float y)
            {
                var t = new GameObject(bone).transform;
                t.SetParent(parent, false);
                t.localPosition = new Vector3(x, y, 0f);
                return t;
            }
            // Same names and trunk as the studio rigs, but here the arms run out sideways: forearm
            // and hand each step 0.28 m and 0.25 m further along x.
            var skeleton = Bone(classicRig ? "humanmale_skeleton" : "root", go.transform, 0f, 0f);
            var hips = Bone(classicRig ? "bone_Waist" : "pelvis", Bone(classicRig ? "bone_Root" : "hips_root", skeleton, 0f, 0f), 0f, 1f);
            var spine = Bone(classicRig ? "bone_SpineLow" : "spine", hips, 0f, 0.2f);
            var chest = Bone(classicRig ? "bone_SpineUp" : "chest", spine, 0f, 0.25f);
            Bone(classicRig ? "bone_Head" : "head", chest, 0f, 0.35f);
            Renderer weapon = null;
            foreach (var side in new[] { "L", "R" })
            {
                float s = side == "L" ? -1f : 1f;
                var hand = classicRig
                    ? Bone("bone_Hand" + side, Bone("bone_Forearm" + side, Bone("bone_Arm" + side, chest, 0.2f * s, 0.1f), 0.28f * s, 0f), 0.25f * s, 0f)
                    : Bone("hand." + side, Bone("forearm." + side, Bone("upper_arm." + side, chest, 0.2f * s, 0.1f), 0.28f * s, 0f), 0.25f * s, 0f);
                if (classicRig) Bone("bone_Foot" + side, Bone("bone_Calf" + side, Bone("bone_Leg" + side, hips, 0.1f * s, -0.05f), 0f, -0.45f), 0f, -0.45f);
                else Bone("foot." + side, Bone("shin." + side, Bone("thigh." + side, hips, 0.1f * s, -0.05f), 0f, -0.45f), 0f, -0.45f);
                // Only the right side gets the sword, parented to its hand; weapon is set on the
                // loop's second pass, after L.
                if (side == "R") weapon = Bone("Sword", hand, 0f, 0f).gameObject.AddComponent<MeshRenderer>();
            }
            foreach (var chain in new[] { "C", "L", "R" })
            {
                var link = chest;
                for (int i = 1; i <= 3; i++) link = Bone("cape.0" + i + "." + chain, link, chain == "C" ? 0f : chain == "L" ? -0.1f : 0.1f, i == 1 ? 0.1f : -0.25f);
            }
            // The armour renderer gets no mesh, and the cloak list below stays empty.
            var armor = Bone("Armor", go.transform, 0f, 0f).gameObject.AddComponent<SkinnedMeshRenderer>();
            var belt = Bone("Belt", go.transform, 0f, 0f).gameObject.AddComponent<MeshRenderer>();
            var subject = go.AddComponent<NewVikingSubject>();
            // The animator gets no controller here.
            subject.animator = go.AddComponent<Animator>();
            subject.appearance = go.AddComponent<RunewardNordicAppearance>();
            subject.appearance.armor = new Renderer[] { armor };
            subject.appearance.cloak = new Renderer[0];
            subject.appearance.weapon = new Renderer[] { weapon };
            subject.classicRig = classicRig;
            subject.title = name;
            var equipment = go.AddComponent<NewVikingEquipment>();
            equipment.appearance = subject.appearance;
            equipment.belt = new Renderer[] { belt };
            return subject;
        }

        static GameObject RegionWolf(Transform holder, string name)
        {
            var wolf = new GameObject(name);
            wolf.transform.SetParent(holder, false);
            wolf.AddComponent<Animator>();
            wolf.AddComponent<SkinnedMeshRenderer>();
            var seat = new GameObject("RiderSeat").transform;
            seat.SetParent(wolf.transform, false);
            // The rider seat sits 1.2 m above the wolf's origin.
            seat.localPosition = new Vector3(0f, 1.2f, 0f);
            return wolf;
        }

        /// <summary>The skiff: a hull that crosses the waterline, two rowing stations (Oar_n_L/R with
        /// their grips) and the two rowing seats.</summary>
        static GameObject RegionSkiff(Transform holder)
        {
            var skiff = new GameObject("Crimson Skiff");
            skiff.transform.SetParent(holder, false);
            var hull = new GameObject("Hull");
            hull.transform.SetParent(skiff.transform, false);
            // The hull box is 1.6 × 0.8 × 4.2 centred 0.2 m up, spanning -0.2 to 0.6 m in y, so it
            // crosses the waterline at 0.
            hull.AddComponent<MeshFilter>().sharedMesh = RegionBox(new Vector3(0f, 0.2f, 0f), new Vector3(1.6f, 0.8f, 4.2f), inward: false);
            hull.AddComponent<MeshRenderer>();
            for (int station = 0; station < 2; station++)
            {
                foreach (var side in new[] { "L", "R" })
                {
                    var oar = new GameObject("Oar_" + station + "_" + side).transform;
                    oar.SetParent(hull.transform, false);
                    // Oars sit on the hull's sides at x = ±0.8, station 0 at z = 0.6 and station 1
                    // at z = -0.8; each grip is 0.5 m inboard of its oar.
                    oar.localPosition = new Vector3(side == "L" ? -0.8f : 0.8f, 0.45f, 0.6f - station * 1.4f);
                    var grip = new GameObject("Grip").transform;
                    grip.SetParent(oar, false);
                    grip.localPosition = new Vector3(side == "L" ? 0.5f : -0.5f, 0.1f, 0f);
                }
                var seat = new GameObject("RowSeat" + station).transform;
                seat.SetParent(skiff.transform, false);
                // Each seat is on the centreline at the same z as its station's oars.
                seat.localPosition = new Vector3(0f, 0.35f, 0.6f - station * 1.4f);
            }
            return skiff;
        }

        /// <summary>A sea surface at the water level (0) over the whole region; no collider, so the
        /// travel code's ground rays pass through it.</summary>
        static GameObject RegionWater(string name)
        {
            var water = new GameObject(name);
            // Layer 4 is Unity's built-in Water layer.
            water.layer = 4;
            var mesh = new Mesh
            {
                name = name,
                vertices = new[] { new Vector3(-2000f, 0f, -2000f), new Vector3(-2000f, 0f, 2000f), new Vector3(2000f, 0f, 2000f), new Vector3(2000f, 0f, -2000f) },
                triangles = new[] { 0, 1, 2, 0, 2, 3 },
            };
            // One quad of two triangles spans ±2000 m, the full extent of the region cells.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            water.AddComponent<MeshFilter>().sharedMesh = mesh;
            water.AddComponent<MeshRenderer>();
            return water;
        }

        /// <summary>A box mesh; inward turns its faces to the inside (a hollow shell).</summary>
        static Mesh RegionBox(Vector3 center, Vector3 size, bool inward)
        {
            // h is half the size, the offset from the centre to each face.
            var h = size * 0.5f;
            var v = new Vector3[8];
            // The bits of i pick the corner: bit 0 sets +x, bit 1 +y, bit 2 +z, so i = 5 is the
            // (+x, -y, +z) corner.
            for (int i = 0; i < 8; i++) v[i] = center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
            // Six faces of four corners each, in loop order: -z, +z, -y, +y, -x, +x.
            int[] quads = { 0, 1, 3, 2, 4, 6, 7, 5, 0, 4, 5, 1, 2, 3, 7, 6, 0, 2, 6, 4, 1, 5, 7, 3 };
            var triangles = new List<int>();
            for (int q = 0; q < quads.Length; q += 4)
            {
                // Each quad splits along its a to c diagonal into two triangles; the outward case
                // reverses both to flip the faces.
                int a = quads[q], b = quads[q + 1], c = quads[q + 2], d = quads[q + 3];
                // The collider's face normal is cross(b - a, c - a); this order points it inward.
                if (inward) triangles.AddRange(new[] { a, b, c, a, c, d });
                else triangles.AddRange(new[] { a, c, b, a, d, c });
            }
            var mesh = new Mesh { name = inward ? "Mine shell" : "Skiff hull", vertices = v, triangles = triangles.ToArray() };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
