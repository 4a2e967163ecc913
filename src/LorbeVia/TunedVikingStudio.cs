/*
 * Shows a set of character models side by side in a viewing scene. Buttons put all of them in one
 * of the nine States, toggles change equipment, and the camera orbits a point 1.05 above the
 * origin. Select sends a state to every model, Update can step to the next state every five
 * seconds, and LateUpdate keeps swim poses at a shared spine height while other states rest at y
 * 0. CaptureCycles freezes each state at five phases, passes a file path to captureFrame, records
 * bone positions and baked mesh bounds for each model, and writes them all to poses.json.
 */
namespace MeldeMex.LorbeVia
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Linq;
    using System.Collections.Generic;

    using UnityEngine;

    [DefaultExecutionOrder(260)]
    public sealed class TunedVikingStudio : MonoBehaviour
    {
        /// <summary>
        /// Order matters: cycling walks through this array and wraps from Death back to Idle.
        /// </summary>
        public static readonly string[] States = { "Idle", "Walk", "Run", "Jump", "Fall", "Land", "Swim", "SwimIdle", "Death" };
        public NewVikingSubject[] subjects;
        public Camera view;
        public bool armor = true, weapon = true, belt = true, cloak, cycling;
        public string state = "Idle";
        public float angle = 180, distance = 8.2f;
        /// <summary>
        /// Time of the last Select; the five-second cycle is measured from it.
        /// </summary>
        float changed;

        /// <summary>
        /// Sets the state, then equipment, then a front view at yaw 180.
        /// </summary>
        void Start() { Select("Idle"); Equipment(); SetView(180); }

        public void Select(string next)
        {
            state = next;
            changed = Time.time;
            foreach (NewVikingSubject subject in subjects) subject.SetState(next, .14f, true);
        }

        public void Equipment()
        {
            foreach (NewVikingSubject subject in subjects)
            {
                subject.SetEquipment(armor, false, weapon);
                NewVikingEquipment equipment = subject.GetComponent<NewVikingEquipment>();
                equipment.beltEquipped = belt;
                equipment.Apply();
            }
        }

        /// <summary>
        /// Freezes every model at a normalized time in the named state: speed 0 stops playback,
        /// Play jumps to phase on layer 0, and Update(0) evaluates that pose immediately. cycling
        /// is turned off so Update cannot replace the sampled state.
        /// </summary>
        public void Sample(string name, float phase)
        {
            cycling = false;
            state = name;
            foreach (NewVikingSubject subject in subjects)
            {
                subject.state = name;
                subject.animator.speed = 0;
                subject.animator.Play(name, 0, phase);
                subject.animator.Update(0);
                subject.RefreshPose();
            }
            // Run here so swim heights are already correct before the frame is captured.
            PositionSwimmers();
        }

        /// <summary>
        /// Assigned from outside; when it is null, CaptureCycles still records poses but no frame
        /// callback runs.
        /// </summary>
        [NonSerialized] public Action<string> captureFrame;
        /// <summary>
        /// Nine states at five phases give 45 samples. Each sample waits for the end of the frame
        /// before the callback, then one more frame, and adds one record per subject.
        /// </summary>
        public IEnumerator CaptureCycles(string folder)
        {
            Directory.CreateDirectory(folder);
            List<PoseRecord> records = new List<PoseRecord>();
            foreach (string name in States)
            {
                // .999 keeps the last sample just before the end of the cycle.
                foreach (float phase in new[] { 0f, .25f, .5f, .75f, .999f })
                {
                    Sample(name, phase);
                    yield return new WaitForEndOfFrame();
                    // File names use the phase as a rounded percentage; .25 gives Run-25.png, and
                    // .999 gives 99.9, which rounds to 100.
                    captureFrame?.Invoke(folder + "/" + name + "-" + Mathf.RoundToInt(phase * 100) + ".png");
                    // Only transforms whose names appear in the list are kept as bones, so each
                    // rig contributes whichever of those names it has.
                    foreach (NewVikingSubject s in subjects)
                        records.Add(new PoseRecord
                        {
                            variant = s.title,
                            state = name,
                            phase = phase,
                            position = s.transform.position,
                            bones = s.GetComponentsInChildren<Transform>()
                                .Where(t => new[] { "head", "hand.L", "hand.R", "foot.L", "foot.R", "bone_Head", "bone_HandL", "bone_HandR", "bone_FootL", "bone_FootR" }.Contains(t.name))
                                .Select(t => new BoneRecord { name = t.name, position = t.position })
                                .ToArray(),
                            skins = s.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(r =>
                            {
                                // Bakes the current skinned pose and measures world-space bounds
                                // of its vertices; the box starts at the first vertex so that the
                                // origin is not included.
                                Mesh baked = new Mesh();
                                r.BakeMesh(baked);
                                Vector3[] v = baked.vertices;
                                Matrix4x4 transform = Matrix4x4.TRS(r.transform.position, r.transform.rotation, Vector3.one);
                                Bounds b = new Bounds(transform.MultiplyPoint3x4(v[0]), Vector3.zero);
                                foreach (Vector3 vertex in v) b.Encapsulate(transform.MultiplyPoint3x4(vertex));
                                SkinRecord skin = new SkinRecord { name = r.name, min = b.min, max = b.max, visible = r.enabled };
                                // The temporary mesh is destroyed after every sample so repeated
                                // captures do not pile up meshes.
                                UnityEngine.Object.Destroy(baked);
                                return skin;
                            }).ToArray()
                        });
                    yield return null;
                }
            }
            // The second argument, true, writes indented JSON.
            File.WriteAllText(folder + "/poses.json", JsonUtility.ToJson(new PoseReport
            {
                note = "Five phases per full cycle. Screenshots still require visual review; bounds are not a clipping-quality verdict.",
                poses = records.ToArray()
            }, true));
            // Restores the normal playback speed that Sample set to 0, then returns every model to
            // Idle.
            foreach (NewVikingSubject subject in subjects) subject.animator.speed = 1;
            Select("Idle");
            Debug.Log("NORDIC_CYCLE_SAMPLES_SAVED " + folder);
        }

        [Serializable] class PoseRecord { public string variant, state; public float phase; public Vector3 position; public BoneRecord[] bones; public SkinRecord[] skins; }
        [Serializable] class BoneRecord { public string name; public Vector3 position; }
        [Serializable] class SkinRecord { public string name; public Vector3 min, max; public bool visible; }
        [Serializable] class PoseReport { public string note; public PoseRecord[] poses; }

        /// <summary>
        /// Places the camera distance units from the target at an 8-degree pitch, turned by yaw
        /// around the vertical axis; yaw 180 with distance 8.2 gives about (0, 1.05 + 1.14, 8.12) =
        /// (0, 2.19, 8.12).
        /// </summary>
        public void SetView(float yaw)
        {
            angle = yaw;
            view.transform.position = new Vector3(0, 1.05f, 0) +
                Quaternion.Euler(8, yaw, 0) * new Vector3(0, 0, -distance);
            view.transform.LookAt(new Vector3(0, 1.05f, 0));
        }

        void Update()
        {
            // Advances one state once more than 5 seconds have passed, and Select resets the
            // timer. A state not in the array gives IndexOf -1, so the next index is 0, which is
            // Idle.
            if (cycling && Time.time - changed > 5)
                Select(States[(Array.IndexOf(States, state) + 1) % States.Length]);
        }

        /// <summary>
        /// LateUpdate runs after the animator has posed the bones for this frame, so the spine
        /// height read is current.
        /// </summary>
        void LateUpdate() { PositionSwimmers(); }

        /// <summary>
        /// In swim states each model is shifted so its spine bone sits at 1.25; a spine at 0.9 adds
        /// 0.35. All other states pin y to 0. Non-humanoid rigs use the bone named bone_SpineUp.
        /// </summary>
        void PositionSwimmers()
        {
            foreach (NewVikingSubject subject in subjects)
            {
                Vector3 position = subject.transform.position;
                if (state == "Swim" || state == "SwimIdle")
                {
                    Transform spine = subject.animator.isHuman
                        ? subject.animator.GetBoneTransform(HumanBodyBones.Spine)
                        : subject.GetComponentsInChildren<Transform>().First(t => t.name == "bone_SpineUp");
                    position.y += 1.25f - spine.position.y;
                }
                else position.y = 0;
                subject.transform.position = position;
            }
        }

        void OnGUI()
        {
            GUI.skin.label.fontSize = 16;
            GUI.skin.button.fontSize = 15;
            GUI.Box(new Rect(12, 12, Screen.width - 24, 100), "");
            GUI.Label(new Rect(24, 18, Screen.width - 48, 24),
                "SALTROCK MOVEMENT TUNING • purchased baseline / tuned / Classic reference • swim poses share a chest height");
            for (int i = 0; i < States.Length; i++)
                if (GUI.Button(new Rect(24 + i * 92, 48, 88, 28), States[i])) Select(States[i]);
            bool a = GUI.Toggle(new Rect(24, 82, 120, 24), armor, " Body armor");
            bool b = GUI.Toggle(new Rect(150, 82, 95, 24), belt, " Belt");
            bool w = GUI.Toggle(new Rect(250, 82, 110, 24), weapon, " Sword");
            if (a != armor || b != belt || w != weapon) { armor = a; belt = b; weapon = w; Equipment(); }
            if (GUI.Button(new Rect(380, 80, 90, 25), "Front")) SetView(180);
            if (GUI.Button(new Rect(475, 80, 90, 25), "Back")) SetView(0);
            if (GUI.Button(new Rect(570, 80, 90, 25), "Quarter")) SetView(145);
            cycling = GUI.Toggle(new Rect(680, 82, 180, 24), cycling, " Cycle every 5 seconds");
            // Each title goes just below its model's screen position; GUI y runs downward, so
            // Screen.height - point.y converts from screen coordinates.
            for (int i = 0; i < subjects.Length; i++)
            {
                Vector3 point = view.WorldToScreenPoint(subjects[i].transform.position);
                GUI.Label(new Rect(point.x - 170, Screen.height - point.y + 12, 340, 48), subjects[i].title);
            }
        }
    }
}
