/*
 * Drives a set of NewVikingSubject characters together so their movement states, equipment and
 * poses can be compared side by side. Select cross-fades every subject to a named Animator state,
 * Equipment pushes the armor, weapon and belt toggles to each subject, and SetView orbits the
 * camera around a fixed pivot. OnGUI draws the buttons and toggles that call these methods, and
 * Update can step through States every five seconds. CaptureCycles freezes all animators at
 * sampled phases, lets captureFrame save an image, and writes bone positions and baked mesh bounds
 * to a JSON report. Each subject corrects its pose in LateUpdate through RefreshPose, which Sample
 * also calls directly after forcing an animator update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace MeldeMex.LorbeVia
{
    /// <summary>Comparison scene: switches movement states and equipment on every subject and arranges camera views.</summary>
    public sealed class NewVikingStudio : MonoBehaviour
    {
        /// <summary>
        /// Every method loops over this array without null checks, so each entry must be assigned.
        /// </summary>
        public NewVikingSubject[] subjects;
        public Camera view;
        /// <summary>
        /// Names are passed straight to Animator Play and CrossFade, so they must match state
        /// names. The order sets the auto-cycle sequence, the button layout and the capture order.
        /// </summary>
        public static readonly string[] States = { "Idle", "Walk", "Run", "Jump", "Fall", "Land", "Swim", "SwimIdle", "Death" };
        public bool armor = true, weapon = true, belt = true;
        public string state = "Idle";
        public bool cloak;
        public float angle = 180, distance = 8.2f;
        /// <summary>
        /// Sample clears this so the five-second cycle cannot override a frozen sample.
        /// </summary>
        public bool cycling;
        /// <summary>
        /// Receives a path such as "folder/Run-25.png"; when null, no images are saved but the JSON
        /// report is still written.
        /// </summary>
        [NonSerialized] public Action<string> captureFrame;
        /// <summary>
        /// Time of the last Select; Update measures the five-second cycle from it.
        /// </summary>
        float changed;

        void Start() { Select("Idle"); Equipment(); SetView(180); }
        /// <summary>
        /// Passing restart as true forces the cross-fade even when a subject is already in that
        /// state.
        /// </summary>
        public void Select(string next) { state = next; changed = Time.time; foreach (var s in subjects) s.SetState(next, .14f, true); }
        /// <summary>
        /// The cloak argument is always false here; the belt goes through NewVikingEquipment, which
        /// must be present on every subject.
        /// </summary>
        public void Equipment() { foreach (var s in subjects) { s.SetEquipment(armor, false, weapon); var b = s.GetComponent<NewVikingEquipment>(); b.beltEquipped = belt; b.Apply(); } }
        /// <summary>
        /// Speed 0 freezes each animator, Play jumps to the normalized phase, and Update(0)
        /// evaluates that pose without advancing time. RefreshPose then applies the post-animation
        /// corrections so the captured pose matches what LateUpdate would show. The animators stay
        /// frozen until their speed is set back to 1.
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

        /// <summary>
        /// Serializable records so JsonUtility can write the nested pose report.
        /// </summary>
        [Serializable] class SkinRecord { public string name; public Vector3 min,max; public bool visible; }
        [Serializable] class BoneRecord { public string name; public Vector3 position; }
        [Serializable] class PoseRecord { public string variant,state; public float phase; public Vector3 position; public BoneRecord[] bones; public SkinRecord[] skins; }
        [Serializable] class PoseReport { public string note; public PoseRecord[] poses; }
        /// <summary>
        /// Bakes the current deformed mesh and grows world-space bounds outward from the first
        /// vertex. The matrix uses the renderer's position and rotation with unit scale. The
        /// one-element array lets SelectMany add one record per renderer, and the temporary mesh is
        /// destroyed afterwards.
        /// </summary>
        SkinRecord[] BakedSkin(SkinnedMeshRenderer r)
        {
            Mesh m = new Mesh(); r.BakeMesh(m);
            Vector3[] v = m.vertices;
            Matrix4x4 w = Matrix4x4.TRS(r.transform.position,r.transform.rotation,Vector3.one);
            Bounds b = new Bounds(w.MultiplyPoint3x4(v[0]),Vector3.zero);
            foreach (Vector3 p in v) b.Encapsulate(w.MultiplyPoint3x4(p));
            var record = new SkinRecord{name=r.name,min=b.min,max=b.max,visible=r.enabled}; Destroy(m); return new[] { record };
        }
        /// <summary>
        /// Must be started as a coroutine. Nine states times five phases gives 45 samples, each
        /// adding one record per subject. The last phase is named 100 because
        /// Mathf.RoundToInt(99.9) is 100.
        /// </summary>
        public System.Collections.IEnumerator CaptureCycles(string folder)
        {
            Directory.CreateDirectory(folder);
            var records = new List<PoseRecord>();
            foreach (string name in States)
                foreach (float phase in new[] { 0f, .25f, .5f, .75f, .999f })
                {
                    Sample(name,phase);
                    // Waits until the sampled pose has been rendered before captureFrame runs.
                    yield return new WaitForEndOfFrame();
                    captureFrame?.Invoke(folder + "/" + name + "-" + Mathf.RoundToInt(phase * 100) + ".png");
                    // Keeps only these ten bone names, covering both rig naming schemes.
                    foreach (var s in subjects) records.Add(new PoseRecord
                    {
                        variant=s.title,state=name,phase=phase,position=s.transform.position,
                        bones=s.GetComponentsInChildren<Transform>().Where(t=>new[]{"head","hand.L","hand.R","foot.L","foot.R","bone_Head","bone_HandL","bone_HandR","bone_FootL","bone_FootR"}.Contains(t.name)).Select(t=>new BoneRecord{name=t.name,position=t.position}).ToArray(),
                        skins=s.GetComponentsInChildren<SkinnedMeshRenderer>(true).SelectMany(r=>BakedSkin(r)).ToArray()
                    });
                    // One extra frame passes before the next sample.
                    yield return null;
                }
            string json = JsonUtility.ToJson(new PoseReport{note="Five phases per full cycle. Screenshots still require visual review; bounds are not a clipping-quality verdict.",poses=records.ToArray()},true);
            File.WriteAllText(folder + "/poses.json", json);
            // Undoes the freeze from Sample; cycling stays off.
            foreach (var s in subjects) s.animator.speed = 1;
            Select("Idle");
            Debug.Log("NORDIC_CYCLE_SAMPLES_SAVED " + folder);
        }
        /// <summary>
        /// Orbits a pivot at height 1.05 with an 8 degree pitch. With yaw 180 and distance 8.2, the
        /// camera sits at about (0, 2.19, 8.12) and looks down at the pivot.
        /// </summary>
        public void SetView(float yaw)
        {
            angle = yaw; view.transform.position = new Vector3(0, 1.05f, 0) + Quaternion.Euler(8, yaw, 0) * new Vector3(0, 0, -distance);
            view.transform.LookAt(new Vector3(0, 1.05f, 0));
        }
        /// <summary>
        /// Wraps around: Death at index 8 gives (8 + 1) % 9 = 0, which is Idle. A state not found
        /// in States gives -1 + 1 = 0, so it also falls back to Idle.
        /// </summary>
        void Update() { if (cycling && Time.time - changed > 5) Select(States[(Array.IndexOf(States, state) + 1) % States.Length]); }
        void OnGUI()
        {
            GUI.skin.label.fontSize = 16; GUI.skin.button.fontSize = 15;
            GUI.Box(new Rect(12, 12, Screen.width - 24, 100), "");
            GUI.Label(new Rect(24, 18, Screen.width - 48, 24), "NEW MODULAR VIKING • movement and equipment comparison • work in progress");
            for (int i = 0; i < States.Length; i++) if (GUI.Button(new Rect(24 + i * 92, 48, 88, 28), States[i])) Select(States[i]);
            bool nextArmor = GUI.Toggle(new Rect(24, 82, 120, 24), armor, " Body armor");
            bool nextBelt = GUI.Toggle(new Rect(150, 82, 95, 24), belt, " Belt");
            bool nextWeapon = GUI.Toggle(new Rect(250, 82, 110, 24), weapon, " Sword");
            // Equipment runs only when a toggle changed, not on every GUI event.
            if (nextArmor != armor || nextBelt != belt || nextWeapon != weapon) { armor = nextArmor; belt = nextBelt; weapon = nextWeapon; Equipment(); }
            if (GUI.Button(new Rect(380, 80, 90, 25), "Front")) SetView(180);
            if (GUI.Button(new Rect(475, 80, 90, 25), "Back")) SetView(0);
            if (GUI.Button(new Rect(570, 80, 90, 25), "Quarter")) SetView(145);
            cycling = GUI.Toggle(new Rect(680, 82, 180, 24), cycling, " Cycle every 5 seconds");
            for (int i = 0; i < subjects.Length; i++)
            {
                // Screen y counts up from the bottom, so Screen.height - p.y turns it into a GUI
                // coordinate; the 340-pixel label is centred by the -170 offset.
                Vector3 p = view.WorldToScreenPoint(subjects[i].transform.position);
                GUI.Label(new Rect(p.x - 170, Screen.height - p.y + 12, 340, 48), subjects[i].title);
            }
        }
    }

    /// <summary>One compared character: plays movement states, applies equipment and poses support bones,
    /// cloak links, death grounding and the weapon after animation.</summary>
    [DefaultExecutionOrder(200)]
    public sealed class NewVikingSubject : MonoBehaviour
    {
        public Animator animator;
        public RunewardNordicAppearance appearance;
        public bool classicRig;
        public string title, state = "Idle";
        public Transform weaponBone, weaponHand;
        public Vector3 weaponOffset;
        public Quaternion weaponRotation;
        /// <summary>
        /// Evaluated against the clamped normalized time of Death, giving an offset along the
        /// subject's up axis.
        /// </summary>
        public AnimationCurve deathGroundArmor = new AnimationCurve();
        public AnimationCurve deathGroundBody = new AnimationCurve();
        /// <summary>
        /// Maps each skinned bone to its world bind-pose matrix.
        /// </summary>
        readonly Dictionary<Transform,Matrix4x4> skinRest=new Dictionary<Transform,Matrix4x4>();
        Transform skeletonBase; Vector3 skeletonRest;
        Transform garmentChest, garmentHips;
        /// <summary>
        /// Axis is stored in the bone's local space and points toward the next link; length is the
        /// distance to it.
        /// </summary>
        class CapeJoint { public Transform bone; public Quaternion rest; public Vector3 axis; public float length; }
        readonly List<CapeJoint> capeJoints=new List<CapeJoint>();
        /// <summary>
        /// Holds rest rotations relative to the parent and to the driver, blended by weight each
        /// frame.
        /// </summary>
        class Support { public Transform bone, driver; public Quaternion baseLocal, driverRelative; public float weight; }
        readonly List<Support> supports=new List<Support>();
        /// <summary>
        /// Bones not used by any skin fall back to their current rotation.
        /// </summary>
        Quaternion RestRotation(Transform bone) { return skinRest.TryGetValue(bone,out Matrix4x4 m) ? m.rotation : bone.rotation; }
        void Awake()
        {
            animator.fireEvents=false;
            // Capture the bind pose of every bone used by a skinned mesh.
            foreach(var r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                for(int i=0;i<r.bones.Length;i++) skinRest[r.bones[i]]=r.transform.localToWorldMatrix*r.sharedMesh.bindposes[i].inverse;
            // Duplicate names keep the first transform. Indexer lookups below throw if the rig
            // lacks root, chest, pelvis or any cape bone, while Drive skips missing bones.
            var bones=GetComponentsInChildren<Transform>(true).GroupBy(t=>t.name).ToDictionary(g=>g.Key,g=>g.First());
            skeletonBase=bones[classicRig ? "humanmale_skeleton" : "root"];
            skeletonRest=skeletonBase.localPosition;
            garmentChest=bones[classicRig ? "bone_SpineUp" : "chest"];
            garmentHips=bones[classicRig ? "bone_Waist" : "pelvis"];
            // Each cloak link aims at the next link; the last link extends the direction from its own parent.
            foreach(string s in new[]{"C","L","R"}) for(int i=1;i<=3;i++)
            {
                Transform b=bones["cape.0"+i+"."+s];
                // For the third link, the peer repeats the parent-to-bone offset past the bone,
                // since there is no further link to aim at.
                Vector3 peer=i>=3 ? b.position+(b.position-b.parent.position) : bones["cape.0"+(i+1)+"."+s].position;
                capeJoints.Add(new CapeJoint{bone=b, rest=b.localRotation, axis=Quaternion.Inverse(b.rotation)*(peer-b.position).normalized,length=Vector3.Distance(b.position,peer)});
            }
            // Each side can add up to 15 supports, such as "shoulder_support_25.L" driven by
            // "upper_arm.L" with weight .25.
            foreach(string side in new[]{"L","R"})
            {
                // Support bones at shoulder, elbow and knee blend between their parent and a driving limb bone.
                foreach(var p in new[]{("shoulder_support_","upper_arm","Arm"),("elbow_support_","forearm","Forearm"),("knee_support_","shin","Calf")})
                foreach(int q in new[]{25,50,75}) Drive(p.Item1+q+"."+side,classicRig ? "bone_"+p.Item3+side : p.Item2+"."+side,q/100f,ref bones);
                // Forearm twist and skirt bones follow the hand and leg bones.
                Drive("forearm_twist_1."+side,classicRig ? "bone_Hand"+side : "hand."+side,.33f,ref bones);
                Drive("forearm_twist_2."+side,classicRig ? "bone_Hand"+side : "hand."+side,.67f,ref bones);
                foreach(string f in new[]{"front","back"})
                {
                    Drive("skirt."+f+"."+side,classicRig ? "bone_Leg"+side : "thigh."+side,.9f,ref bones);
                    Drive("skirt."+f+"."+side+".lower",classicRig ? "bone_Calf"+side : "shin."+side,.7f,ref bones);
                }
            }
        }
        /// <summary>
        /// Adds a support only when both bones exist; the two rest rotations come from bind poses
        /// where available.
        /// </summary>
        void Drive(string name,string driver,float weight,ref Dictionary<string,Transform> bones)
        {
            if(bones.TryGetValue(name,out Transform bone)&&bones.TryGetValue(driver,out Transform driverBone))
                supports.Add(new Support{bone=bone,driver=driverBone,baseLocal=Quaternion.Inverse(RestRotation(bone.parent))*RestRotation(bone),driverRelative=Quaternion.Inverse(RestRotation(driverBone))*RestRotation(bone),weight=weight});
        }
        /// <summary>
        /// Returns early when already in the state unless restart is set; fade is in seconds on
        /// layer 0.
        /// </summary>
        public void SetState(string next,float fade=.15f,bool restart=false)
        {
            if(state==next&&!restart) return;
            state=next; animator.CrossFadeInFixedTime(next,fade,0);
        }
        public void SetEquipment(bool armor,bool cloak,bool weapon)
        {
            appearance.armorEquipped=armor; appearance.cloakEquipped=cloak; appearance.weaponEquipped=weapon; appearance.Apply();
        }
        /// <summary>
        /// Runs after the Animator has written its pose, so RefreshPose overwrites the animated
        /// values.
        /// </summary>
        void LateUpdate() { RefreshPose(); }
        public void RefreshPose()
        {
            if(skeletonBase)
            {
                var motion=animator.GetCurrentAnimatorStateInfo(0);
                float conform=0;
                // Outside Death, conform stays 0, which returns the skeleton base to its rest
                // position.
                if(motion.IsName("Death")) conform=(appearance.armorEquipped ? deathGroundArmor : deathGroundBody).Evaluate(Mathf.Clamp01(motion.normalizedTime));
                // Converts the world offset into the parent's space, so the lift follows the
                // subject's up axis whatever the parent's rotation.
                skeletonBase.localPosition=skeletonRest+skeletonBase.parent.InverseTransformVector(transform.up*conform);
            }
            // Weight 0 keeps the rest offset to the parent, and 1 follows the driver; .25 moves a
            // quarter of the way toward the driver.
            foreach(var s in supports) s.bone.rotation=Quaternion.Slerp(s.bone.parent.rotation*s.baseLocal,s.driver.rotation*s.driverRelative,s.weight);
            if(garmentChest && garmentHips)
            {
                Vector3 up=(garmentHips.position-garmentChest.position).normalized;
                // The cloak hangs along the torso direction, kept above the ground while dying.
                float vertical=1-Mathf.Abs(Vector3.Dot(up,transform.up));
                // Each link is reset to rest before aiming, and links run in chain order, so every
                // child reads its parent's new rotation.
                foreach(var joint in capeJoints)
                {
                    joint.bone.localRotation=joint.rest;
                    if(vertical<.12f) continue; // keep the rest pose while the torso is upright
                    Vector3 down=(up+Vector3.down*.2f).normalized;
                    // Limits how far down a link may point: a link 0.1 above the root with length
                    // 0.2 gets a minimum y of (0 + .018 - .1) / .2 = -0.41.
                    if(state=="Death" && joint.length>.01f) down.y=Mathf.Max(down.y,(transform.position.y+.018f-joint.bone.position.y)/joint.length);
                    Quaternion aim=Quaternion.FromToRotation(joint.bone.rotation*joint.axis,down.normalized)*joint.bone.rotation;
                    // Blend weight is vertical times 1.5: .12 gives .18, and anything from about
                    // .67 upward aims fully.
                    joint.bone.rotation=Quaternion.Slerp(joint.bone.rotation,aim,Mathf.Clamp01(vertical*1.5f));
                }
            }
            // Places the weapon relative to the hand after all other corrections, replacing its
            // animated pose.
            if(weaponBone&&weaponHand) { weaponBone.position=weaponHand.TransformPoint(weaponOffset); weaponBone.rotation=weaponHand.rotation*weaponRotation; }
        }
    }
}
