// Stand-in for UnityEngine animation (Unity engine): Animator parameters and the state last played, its time advancing with the frame.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }

    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg = 1, RightUpperLeg = 2, LeftLowerLeg = 3, RightLowerLeg = 4, LeftFoot = 5, RightFoot = 6, Spine = 7, Chest = 8,
        Neck = 9, Head = 10, LeftShoulder = 11, RightShoulder = 12, LeftUpperArm = 13, RightUpperArm = 14, LeftLowerArm = 15, RightLowerArm = 16,
        LeftHand = 17, RightHand = 18, LeftToes = 19, RightToes = 20, LeftEye = 21, RightEye = 22, Jaw = 23, UpperChest = 54, LastBone = 55
    }

    public partial class Motion : Object
    {
    }

    public partial class AnimationClip : Motion
    {
        readonly Dictionary<string, AnimationCurve> curves = new Dictionary<string, AnimationCurve>();
        // The clip's loop setting, an import option in Unity.
        internal bool loopTime;

        public AnimationClip() { }

        // The clip lasts as long as its latest key.
        public float length
        {
            get
            {
                float end = 0f;
                foreach (var c in curves.Values)
                {
                    if (c.length > 0) end = Mathf.Max(end, c[c.length - 1].time);
                }
                return end;
            }
        }

        public bool isLooping => loopTime;

        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            string key = relativePath + "|" + type?.Name + "|" + propertyName;
            if (curve == null) curves.Remove(key);
            else curves[key] = curve;
        }
    }

    public partial class RuntimeAnimatorController : Object
    {
        // The clips the controller's states play; a state is named after its clip.
        public AnimationClip[] animationClips = new AnimationClip[0];

        public RuntimeAnimatorController() { }

        internal AnimationClip ClipFor(int shortHash)
        {
            foreach (var c in animationClips)
            {
                if (c != null && Animator.StringToHash(c.name) == shortHash) return c;
            }
            return null;
        }
    }

    public partial class Avatar : Object
    {
        public bool isHuman;

        public Avatar() { }
    }

    public partial struct AnimatorStateInfo
    {
        internal int full, shortHash;
        internal float time, len, spd, mult;
        internal bool looping;

        public float normalizedTime => time;

        public bool IsName(string name)
        {
            int h = Animator.StringToHash(name);
            return h == full || h == shortHash;
        }
    }

    public partial struct AnimatorTransitionInfo
    {
        internal float time, dur;

        public float normalizedTime => time;
    }

    public partial struct AnimatorClipInfo
    {
        internal AnimationClip c;
        internal float w;

        public AnimationClip clip => c;
    }

    public partial class Animator : Behaviour
    {
        // One layer's playback: the current state and, during a crossfade, the state faded into.
        sealed class Layer
        {
            internal int state, nextState;
            internal float time, nextTime;
            internal bool fading;
            internal float fadeElapsed, fadeDuration;
            internal float weight = 1f;
        }

        RuntimeAnimatorController controller;
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        readonly Dictionary<int, string> names = new Dictionary<int, string>();
        readonly List<Layer> layers = new List<Layer> { new Layer() };
        public Avatar avatar;
        public float speed = 1f;
        public bool applyRootMotion;
        public bool fireEvents = true;
        public AnimatorCullingMode cullingMode;
        public AnimatorUpdateMode updateMode;

        public Animator()
        {
            RenderLoop.Track(RenderLoop.Animators, this);
        }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get { return controller; }
            set
            {
                if (ReferenceEquals(controller, value)) return;
                controller = value;
                // A new controller starts from its default state, as Unity rebinds.
                Rebind();
            }
        }

        public bool isHuman => avatar != null && avatar.isHuman;
        public int layerCount => controller != null ? layers.Count : 0;

        public static int StringToHash(string name)
        {
            // CRC-32 of the UTF-8 text, the hash Unity uses for animator names.
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return (int)~crc;
        }

        public int GetLayerIndex(string layerName) => controller != null && layerName == "Base Layer" ? 0 : -1;
        public float GetLayerWeight(int layerIndex) => Valid(layerIndex) ? (layerIndex == 0 ? 1f : layers[layerIndex].weight) : 0f;

        public void SetLayerWeight(int layerIndex, float weight)
        {
            if (Valid(layerIndex)) layers[layerIndex].weight = weight;
        }

        bool Valid(int layer) => layer >= 0 && layer < layers.Count;

        /// <summary>
        /// Any name is stored, whether or not the controller declares such a parameter. Unity
        /// ignores a name the controller lacks and logs a warning.
        /// </summary>
        public void SetFloat(string name, float value) => floats[Hash(name)] = value;
        /// <summary>
        /// dampTime and deltaTime are ignored, so the value is set at once. Unity moves the
        /// parameter toward value over dampTime instead.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public float GetFloat(string name) => floats.TryGetValue(Hash(name), out var v) ? v : 0f;
        public void SetBool(string name, bool value) => bools[Hash(name)] = value;
        public bool GetBool(string name) => bools.TryGetValue(Hash(name), out var v) && v;

        // A trigger is a bool that stays set until a transition would consume it or it is reset.
        public void SetTrigger(string name) => bools[Hash(name)] = true;
        /// <summary>
        /// Only this call and Rebind clear a trigger in this stub, since no transition ever runs.
        /// Unity also clears a trigger when the transition that uses it fires.
        /// </summary>
        public void ResetTrigger(string name) => bools[Hash(name)] = false;

        int Hash(string name)
        {
            int h = StringToHash(name);
            names[h] = name;
            return h;
        }

        // A state exists when the controller has a clip of that name, or it has been played here before.
        public bool HasState(int layerIndex, int stateID)
        {
            if (controller == null || !Valid(layerIndex)) return false;
            return controller.ClipFor(stateID) != null || ClipForFull(stateID) != null || names.ContainsKey(stateID) && playedStates.Contains(stateID);
        }

        readonly HashSet<int> playedStates = new HashSet<int>();

        AnimationClip ClipForFull(int fullHash)
        {
            if (controller == null) return null;
            foreach (var c in controller.animationClips)
            {
                if (c != null && StringToHash("Base Layer." + c.name) == fullHash) return c;
            }
            return null;
        }

        // Turns a full path ("Layer.State") into the short name's hash, the key states are kept under.
        int ShortOf(int hash)
        {
            if (names.TryGetValue(hash, out var n))
            {
                int dot = n.LastIndexOf('.');
                if (dot >= 0) return Hash(n.Substring(dot + 1));
            }
            var c = ClipForFull(hash);
            return c != null ? Hash(c.name) : hash;
        }

        float LengthOf(int shortHash)
        {
            var c = controller != null ? controller.ClipFor(shortHash) : null;
            float l = c != null ? c.length : 0f;
            // A state without a clip of known length runs Unity's default one second.
            return l > 0f ? l : 1f;
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(Hash(stateName), layer, normalizedTime);

        /// <summary>
        /// Any hash is played, even one with no clip behind it, which then runs at the one-second
        /// default length. Unity logs that the state could not be found and keeps the current
        /// state.
        /// </summary>
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            if (controller == null) return;
            var l = layers[Valid(layer) ? layer : 0];
            int s = ShortOf(stateNameHash);
            playedStates.Add(s);
            // Without a time given, playing the current state again leaves it running.
            if (float.IsNegativeInfinity(normalizedTime))
            {
                if (l.state == s && !l.fading) return;
                normalizedTime = 0f;
            }
            // GetCurrentAnimatorStateInfo sees the new state straight away. Unity applies Play
            // only on the animator's next update, so until then it still reports the previous
            // state.
            l.state = s;
            l.time = normalizedTime;
            l.fading = false;
        }

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f, float normalizedTransitionTime = 0f)
            => CrossFadeInFixedTime(Hash(stateName), fixedTransitionDuration, layer, fixedTimeOffset, normalizedTransitionTime);

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f, float normalizedTransitionTime = 0f)
        {
            if (controller == null) return;
            var l = layers[Valid(layer) ? layer : 0];
            int s = ShortOf(stateHashName);
            playedStates.Add(s);
            if (fixedTransitionDuration <= 0f)
            {
                l.state = s;
                l.time = fixedTimeOffset / LengthOf(s);
                l.fading = false;
                return;
            }
            // The crossfade shows in IsInTransition and GetNextAnimatorStateInfo at once. Unity
            // starts it on the animator's next update.
            l.nextState = s;
            l.nextTime = fixedTimeOffset / LengthOf(s);
            l.fading = true;
            l.fadeElapsed = normalizedTransitionTime * fixedTransitionDuration;
            l.fadeDuration = fixedTransitionDuration;
        }

        AnimatorStateInfo Info(int state, float time)
        {
            float len = LengthOf(state);
            var clip = controller != null ? controller.ClipFor(state) : null;
            string shortName = names.TryGetValue(state, out var n) ? n : "";
            return new AnimatorStateInfo
            {
                shortHash = state,
                full = shortName.Length > 0 ? StringToHash("Base Layer." + shortName) : state,
                time = time,
                len = len / Mathf.Max(1e-5f, Mathf.Abs(speed)),
                spd = 1f,
                mult = 1f,
                looping = clip == null || clip.isLooping,
            };
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (controller == null || !Valid(layerIndex)) return default;
            var l = layers[layerIndex];
            return Info(l.state, l.time);
        }

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex)
        {
            if (controller == null || !Valid(layerIndex) || !layers[layerIndex].fading) return default;
            var l = layers[layerIndex];
            return Info(l.nextState, l.nextTime);
        }

        public bool IsInTransition(int layerIndex) => controller != null && Valid(layerIndex) && layers[layerIndex].fading;

        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layerIndex)
        {
            if (!IsInTransition(layerIndex)) return default;
            var l = layers[layerIndex];
            return new AnimatorTransitionInfo { time = l.fadeElapsed / l.fadeDuration, dur = l.fadeDuration };
        }

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            if (controller == null || !Valid(layerIndex)) return new AnimatorClipInfo[0];
            var c = controller.ClipFor(layers[layerIndex].state);
            return c != null ? new[] { new AnimatorClipInfo { c = c, w = 1f } } : new AnimatorClipInfo[0];
        }

        // Finds the bone among the children by its humanoid name; only humanoid rigs map bones.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman) return null;
            string want = humanBoneId.ToString();
            // Unity takes the bone from the avatar's human mapping, whatever the transform is
            // called. Here transforms are matched by name: first an exact case-insensitive match,
            // then a name ending with the bone name, so "Rig:LeftHand" is found for LeftHand when
            // no transform is named exactly "LeftHand".
            foreach (var t in GetComponentsInChildren<Transform>(true))
            {
                if (string.Equals(t.name, want, StringComparison.OrdinalIgnoreCase)) return t;
            }
            foreach (var t in GetComponentsInChildren<Transform>(true))
            {
                if (t.name.EndsWith(want, StringComparison.OrdinalIgnoreCase)) return t;
            }
            return null;
        }

        public void Rebind()
        {
            layers.Clear();
            layers.Add(new Layer());
            floats.Clear();
            ints.Clear();
            bools.Clear();
            // The default state is the controller's first clip.
            if (controller != null && controller.animationClips.Length > 0 && controller.animationClips[0] != null)
            {
                layers[0].state = Hash(controller.animationClips[0].name);
            }
        }

        public void Update(float deltaTime) => Advance(deltaTime);

        // Normalized time grows by the elapsed share of the state's length; crossfades finish into their target.
        internal void Advance(float dt)
        {
            if (controller == null) return;
            if (updateMode == AnimatorUpdateMode.UnscaledTime && dt > 0f) dt = Time.unscaledDeltaTime;
            float step = dt * speed;
            foreach (var l in layers)
            {
                l.time += step / LengthOf(l.state);
                if (!l.fading) continue;
                l.nextTime += step / LengthOf(l.nextState);
                l.fadeElapsed += dt;
                if (l.fadeElapsed >= l.fadeDuration)
                {
                    l.state = l.nextState;
                    l.time = l.nextTime;
                    l.fading = false;
                }
            }
        }
    }
}
