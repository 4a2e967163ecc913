// Stand-in for UnityEngine.Material, MaterialPropertyBlock and Shader (Unity engine): properties by name and id kept as data.
using System.Collections.Generic;

namespace UnityEngine
{
    // Values of shader properties, by property id. Shared by materials, property blocks and the globals.
    internal sealed class PropertyStore
    {
        internal object owner;
        internal readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        internal readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        internal readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        internal readonly Dictionary<int, Vector4[]> arrays = new Dictionary<int, Vector4[]>();
        internal readonly Dictionary<int, Matrix4x4> matrices = new Dictionary<int, Matrix4x4>();
        internal readonly HashSet<string> keywords = new HashSet<string>();
        internal readonly Dictionary<string, string> tags = new Dictionary<string, string>();

        internal PropertyStore(object owner)
        {
            this.owner = owner;
        }

        internal PropertyStore Copy(object newOwner)
        {
            var s = new PropertyStore(newOwner);
            foreach (var kv in floats) s.floats[kv.Key] = kv.Value;
            foreach (var kv in vectors) s.vectors[kv.Key] = kv.Value;
            foreach (var kv in textures) s.textures[kv.Key] = kv.Value;
            foreach (var kv in arrays) s.arrays[kv.Key] = (Vector4[])kv.Value.Clone();
            foreach (var kv in matrices) s.matrices[kv.Key] = kv.Value;
            foreach (var k in keywords) s.keywords.Add(k);
            foreach (var kv in tags) s.tags[kv.Key] = kv.Value;
            return s;
        }

        internal bool Has(int id) =>
            floats.ContainsKey(id) || vectors.ContainsKey(id) || textures.ContainsKey(id) || arrays.ContainsKey(id) || matrices.ContainsKey(id);

        internal static Vector4 ToVector(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        internal static Color ToColor(Vector4 v) => new Color(v.x, v.y, v.z, v.w);
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal static readonly PropertyStore globals = new PropertyStore(null);

        // Properties that materials of this shader have been given; a placeholder shader learns them from use.
        internal readonly HashSet<int> declared = new HashSet<int>();

        public Shader() { }

        /// <summary>
        /// Always true here; Unity gives false when the shader cannot run on the current hardware.
        /// </summary>
        public bool isSupported => true;
        /// <summary>
        /// Fixed at 2000 for every shader here, while Unity takes the queue from the shader's own
        /// Queue tag.
        /// </summary>
        public int renderQueue => 2000;

        // Ids are handed out in order of first use and never change for a name, like Unity's.
        public static int PropertyToID(string name)
        {
            if (name == null) name = "";
            if (!ids.TryGetValue(name, out int id))
            {
                id = idNames.Count + 1;
                ids[name] = id;
                idNames.Add(name);
            }
            return id;
        }

        // No compiled shaders exist here: every name finds one placeholder shader of that name.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!found.TryGetValue(name, out var s) || s == null)
            {
                // Unity returns null when no shader of that name exists.
                s = new Shader { name = name };
                found[name] = s;
            }
            return s;
        }

        public static void SetGlobalFloat(string name, float value) => globals.floats[PropertyToID(name)] = value;
        public static void SetGlobalVector(string name, Vector4 value) => globals.vectors[PropertyToID(name)] = value;
        public static void SetGlobalColor(string name, Color value) => globals.vectors[PropertyToID(name)] = PropertyStore.ToVector(value);
        public static void SetGlobalTexture(string name, Texture value) => globals.textures[PropertyToID(name)] = value;
        public static void SetGlobalTexture(int nameID, Texture value) => globals.textures[nameID] = value;
        public static Texture GetGlobalTexture(string name) => globals.textures.TryGetValue(PropertyToID(name), out var v) ? v : null;
    }

    public partial class Material : Object
    {
        Shader shaderRef;
        PropertyStore store;
        int queue = -1;
        public bool enableInstancing;

        // For engine-side copies (Instantiate) that create the object before copying its fields.
        Material() { }

        public Material(Shader shader)
        {
            shaderRef = shader;
            store = new PropertyStore(this);
            name = "";
        }

        public Material(Material source)
        {
            shaderRef = source.shaderRef;
            store = source.Store.Copy(this);
            queue = source.queue;
            enableInstancing = source.enableInstancing;
            name = source.name;
        }

