/*
 * Registers the LorbeVia scene builders and builds each scene from code: every Westfall chunk path
 * gets a builder for its terrain strip and scenery, and each study, comparison, rig study, studio
 * and review name gets its own builder. All coast builders read one cached map, so the chunk paths
 * registered here are the ones WestfallCoast opens. The builders stack: WestfallStudyRoot calls
 * WestfallComparison, which calls WestfallCoast, so every rig or control study also carries the
 * Sun, the chunks, the hero and the comparison environment. Components are mostly wired by field
 * name through SetField, so a missing field stops the build with an exception.
 */
using System;
using System.Linq;
using DistantLands.Cozy;
using MeldeMex;
using MeldeMex.LorbeVia;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    /// <summary>The LorbeVia studies: the Westfall coast worlds, the comparison world the
    /// rig and control studies stand on, and the capture studios. The coast is 25 chunk scenes of the
    /// 500 m Westfall map that the study scenes open beside themselves, as the Editor keeps them open.</summary>
    public static partial class Scenes
    {
        /// <summary>Where the hero starts: on the beach, a few metres south of the shore slope.</summary>
        public static readonly Vector3 WestfallSpawn = new Vector3(0f, 0.05f, 150f);
        /// <summary>
        /// Order matters: VikingController turns each entry into one clip in this order, so every
        /// controller built here carries exactly these state names.
        /// </summary>
        public static readonly string[] VikingStates = { "Idle", "Walk", "Run", "Jump", "Fall", "Land", "Swim", "SwimIdle", "Death", "Mounted", "Rowing" };
        /// <summary>
        /// Cache filled by WestfallMap; every builder in this file reads the chunk paths through
        /// it, so they all agree.
        /// </summary>
        static TundraMapDefinition westfallMap;

        static partial void RegisterLorbeVia()
        {
            var map = WestfallMap();
            for (int i = 0; i < map.chunkScenes.Length; i++)
            {
                // Copy of the loop counter for the lambda: a for loop's variable is shared by all
                // iterations, so capturing i directly would leave every chunk builder with 25 and
                // index past the end of chunkScenes.
                int index = i;
                SceneManager.Register(map.chunkScenes[i], () => WestfallChunk(index));
            }
            // The study and textured worlds share one builder; only the component type added to
            // the study object differs.
            Add("WestfallStudyWorld", () => WestfallStudy(typeof(WestfallStudyWorld)));
            Add("WestfallTexturedWorld", () => WestfallStudy(typeof(WestfallTexturedWorld)));
            Add("WestfallFoliageWorld", () => WestfallComparison());
            // Each root gets its scene name from StudyScene, and foreach gives every iteration its
            // own root, so each lambda builds its own type. The three TravelControls types share a
            // name and differ only by namespace, which is why StudyScene names them by folder.
            foreach (var root in new[] { typeof(ClassicPrototypeWorld), typeof(NewVikingWorld), typeof(TunedVikingWorld), typeof(MovementWorld),
                typeof(NorseControls), typeof(SurfaceControls), typeof(VoyageControls), typeof(DivingControls), typeof(TravelControls),
                typeof(MeldeMex.LorbeVia.TravelV2.TravelControls), typeof(MeldeMex.LorbeVia.ExpansionV1.TravelControls), typeof(MeldeMex.LorbeVia.ExpansionV2.TravelControls) })
                Add(StudyScene(root), () => WestfallStudyRoot(root));
            // The first type parameter picks the studio component; the second decides which
            // component VikingSubject adds to each rig, so the NewViking and TunedViking studios
            // both use NewVikingSubject.
            Add("NewVikingStudio", () => VikingStudio<NewVikingStudio, NewVikingSubject>());
            Add("TunedVikingStudio", () => VikingStudio<TunedVikingStudio, NewVikingSubject>());
            Add("MovementStudio", () => VikingStudio<MovementStudio, MovementSubject>());
            Add("NordicGaitReview", BuildGaitReview);
        }

        /// <summary>A study's scene is named after its root; the Travel versions after their folder.</summary>
        public static string StudyScene(Type root) =>
            root.Namespace == "MeldeMex.LorbeVia" ? root.Name : root.Namespace.Substring("MeldeMex.LorbeVia.".Length);

        /// <summary>
        /// Loads the map asset once and rewrites its grid and chunk list in code, so whatever the
        /// asset stored for these is replaced. Index i maps to column i % 5 and row i / 5: i = 7
        /// gives Westfall_Chunk_2_1. WestfallChunk builds the chunk's cell with the same split, so
        /// scene name, index and cell agree.
        /// </summary>
        public static TundraMapDefinition WestfallMap()
        {
            // Unity's object test is false both for null and for a destroyed asset, so either case
            // falls through to a fresh load.
            if (westfallMap) return westfallMap;
            westfallMap = Asset<TundraMapDefinition>("Classic Westfall v09");
            westfallMap.grid = new Vector2Int(5, 5);
            westfallMap.chunkScenes = new string[25];
            for (int i = 0; i < 25; i++)
                westfallMap.chunkScenes[i] = $"Assets/LorbeVia/ClassicWestfall/v09/Chunks/Westfall_Chunk_{i % 5}_{i / 5}.unity";
            return westfallMap;
        }

        /// <summary>The coast: flat land up to z = 150, then a shore that drops 1 m in 2 m to a sea floor 8 m down.</summary>
        public static float WestfallHeight(float z) => Mathf.Max(-8f, Mathf.Min(0f, (150f - z) / 2f));

        /// <summary>A chunk: its terrain mesh on the Saltrock layer 29 (ground and water depth are read from it;
        /// the art pilot repaints it), and a scenery node with its "Art v09" variant.</summary>
        static void WestfallChunk(int i)
        {
            // The strip is built from this origin: each vertex's local z is added to origin.z when
            // its height is sampled.
            var map = WestfallMap();
            var origin = map.ChunkOrigin(i);
            // Two columns of vertices, a row every 4 m: the shore's bends fall on rows.
            var vertices = new Vector3[52];
            var triangles = new System.Collections.Generic.List<int>();
            // 26 rows at 4 m cover local z 0 to 100, each with one vertex at x = 0 and one at x =
            // 100, filling the 52 slots; height changes only along z.
            for (int row = 0; row < 26; row++)
            {
                // The height is sampled at world z: 0 up to z = 150, then for example z = 160
                // gives (150 - 160) / 2 = -5, and from z = 166 on the value is held at the -8 sea
                // floor.
                float z = row * 4f, y = WestfallHeight(origin.z + z);
                vertices[row * 2] = new Vector3(0f, y, z);
                vertices[row * 2 + 1] = new Vector3(100f, y, z);
                // From row 1 on, each row closes one quad with the row before: row 1 adds
                // triangles (0, 2, 3) and (0, 3, 1). Row 0 adds none, so 25 quads give 50
                // triangles.
                if (row > 0) triangles.AddRange(new[] { row * 2 - 2, row * 2, row * 2 + 1, row * 2 - 2, row * 2 + 1, row * 2 - 1 });
            }
            var mesh = new Mesh { name = "Westfall terrain", vertices = vertices, triangles = triangles.ToArray() };
            // Normals and bounds are computed only after vertices and triangles are set; the
            // collider below uses this same mesh.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // The root is named after the scene file, e.g. Westfall_Chunk_2_1, and placed at the
            // chunk origin; the terrain child keeps local position zero, so each vertex lands at
            // origin plus its local coordinates.
            var root = new GameObject(System.IO.Path.GetFileNameWithoutExtension(map.chunkScenes[i]));
            root.transform.position = origin;
            var chunk = root.AddComponent<TundraChunk>();
            chunk.cell = new Vector2Int(i % 5, i / 5);
            // Only the terrain child takes layer 29; the root and the scenery keep the default
            // layer.
            var terrain = new GameObject("Terrain") { layer = 29 };
            terrain.transform.SetParent(root.transform, false);
            chunk.terrain = terrain.AddComponent<MeshFilter>();
            chunk.terrain.sharedMesh = mesh;
            terrain.AddComponent<MeshRenderer>();
            // Drawing and collision share one mesh, so the ground the hero stands on matches what
            // is drawn.
            terrain.AddComponent<MeshCollider>().sharedMesh = mesh;
            var scenery = new GameObject("Scenery").transform;
            scenery.SetParent(root.transform, false);
            // Each chunk gets a plain Driftwood node and its Art v09 variant side by side, both
            // renderers with no mesh assigned.
            foreach (var name in new[] { "Driftwood", "Art v09 - Driftwood" })
            {
                var prop = new GameObject(name);
                prop.transform.SetParent(scenery, false);
                prop.AddComponent<MeshRenderer>();
            }
        }

        /// <summary>The Sun, the 25 chunk scenes opened beside the scene, and the core hero on the beach.</summary>
        static ExplorerController WestfallCoast()
        {
            // The Sun comes first, then all 25 chunk scenes load into the current scene, and the
            // hero is placed last at the beach spawn.
            Sun();
            // Additive mode keeps the study scene open; a single-mode load would replace it.
            foreach (var path in WestfallMap().chunkScenes) SceneManager.LoadScene(path, LoadSceneMode.Additive);
            return Hero(WestfallSpawn);
        }

        /// <summary>
        /// The study type must declare map, player and spawn fields, public or private; if one is
        /// missing, SetField throws after the coast and hero already exist.
        /// </summary>
        static void WestfallStudy(Type type)
        {
            var hero = WestfallCoast();
            var study = new GameObject("Westfall Study").AddComponent(type);
            SetField(study, "map", WestfallMap());
            SetField(study, "player", hero);
            SetField(study, "spawn", WestfallSpawn);
        }

        /// <summary>The split-screen comparison: its maps list no scenes (the chunks are open already, as
        /// the code requires outside the Editor), with the environment, art pilot, grass and details.</summary>
        static WestfallFoliageWorld WestfallComparison()
        {
            // The coast is built first, so its chunks are open before the world whose maps list no
            // scenes.
            var hero = WestfallCoast();
            var world = new GameObject("Westfall Saltrock Comparison").AddComponent<WestfallFoliageWorld>();
            world.map = Asset<TundraMapDefinition>("Westfall v09 Saltrock");
            world.referenceMap = Asset<TundraMapDefinition>("Westfall v09 Reference");
            // Both maps get one shared empty array, so the world finds no scene paths to open for
            // either map.
            world.map.chunkScenes = world.referenceMap.chunkScenes = new string[0];
            world.player = hero;
            world.spawn = WestfallSpawn;

            // Every material here is a new URP Lit material named for its role, with no textures
            // assigned.
            Material Lit(string name) => new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
            var cozy = new GameObject("Cozy Weather Sphere");
            var sphere = cozy.AddComponent<CozyWeather>();
            cozy.AddComponent<CozyTimeModule>();
            cozy.AddComponent<CozyWeatherModule>();
            var environment = new GameObject("Environment Comparison").AddComponent<WestfallEnvironmentComparison>();
            environment.world = world;
            environment.cozy = sphere;
            // Thirty blank 256 × 256 frames, Ocean 0 to Ocean 29, fill the ocean frame slots.
            environment.oceanFrames = Enumerable.Range(0, 30).Select(f => new Texture2D(256, 256) { name = "Ocean " + f }).ToArray();
            environment.sourceWater = new GameObject("Westfall Ocean");
            new GameObject("Ocean Surface").transform.SetParent(environment.sourceWater.transform, false);
            // GetChild(0) is the Ocean Surface just parented, so the renderer goes on that child,
            // not on the Westfall Ocean root.
            environment.sourceWater.transform.GetChild(0).gameObject.AddComponent<MeshRenderer>();
            environment.saltrockWater = new GameObject("Saltrock Water");
            environment.baselineSea = new GameObject("Baseline Sea");
            environment.sourceSky = Lit("Westfall noon sky");
            environment.sourceOcean = Lit("Westfall ocean");
            var pilot = new GameObject("Saltrock Art Pilot").AddComponent<SaltrockArtPilot>();
            pilot.environment = environment;
            pilot.ground = Lit("Saltrock ground v09");
            pilot.baselineGround = Lit("Saltrock ground previous");

            // An 8 × 8 grid at 3 m spacing inland of the spawn: plant p sits at x offset p % 8 × 3
            // - 12 and z offset -(p / 8) × 3 - 6, so p = 9 gives (-9, -9). The grid spans x -12 to
            // 9 and z 144 down to 123, all on the flat land before the shore.
            var matrices = Enumerable.Range(0, 64).Select(p => Matrix4x4.TRS(WestfallSpawn + new Vector3(p % 8 * 3f - 12f, 0f, -p / 8 * 3f - 6f), Quaternion.identity, Vector3.one)).ToArray();
            var cover = new GameObject("Saltrock Ground Cover") { layer = 29 }.AddComponent<WestfallGroundCover>();
            cover.batches = new[] { new WestfallGroundCover.Batch { mesh = new Mesh { name = "Tundra grass" }, material = Lit("Tundra grass"), matrices = matrices } };
            // The plant count is set separately from the batch and must match its 64 matrices.
            cover.plants = matrices.Length;
            var grass = new GameObject("Saltrock Grass Visibility").AddComponent<SaltrockGrassVisibility>();
            grass.world = world;
            // original holds the same material object the cover batch draws with, not a copy;
            // extended is a separate material.
            grass.original = new[] { cover.batches[0].material };
            grass.extended = new[] { Lit("Tundra grass extended") };
            var details = new GameObject("Westfall Reference Details") { layer = 30 }.AddComponent<WestfallReferenceDetails>();
            details.material = Lit("Westfall details");
            // One placement index per matrix, 0 to 63; the details reuse the grass matrices, so
            // flowers and grass share positions.
            details.batches = new[] { new WestfallReferenceDetails.Batch { mesh = new Mesh { name = "Westfall flowers" }, matrices = matrices, placementIndices = Enumerable.Range(0, 64).ToArray() } };
            details.plants = matrices.Length;
            return world;
        }

        /// <summary>A rig or control study: the comparison world, the three subject prefabs, and whatever
        /// HUD, vehicles and controllers the root's fields ask for.</summary>
        static void WestfallStudyRoot(Type type)
        {
            // Every rig or control study stands on the full comparison world, coast and hero
            // included.
            var world = WestfallComparison();
            var prefabs = new GameObject("Prefabs");
            // The holder is made inactive before any subject is created under it, so the prefab
            // rigs never wake.
            prefabs.SetActive(false);
            // The subject component type comes from the root's public classicPrefab field, so
            // every listed root must declare it: GetField would return null and reading FieldType
            // would throw.
            var subjectType = type.GetField("classicPrefab").FieldType;
            var go = new GameObject(type.Name);
            var root = go.AddComponent(type);
            SetField(root, "world", world);
            // The classic and fitted subjects use the classic skeleton, the Nordic one the Nordic
            // names and humanoid avatar.
            SetField(root, "classicPrefab", VikingSubject(subjectType, prefabs.transform, "Westfall Classic Viking", true));
            SetField(root, "nordicPrefab", VikingSubject(subjectType, prefabs.transform, "Saltrock Nordic Viking", false));
            SetField(root, "thirdPrefab", VikingSubject(subjectType, prefabs.transform, "Saltrock fitted Classic Viking", true));
            var hudField = type.GetField("hud");
            if (hudField != null)
            {
                var hud = new GameObject(hudField.FieldType.Name).AddComponent(hudField.FieldType);
                // Only public Texture2D fields of the HUD type are filled: a field named barArt or
                // ending in Bar gets a 2056 × 765 texture, every other one 512 × 512, each named
                // after its field.
                foreach (var art in hudField.FieldType.GetFields().Where(f => f.FieldType == typeof(Texture2D)))
                    art.SetValue(hud, new Texture2D(art.Name.EndsWith("Bar") || art.Name == "barArt" ? 2056 : 512, art.Name.EndsWith("Bar") || art.Name == "barArt" ? 765 : 512) { name = art.Name });
                hudField.SetValue(root, hud);
            }
            // A root without a public vehicles field gets no vehicles; otherwise the vehicles
            // component goes on the root's own GameObject and is stored back into that field.
            var vehiclesField = type.GetField("vehicles");
            if (vehiclesField != null)
            {
                var vehicles = go.AddComponent(vehiclesField.FieldType);
                SetField(vehicles, "classicWolfPrefab", RegionWolf(prefabs.transform, "Black Wolf"));
                SetField(vehicles, "nordicWolfPrefab", RegionWolf(prefabs.transform, "Nordic Wolf"));
                SetField(vehicles, "boatPrefab", RegionSkiff(prefabs.transform));
                SetField(vehicles, "ridingController", VikingController("Riding"));
                vehiclesField.SetValue(root, vehicles);
            }
            // Only TunedVikingWorld gets the tuned and original controllers; the root type alone
            // decides this.
            if (type == typeof(TunedVikingWorld))
            {
                SetField(root, "tunedController", VikingController("Saltrock movement tuned"));
                SetField(root, "originalController", VikingController("Saltrock movement purchased"));
            }
        }

        /// <summary>A controller whose states are the movement clips the studies play, a second long each.</summary>
        public static RuntimeAnimatorController VikingController(string name) => new RuntimeAnimatorController
        {
            name = name,
            animationClips = VikingStates.Select(s =>
            {
                // Each clip animates localPosition.y from 0 at 0 s to 0 at 1 s, so it lasts one
                // second and moves nothing; clip names follow VikingStates in order.
                var clip = new AnimationClip { name = s };
                clip.SetCurve("", typeof(Transform), "localPosition.y", AnimationCurve.Linear(0f, 0f, 1f, 0f));
                return clip;
            }).ToArray(),
        };

        /// <summary>A viking rig: the classic skeleton's bone_* names or the Nordic root/pelvis/chest names,
        /// the three cloak chains, armour and cloak skins, belt and sword; a Nordic NewVikingSubject also
        /// carries its two-handed sword fit.</summary>
        static Component VikingSubject(Type type, Transform holder, string name, bool classic)
        {
            // The whole rig is built under this object with local offsets only, so placing the
            // subject places the skeleton.
            var go = new GameObject(name);
            go.transform.SetParent(holder, false);
            // Bone adds a named child at local (x, y, 0); every offset in this method is in metres
            // from the parent bone.
            Transform Bone(string bone, Transform parent, float x, float y)
            {
                var t = new GameObject(bone).transform;
                t.SetParent(parent, false);
                t.localPosition = new Vector3(x, y, 0f);
                return t;
            }
            // N picks the classic or Nordic name; arm and leg names get the side letter appended,
            // e.g. bone_ArmL or upper_arm.L.
            string N(string classicName, string nordicName) => classic ? classicName : nordicName;
            var skeleton = Bone(N("humanmale_skeleton", "root"), go.transform, 0f, 0f);
            // The pelvis sits 1 m above the root; spine, chest and head add 0.2, 0.25 and 0.35,
            // putting the head at 1.8 m. Each leg drops 0.05 + 0.45 + 0.45, so the feet end 0.05 m
            // above the floor.
            var hips = Bone(N("bone_Waist", "pelvis"), Bone(N("bone_Root", "hips_root"), skeleton, 0f, 0f), 0f, 1f);
            var chest = Bone(N("bone_SpineUp", "chest"), Bone(N("bone_SpineLow", "spine"), hips, 0f, 0.2f), 0f, 0.25f);
            Bone(N("bone_Head", "head"), chest, 0f, 0.35f);
            // arm[s, k]: s = 0 is left and 1 right; k = 0 upper arm, 1 forearm, 2 hand. The weapon
            // hand and the two-hand fit read their bones from this table.
            var arm = new Transform[2, 3];
            for (int s = 0; s < 2; s++)
            {
                string side = s == 0 ? "L" : "R";
                float x = s == 0 ? -1f : 1f;
                arm[s, 0] = Bone(N("bone_Arm", "upper_arm.") + side, chest, 0.2f * x, 0.1f);
                arm[s, 1] = Bone(N("bone_Forearm", "forearm.") + side, arm[s, 0], 0f, -0.32f);
                arm[s, 2] = Bone(N("bone_Hand", "hand.") + side, arm[s, 1], 0f, -0.3f);
                Bone(N("bone_Foot", "foot.") + side, Bone(N("bone_Calf", "shin.") + side, Bone(N("bone_Leg", "thigh.") + side, hips, 0.1f * x, -0.05f), 0f, -0.45f), 0f, -0.45f);
            }
            foreach (var chain in new[] { "C", "L", "R" })
            {
                var link = chest;
                // Each cloak chain hangs from the chest: cape.01 sits 0.1 m above it, cape.02 and
                // cape.03 each 0.25 m below the link before, and the L and R chains step a further
                // 0.1 m outward per link.
                for (int i = 1; i <= 3; i++) link = Bone("cape.0" + i + "." + chain, link, chain == "C" ? 0f : chain == "L" ? -0.1f : 0.1f, i == 1 ? 0.1f : -0.25f);
            }
            // The sword bone is a direct child of the subject root at its origin, not of a hand;
            // the right hand is given separately as weaponHand.
            var sword = Bone("Sword", go.transform, 0f, 0f);
            var weapon = sword.gameObject.AddComponent<MeshRenderer>();
            Renderer Skin(string part)
            {
                var skin = Bone(part, go.transform, 0f, 0f).gameObject.AddComponent<SkinnedMeshRenderer>();
                // Each skin gets its own 0.6 × 1.9 × 0.35 box centred 0.95 m up, so it stands from
                // the floor to 1.9 m.
                skin.sharedMesh = RegionBox(new Vector3(0f, 0.95f, 0f), new Vector3(0.6f, 1.9f, 0.35f), inward: false);
                return skin;
            }
            var armor = Skin("Armor");
            var cloak = Skin("Cloak");
            var belt = Bone("Belt", go.transform, 0f, 0f).gameObject.AddComponent<MeshRenderer>();
            var animator = go.AddComponent<Animator>();
            animator.runtimeAnimatorController = VikingController(classic ? "Classic movement" : "Purchased movement");
            // The purchased Nordic rig is imported as a humanoid; the classic skeleton is generic.
            if (!classic) animator.avatar = new Avatar { name = "Nordic humanoid", isHuman = true };
            var appearance = go.AddComponent<RunewardNordicAppearance>();
            appearance.armor = new[] { armor };
            appearance.cloak = new[] { cloak };
            appearance.weapon = new Renderer[] { weapon };
            // The subject component is added after its animator and appearance exist; every field
            // named below must exist on the subject type or SetField throws.
            var subject = go.AddComponent(type);
            SetField(subject, "animator", animator);
            SetField(subject, "appearance", appearance);
            SetField(subject, "classicRig", classic);
            SetField(subject, "title", name);
            SetField(subject, "weaponBone", sword);
            SetField(subject, "weaponHand", arm[1, 2]);
            SetField(subject, "weaponRotation", Quaternion.identity);
            // Equipment is added only when the subject type is NewVikingSubject; MovementSubject
            // rigs get none.
            if (subject is NewVikingSubject viking)
            {
                var equipment = go.AddComponent<NewVikingEquipment>();
                equipment.appearance = appearance;
                equipment.belt = new Renderer[] { belt };
                if (!classic)
                {
                    var fit = go.AddComponent<TwoHandSwordFit>();
                    fit.subject = viking;
                    fit.chest = chest;
                    fit.rightArm = arm[1, 0]; fit.rightElbow = arm[1, 1]; fit.rightHand = arm[1, 2];
                    fit.leftArm = arm[0, 0]; fit.leftElbow = arm[0, 1]; fit.leftHand = arm[0, 2];
                    fit.leftHandFromWeapon = Quaternion.identity;
                    // Both hands meet on the grip before the chest.
                    fit.rightShiftChest = new Vector3(-0.2f, 0.2f, 0.25f);
                }
            }
            return subject;
        }

        /// <summary>A capture studio: three subjects side by side before its camera.</summary>
        static void VikingStudio<TStudio, TSubject>() where TStudio : Component where TSubject : Component
        {
            Sun();
            Ground("Studio Floor", Vector3.zero, 40f);
            var holder = new GameObject("Subjects").transform;
            var subjects = new[] { ("Westfall Classic Viking", true), ("Saltrock Nordic Viking", false), ("Saltrock fitted Classic Viking", true) }
                .Select((s, i) =>
                {
                    // The cast holds because VikingSubject adds a component of exactly TSubject.
                    var subject = (TSubject)VikingSubject(typeof(TSubject), holder, s.Item1, s.Item2);
                    // Subjects stand 2.5 m apart on x: i = 0, 1, 2 give -2.5, 0 and 2.5.
                    subject.transform.position = new Vector3(i * 2.5f - 2.5f, 0f, 0f);
                    return subject;
                }).ToArray();
            var studio = new GameObject(typeof(TStudio).Name).AddComponent<TStudio>();
            // subjects is a TSubject array, so the studio's subjects field must accept that array
            // type or the reflected assignment throws.
            SetField(studio, "subjects", subjects);
            SetField(studio, "view", MainCamera());
        }

        /// <summary>The gait review: the original human male, the previous Viking and the corrected one,
        /// whose classic gait contact keeps its feet on the floor.</summary>
        static void BuildGaitReview()
        {
            Sun();
            Ground("Review Floor", Vector3.zero, 40f);
            var holder = new GameObject("Actors").transform;
            var labels = new[] { "Original human male", "Previous Viking", "Corrected Viking" };
            var actors = labels.Select((label, i) =>
            {
                // All three actors use the classic skeleton; only the one at index 2 gets a
                // ClassicGaitContact.
                var subject = (MovementSubject)VikingSubject(typeof(MovementSubject), holder, label, true);
                subject.transform.position = new Vector3(i * 2.5f - 2.5f, 0f, 0f);
                if (i == 2) subject.gameObject.AddComponent<ClassicGaitContact>();
                // Only the animators go to the review, in the same order as labels.
                return subject.animator;
            }).ToArray();
            var review = new GameObject("Nordic Gait Review").AddComponent<NordicGaitReview>();
            review.actors = actors;
            review.labels = labels;
            review.cameraView = MainCamera();
        }
    }
}
