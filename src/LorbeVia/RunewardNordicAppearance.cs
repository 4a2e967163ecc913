/*
 * Draws three small vector UI icons as meshes, holds survival readout values with a preview mode,
 * and runs a scene that compares character movement and outfits. MovementStudio sends each state,
 * equipment and camera change to every MovementSubject. It can also step through all animation
 * states at five fixed phases, saving a frame for each and writing joint positions and mesh bounds
 * to a JSON file. Each LateUpdate, MovementSubject corrects the animated pose: it lowers the
 * skeleton during Death, blends support bones toward driver bones, swings cape bones toward a
 * gravity direction and pins the weapon to the hand. RunewardNordicAppearance shows or hides
 * renderer groups when Apply is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MeldeMex.LorbeVia
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class VoyageMapPointer : UnityEngine.UI.MaskableGraphic
    {
        /// <summary>
        /// Builds an arrowhead from four vertices: the tip at (0,.5), back corners at (±.38,-.42)
        /// and a notch at (0,-.2). The two triangles share the tip and the notch. Coordinates are
        /// fractions of the rect's width and height, placed around the pivot, so a 100×100 rect
        /// puts the tip at (0,50).
        /// </summary>
        protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper v)
        {
            v.Clear();
            var r = rectTransform.rect;
            Vector2[] p = { new Vector2(0,.5f), new Vector2(-.38f,-.42f), new Vector2(0,-.2f), new Vector2(.38f,-.42f) };
            for (int i=0;i<4;i++) v.AddVert(new Vector3(p[i].x*r.width,p[i].y*r.height), color, Vector2.zero);
            v.AddTriangle(0,1,2); v.AddTriangle(0,2,3);
        }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class VoyageShield : UnityEngine.UI.MaskableGraphic
    {
        /// <summary>
        /// Builds a shield outline as a triangle fan, with vertex 0 at the pivot and five rim
        /// points after it, each scaled by the rect's width and height.
        /// </summary>
        protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper v)
        {
            v.Clear();
            var r = rectTransform.rect;
            Vector2[] p = { new Vector2(-.4f,.4f), new Vector2(.4f,.4f), new Vector2(.35f,-.1f), new Vector2(0,-.5f), new Vector2(-.35f,-.1f) };
            v.AddVert(Vector3.zero, color, Vector2.zero);
            foreach (var q in p) v.AddVert(new Vector3(q.x*r.width,q.y*r.height), color, Vector2.zero);
            // The modulo closes the fan: at i=4 the triangle is (0,5,1), which joins the last rim
            // point back to the first.
            for (int i=0;i<5;i++) v.AddTriangle(0, i + 1, ((i + 1) % 5) + 1);
        }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class VoyageSurvivalGlyph : UnityEngine.UI.MaskableGraphic
    {
        /// <summary>
        /// Picks the fork-and-knife glyph when true and the snowflake when false.
        /// </summary>
        public bool food;
        protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper v)
        {
            v.Clear();
            // The shorter side scales both axes, so the glyph stays square and fits a non-square
            // rect. Only the endpoints scale, while the 1.5 line thickness stays in rect units.
            float s = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height);
            if (food)
            {
                // A fork on the left and a knife on the right.
                Segment(v, new Vector2(-.20f,-.42f), new Vector2(-.20f,.42f), 1.5f, s);
                Segment(v, new Vector2(-.33f,.42f), new Vector2(-.33f,.16f), 1.5f, s);
                Segment(v, new Vector2(-.07f,.42f), new Vector2(-.07f,.16f), 1.5f, s);
                Segment(v, new Vector2(-.33f,.16f), new Vector2(-.07f,.16f), 1.5f, s);
                Segment(v, new Vector2(.25f,-.42f), new Vector2(.25f,.42f), 1.5f, s);
                Segment(v, new Vector2(.25f,.42f), new Vector2(.38f,0), 1.5f, s);
                Segment(v, new Vector2(.38f,0), new Vector2(.25f,0), 1.5f, s);
            }
            else
            {
                // Six snowflake spokes, each with two small branches.
                for (int i=0;i<6;i++)
                {
                    // Spokes are 60° apart. For i=0 the spoke runs to (.44,0), and its branches
                    // leave at (.26,0) and end at (.37,±.12).
                    float a = i * Mathf.PI / 3;
                    Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    Vector2 n = Vector2.Perpendicular(d);
                    Segment(v, Vector2.zero, d * .44f, 1.5f, s);
                    Segment(v, d * .26f, d * .37f + n * .12f, 1.5f, s);
                    Segment(v, d * .26f, d * .37f - n * .12f, 1.5f, s);
                }
            }
        }

        /// <summary>
        /// Appends one segment as a quad centred on the line from a to b, with a total width of
        /// thickness. Indices start at currentVertCount, so each call adds to what earlier calls
        /// built. When a equals b, normalized is zero and the quad collapses to nothing.
        /// </summary>
        private void Segment(UnityEngine.UI.VertexHelper v, Vector2 a, Vector2 b, float thickness, float size)
        {
            a *= size;
            b *= size;
            Vector2 n = Vector2.Perpendicular((b - a).normalized) * thickness / 2;
            int i = v.currentVertCount;
            v.AddVert(a - n, color, Vector2.zero);
            v.AddVert(a + n, color, Vector2.zero);
            v.AddVert(b + n, color, Vector2.zero);
            v.AddVert(b - n, color, Vector2.zero);
            v.AddTriangle(i,i+1,i+2);
            v.AddTriangle(i,i+2,i+3);
        }
    }

    public sealed class VoyageSurvivalReadout : MonoBehaviour
    {
        /// <summary>
        /// HasData starts false while MockData starts true, so a fresh readout counts as mock data
        /// that has not yet been filled.
        /// </summary>
        public bool HasData, MockData = true;
        [Range(0,1)] public float ColdExposure;
        [Range(0,1)] public float FoodRemaining;
        public float ProtectionPoints;
        public bool ColdDanger, HungerDanger;
        public string ColdStage = "", HungerStage = "", TemperatureTrend = "", Factors = "";

        /// <summary>
        /// Resets only the data flag and the two danger flags. Values, stage texts and MockData
        /// keep what they held.
        /// </summary>
        public void Clear() { HasData = false; ColdDanger = HungerDanger = false; }
        /// <summary>
        /// Fills fixed sample values that differ only in the danger flag, and marks the data as
        /// mock.
        /// </summary>
        public void SetPreview(bool danger = false)
        {
            HasData = true; MockData = true;
            ColdExposure = danger ? .78f : .22f; FoodRemaining = danger ? .12f : .76f;
            ProtectionPoints = 24f; ColdDanger = HungerDanger = danger;
            ColdStage = danger ? "Hypothermic" : "Cold"; HungerStage = danger ? "Hungry" : "Fed";
            TemperatureTrend = "Cooling down";
            Factors = "Preview values only — no survival penalties.\nExample: coastal wind; 24 protection points from gear.";
        }
    }

    public sealed class MovementStudio : MonoBehaviour
    {
        /// <summary>
        /// The order sets both the auto-cycle sequence and the capture order. Each name is passed
        /// straight to the Animator as a state name.
        /// </summary>
        public static readonly string[] States = { "Idle", "Walk", "Run", "Jump", "Fall", "Land", "Swim", "SwimIdle", "Death" };
        public MovementSubject[] subjects;
        public Camera view;
        public bool armor = true, cloak, weapon;
        public string state = "Idle";
        public float angle = 180, distance = 8.2f;
        public bool cycling;
        /// <summary>
        /// Assigned from code rather than serialized, and receives the target PNG path for each
        /// sample. When null, samples are taken without frames.
        /// </summary>
        [NonSerialized] public Action<string> captureFrame;
        /// <summary>
        /// Time of the last Select, used by Update to time the 5 second auto cycle.
        /// </summary>
        float changed;

        void Start() { Select("Idle"); Equipment(); SetView(180); }

        /// <summary>
        /// Passes restart as true, so even the current state replays with a .14 s cross-fade.
        /// </summary>
        public void Select(string next)
        {
            state = next;
            changed = Time.time;
            foreach (var s in subjects) s.SetState(next, .14f, true);
        }

        public void Equipment()
        {
            foreach (var s in subjects) s.SetEquipment(armor, cloak, weapon);
        }

        /// <summary>
        /// Freezes every subject on one exact frame. Speed 0 stops the playhead, Play jumps to the
        /// normalized phase, and Update(0) evaluates that pose at once. RefreshPose then applies
        /// the corrections that LateUpdate would otherwise add. Setting state directly skips
        /// SetState's cross-fade, and clearing cycling stops Update from switching state.
        /// </summary>
        public void Sample(string name, float phase)
        {
            cycling = false;
            state = name;
            foreach (var s in subjects)
            {
                s.state = name;
                s.animator.speed = 0;
                s.animator.Play(name, 0, phase);
                s.animator.Update(0);
                s.RefreshPose();
            }
        }

        [Serializable] private class BoneRecord { public string name; public Vector3 position; }
        [Serializable] private class SkinRecord { public string name; public Vector3 min, max; public bool visible; }
        [Serializable] private class PoseRecord { public string variant, state; public float phase; public Vector3 position; public BoneRecord[] bones; public SkinRecord[] skins; }
        [Serializable] private class PoseReport { public string note; public PoseRecord[] poses; }

        /// <summary>
        /// Coroutine that takes 9 states × 5 phases = 45 samples. After each, it waits for the end
        /// of the frame, so the saved frame shows the pose just sampled.
        /// </summary>
        public System.Collections.IEnumerator CaptureCycles(string folder)
        {
            System.IO.Directory.CreateDirectory(folder);
            var records = new List<PoseRecord>();
            foreach (var name in States)
                foreach (var phase in new[] { 0f, .25f, .5f, .75f, .999f })
                {
                    Sample(name, phase);
                    yield return new WaitForEndOfFrame();
                    // The phase becomes a percent in the file name: .25 gives "Walk-25.png", and
                    // .999 rounds to "Walk-100.png".
                    captureFrame?.Invoke(folder + "/" + name + "-" + Mathf.RoundToInt(phase * 100) + ".png");
                    foreach (var s in subjects)
                    {
                        // For each skinned renderer, including inactive ones, bakes the deformed
                        // mesh. It then moves the vertices to world space using position and
                        // rotation at unit scale, and grows the bounds from the first vertex
                        // outward.
                        var skins = s.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(r =>
                        {
                            var mesh = new Mesh();
                            r.BakeMesh(mesh);
                            var points = mesh.vertices;
                            var matrix = Matrix4x4.TRS(r.transform.position, r.transform.rotation, Vector3.one);
                            var bounds = new Bounds(matrix.MultiplyPoint3x4(points[0]), Vector3.zero);
                            foreach (var p in points) bounds.Encapsulate(matrix.MultiplyPoint3x4(p));
                            var record = new SkinRecord { name = r.name, min = bounds.min, max = bounds.max, visible = r.enabled };
                            // The baked mesh is only temporary, so it is destroyed once its bounds
                            // are read.
                            Destroy(mesh);
                            return record;
                        }).ToArray();
                        // The bone name list covers both rig naming schemes. It only searches
                        // active children, since the include-inactive flag is not passed here.
                        records.Add(new PoseRecord {
                            variant = s.title, state = name, phase = phase, position = s.transform.position,
                            bones = s.GetComponentsInChildren<Transform>().Where(t => new[] { "head", "hand.L", "hand.R", "foot.L", "foot.R", "bone_Head", "bone_HandL", "bone_HandR", "bone_FootL", "bone_FootR" }.Contains(t.name))
                                .Select(t => new BoneRecord { name = t.name, position = t.position }).ToArray(),
                            skins = skins
                        });
                    }
                    // Waits one more frame before the next Sample changes the pose.
                    yield return null;
                }
            // Writes pretty-printed JSON. JsonUtility serializes the public fields of the private
            // Serializable record classes.
            System.IO.File.WriteAllText(folder + "/poses.json", JsonUtility.ToJson(new PoseReport
            {
                note = "Five phases per full cycle. Screenshots still require visual review; bounds are not a clipping-quality verdict.",
                poses = records.ToArray()
            }, true));
            // Restarts the animators that Sample froze and returns to Idle. Cycling stays off.
            foreach (var s in subjects) s.animator.speed = 1;
            Select("Idle");
            Debug.Log("NORDIC_CYCLE_SAMPLES_SAVED " + folder);
        }

        /// <summary>
        /// Orbits the camera around (0,1.05,0) at a pitch of 8° and the given yaw. At yaw 180 and
        /// distance 8.2, it sits near (0, 2.19, 8.12) and looks back at that point.
        /// </summary>
        public void SetView(float yaw)
        {
            angle = yaw;
            view.transform.position = new Vector3(0,1.05f,0) + Quaternion.Euler(8,yaw,0) * new Vector3(0,0,-distance);
            view.transform.LookAt(new Vector3(0,1.05f,0));
        }

        void Update()
        {
            // Advances to the next state 5 s after the last change and wraps from Death to Idle. A
            // state not in the list gives IndexOf -1, which lands on Idle.
            if (cycling && Time.time - changed > 5) Select(States[(Array.IndexOf(States, state) + 1) % States.Length]);
        }

        void OnGUI()
        {
            GUI.skin.label.fontSize = 16;
            GUI.skin.button.fontSize = 15;
            GUI.Box(new Rect(12,12,Screen.width - 24,100), "");
            GUI.Label(new Rect(24,18,Screen.width - 48,24), "MODULAR VIKING • movement and equipment comparison • work in progress");
            for (int i = 0; i < States.Length; i++)
                if (GUI.Button(new Rect(24 + i * 92,48,88,28), States[i])) Select(States[i]);
            bool newArmor = GUI.Toggle(new Rect(24,82,120,24), armor, " Body armor");
            bool newCloak = GUI.Toggle(new Rect(150,82,95,24), cloak, " Cloak");
            bool newWeapon = GUI.Toggle(new Rect(250,82,110,24), weapon, " Axe");
            // Equipment is reapplied only when a toggle actually changed, not on every GUI event.
            if (newArmor != armor || newCloak != cloak || newWeapon != weapon) { armor = newArmor; cloak = newCloak; weapon = newWeapon; Equipment(); }
            if (GUI.Button(new Rect(380,80,90,25), "Front")) SetView(180);
            if (GUI.Button(new Rect(475,80,90,25), "Back")) SetView(0);
            if (GUI.Button(new Rect(570,80,90,25), "Quarter")) SetView(145);
            cycling = GUI.Toggle(new Rect(680,82,180,24), cycling, " Cycle every 5 seconds");
            for (int i = 0; i < subjects.Length; i++)
            {
                Vector3 point = view.WorldToScreenPoint(subjects[i].transform.position);
                // WorldToScreenPoint measures y from the bottom and GUI measures it from the top,
                // hence the flip. Each label sits 12 px below the subject's origin and is centred
                // in a 340 px box.
                GUI.Label(new Rect(point.x - 170,Screen.height - point.y + 12,340,48), subjects[i].title);
            }
        }
    }

    /// <summary>
    /// The order of 200 makes this LateUpdate run after scripts with a lower order, so it changes
    /// the pose they leave.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class MovementSubject : MonoBehaviour
    {
        public Animator animator;
        public RunewardNordicAppearance appearance;
        public bool classicRig;
        public string title, state = "Idle";
        /// <summary>
        /// Evaluated over the Death clip's normalized time from 0 to 1, giving an offset along the
        /// body's up axis. The armour curve is used while armour is equipped.
        /// </summary>
        public AnimationCurve deathGroundArmor = new AnimationCurve();
        public AnimationCurve deathGroundBody = new AnimationCurve();
        private readonly List<CapeJoint> capeJoints = new List<CapeJoint>();
        private readonly List<Support> supports = new List<Support>();
        public Transform weaponBone, weaponHand;
        public Vector3 weaponOffset;
        public Quaternion weaponRotation;
        Transform skeletonBase;
        Vector3 skeletonRest;
        Transform garmentChest, garmentHips;

        /// <summary>
        /// The axis is the bone-local direction toward the next cape joint, and the length is the
        /// distance to it.
        /// </summary>
        class CapeJoint { public Transform bone; public Quaternion rest; public Vector3 axis; public float length; }
        /// <summary>
        /// The weight blends between keeping the bind rotation relative to the parent (0) and
        /// following the driver bone (1).
        /// </summary>
        class Support { public Transform bone, driver; public Quaternion baseLocal, driverRelative; public float weight; }

        void Awake()
        {
            animator.fireEvents = false;
            // Bones are looked up by name, and a duplicate name keeps its first match. A missing
            // skeleton base, chest, hips or cape bone throws here, while support bones are
            // optional.
            var bones = GetComponentsInChildren<Transform>(true).GroupBy(t => t.name).ToDictionary(g => g.Key, g => g.First());
            skeletonBase = bones[classicRig ? "humanmale_skeleton" : "root"];
            skeletonRest = skeletonBase.localPosition;
            garmentChest = bones[classicRig ? "bone_SpineUp" : "chest"];
            garmentHips = bones[classicRig ? "bone_Waist" : "pelvis"];
            foreach (var side in new[] { "C", "L", "R" })
                for (var i = 1; i <= 3; i++)
                {
                    var bone = bones["cape.0" + i + "." + side];
                    // The third joint has no child, so its target repeats the parent-to-bone step.
                    // With the parent at (0,1.2,0) and the bone at (0,1,0), the target is
                    // (0,.8,0).
                    var target = i >= 3 ? bone.position + (bone.position - bone.parent.position) : bones["cape.0" + (i + 1) + "." + side].position;
                    capeJoints.Add(new CapeJoint { bone = bone, rest = bone.localRotation, axis = Quaternion.Inverse(bone.rotation) * (target - bone.position).normalized, length = Vector3.Distance(bone.position, target) });
                }

            // Records offsets from the pose as it is at Awake, so the rig has to be in its rest
            // pose then.
            void add(string support, string driver, float weight)
            {
                if (bones.TryGetValue(support, out Transform bone) && bones.TryGetValue(driver, out Transform source))
                    supports.Add(new Support { bone = bone, driver = source, baseLocal = bone.localRotation, driverRelative = Quaternion.Inverse(source.rotation) * bone.rotation, weight = weight });
            }

            foreach (var side in new[] { "L", "R" })
            {
                // Each tuple holds a support prefix, a driver on the default rig and a classic-rig
                // suffix. For side L at 50, "elbow_support_50.L" follows "forearm.L" or
                // "bone_ForearmL" at weight .5.
                foreach (var ring in new[] { ("shoulder_support_", "upper_arm", "Arm"), ("elbow_support_", "forearm", "Forearm"), ("knee_support_", "shin", "Calf") })
                    foreach (var point in new[] { 25, 50, 75 })
                        add(ring.Item1 + point + "." + side, classicRig ? "bone_" + ring.Item3 + side : ring.Item2 + "." + side, point / 100f);
                add("forearm_twist_1." + side, classicRig ? "bone_Hand" + side : "hand." + side, .33f);
                add("forearm_twist_2." + side, classicRig ? "bone_Hand" + side : "hand." + side, .67f);
                foreach (var panel in new[] { "front", "back" })
                {
                    add("skirt." + panel + "." + side, classicRig ? "bone_Leg" + side : "thigh." + side, .9f);
                    add("skirt." + panel + "." + side + ".lower", classicRig ? "bone_Calf" + side : "shin." + side, .7f);
                }
            }
        }

        /// <summary>
        /// Nothing is replayed when the state is unchanged, unless restart is true. The cross-fade
        /// targets layer 0 and starts at normalized time 0.
        /// </summary>
        public void SetState(string next, float fade = .15f, bool restart = false)
        {
            if (state == next && !restart) return;
            state = next;
            animator.CrossFadeInFixedTime(next, fade, 0, 0);
        }

        public void SetEquipment(bool armor, bool cloak, bool weapon)
        {
            appearance.armorEquipped = armor;
            appearance.cloakEquipped = cloak;
            appearance.weaponEquipped = weapon;
            appearance.Apply();
        }

        /// <summary>
        /// Runs after the Animator has written its pose, so these changes are not overwritten this
        /// frame.
        /// </summary>
        void LateUpdate() => RefreshPose();

        /// <summary>
        /// The skeleton offset comes first, because the supports, cape and weapon that follow all
        /// read bone transforms it moves.
        /// </summary>
        public void RefreshPose()
        {
            if (skeletonBase)
            {
                var info = animator.GetCurrentAnimatorStateInfo(0);
                float ground = 0;
                if (info.IsName("Death"))
                {
                    // Clamping holds the curve at its end value once the clip has finished.
                    float t = Mathf.Clamp01(info.normalizedTime);
                    ground = (appearance.armorEquipped ? deathGroundArmor : deathGroundBody).Evaluate(t);
                }
                // Shift the skeleton along the body's up axis by the death clip's ground curve.
                skeletonBase.localPosition = skeletonRest + skeletonBase.parent.InverseTransformVector(transform.up * ground);
            }
            foreach (var support in supports)
                support.bone.rotation = Quaternion.Slerp(support.bone.parent.rotation * support.baseLocal,
                    support.driver.rotation * support.driverRelative, support.weight);
            if (garmentChest && garmentHips)
            {
                // The value is near 0 while the chest-to-hips line follows the body's up axis, and
                // near 1 when the torso lies flat. Below .12 the cape keeps its rest pose.
                var root = garmentHips.position - garmentChest.position;
                var direction = root.normalized;
                var uprightness = 1 - Mathf.Abs(Vector3.Dot(direction, transform.up));
                foreach (var joint in capeJoints)
                {
                    // Resetting to rest every frame keeps the gravity blend from building on top
                    // of last frame's result.
                    joint.bone.localRotation = joint.rest;
                    if (uprightness >= .12f)
                    {
                        var gravity = (direction + Vector3.down * .2f).normalized;
                        // Death clips have no physical ground event. Without this, the fold used by the standing
                        // cloak trails below the dead body as soon as the pelvis/back orientation changes.
                        if (state == "Death" && joint.length > .01f)
                            gravity.y = Mathf.Max(gravity.y, (transform.position.y + .018f - joint.bone.position.y) / joint.length);
                        // Turns the bone so its stored axis points along the gravity direction.
                        // The Slerp weight is uprightness × 1.5, so .4 gives .6, and .67 or more
                        // gives the full turn.
                        var aimed = Quaternion.FromToRotation(joint.bone.rotation * joint.axis, gravity.normalized) * joint.bone.rotation;
                        joint.bone.rotation = Quaternion.Slerp(joint.bone.rotation, aimed, Mathf.Clamp01(uprightness * 1.5f));
                    }
                }
            }
            if (weaponBone && weaponHand)
            {
                // The offset is in the hand's local space, so the weapon follows the hand's
                // position and rotation.
                weaponBone.position = weaponHand.TransformPoint(weaponOffset);
                weaponBone.rotation = weaponHand.rotation * weaponRotation;
            }
        }
    }

    /// <summary>
    /// The Viking subject's outfit: which of its armour, cloak and weapon renderers are shown.
    /// Subjects set the three flags and call Apply; the renderer lists come with the subject.
    /// </summary>
    public sealed class RunewardNordicAppearance : MonoBehaviour
    {
        public bool armorEquipped = true, cloakEquipped, weaponEquipped = true;
        public Renderer[] armor, cloak, weapon;

        public void Apply()
        {
            Show(armor, armorEquipped);
            Show(cloak, cloakEquipped);
            Show(weapon, weaponEquipped);
        }

        static void Show(Renderer[] renderers, bool shown)
        {
            // Null or destroyed entries in a list are skipped instead of failing.
            foreach (var renderer in renderers) if (renderer) renderer.enabled = shown;
        }
    }
}