        // A copied Material (Instantiate copies fields) starts sharing the store; the first touch gives it its own.
        PropertyStore Store
        {
            get
            {
                if (store == null) store = new PropertyStore(this);
                else if (!ReferenceEquals(store.owner, this)) store = store.Copy(this);
                return store;
            }
        }

        public Shader shader
        {
            get { return shaderRef; }
            set { shaderRef = value; }
        }

        public int renderQueue
        {
            get { return queue >= 0 ? queue : (shaderRef != null ? shaderRef.renderQueue : 2000); }
            set { queue = value; }
        }

        // URP shaders name their main colour and texture _BaseColor/_BaseMap; the built-in ones _Color/_MainTex.
        bool Universal => (shaderRef != null && shaderRef.name.StartsWith("Universal Render Pipeline")) || Store.Has(Shader.PropertyToID("_BaseColor"));

        public Color color
        {
            get { return GetColor(Universal ? "_BaseColor" : "_Color"); }
            set { SetColor(Universal ? "_BaseColor" : "_Color", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture(Universal ? "_BaseMap" : "_MainTex"); }
            set { SetTexture(Universal ? "_BaseMap" : "_MainTex", value); }
        }

        void Declare(int id)
        {
            if (shaderRef != null) shaderRef.declared.Add(id);
        }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// A property that Unity's shader would declare, but that no material of this shader has
        /// set yet, reports false here.
        /// </summary>
        public bool HasProperty(int nameID) => Store.Has(nameID) || (shaderRef != null && shaderRef.declared.Contains(nameID));

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) { Store.floats[nameID] = value; Declare(nameID); }
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        /// <summary>
        /// An unset float gives 0 here; Unity gives the default value the shader declares for it.
        /// </summary>
        public float GetFloat(int nameID) => Store.floats.TryGetValue(nameID, out var v) ? v : 0f;

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) { Store.vectors[nameID] = value; Declare(nameID); }
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        /// <summary>
        /// An unset vector or colour gives all zeros here rather than the shader's declared
        /// default, as Unity would.
        /// </summary>
        public Vector4 GetVector(int nameID) => Store.vectors.TryGetValue(nameID, out var v) ? v : default;
        public void SetColor(string name, Color value) => SetVector(name, PropertyStore.ToVector(value));
        public void SetColor(int nameID, Color value) => SetVector(nameID, PropertyStore.ToVector(value));
        public Color GetColor(string name) => PropertyStore.ToColor(GetVector(name));

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) { Store.textures[nameID] = value; Declare(nameID); }
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Store.textures.TryGetValue(nameID, out var v) ? v : null;

        public void SetVectorArray(string name, Vector4[] values) => SetVectorArray(Shader.PropertyToID(name), values);
        /// <summary>
        /// Each set stores the array at its new length; Unity fixes the array's length at the first
        /// set and truncates later, longer arrays.
        /// </summary>
        public void SetVectorArray(int nameID, Vector4[] values) { Store.arrays[nameID] = (Vector4[])values.Clone(); Declare(nameID); }

        public void EnableKeyword(string keyword) => Store.keywords.Add(keyword);
        public void DisableKeyword(string keyword) => Store.keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => Store.keywords.Contains(keyword);

        public void SetOverrideTag(string tag, string val) => Store.tags[tag] = val;
    }

    public sealed partial class MaterialPropertyBlock
    {
        internal PropertyStore store = new PropertyStore(null);

        public void SetFloat(string name, float value) => store.floats[Shader.PropertyToID(name)] = value;
        public void SetVector(string name, Vector4 value) => store.vectors[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => store.vectors[nameID] = value;
        public Vector4 GetVector(string name) => store.vectors.TryGetValue(Shader.PropertyToID(name), out var v) ? v : default;
        public void SetColor(string name, Color value) => SetVector(name, PropertyStore.ToVector(value));
        public void SetColor(int nameID, Color value) => SetVector(nameID, PropertyStore.ToVector(value));
        public Color GetColor(string name) => PropertyStore.ToColor(GetVector(name));
        public void SetTexture(string name, Texture value) => store.textures[Shader.PropertyToID(name)] = value;
        public Texture GetTexture(string name) => store.textures.TryGetValue(Shader.PropertyToID(name), out var v) ? v : null;
        public bool HasProperty(int nameID) => store.Has(nameID);
    }
}
