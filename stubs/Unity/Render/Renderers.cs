// Stand-in for UnityEngine renderers (Unity engine): materials, bounds, shadows and line/trail data kept; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LineAlignment { View = 0, TransformZ = 1 }

    public partial class Renderer : Component
    {
        bool on = true;
        Material[] shared = new Material[0];
        bool[] instanced = new bool[0];
        MaterialPropertyBlock block;
        readonly Dictionary<int, MaterialPropertyBlock> slotBlocks = new Dictionary<int, MaterialPropertyBlock>();
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public bool forceRenderingOff;

        public bool enabled
        {
            get { return on; }
            set { on = value; }
        }

        public Material sharedMaterial
        {
            get { return shared.Length > 0 ? shared[0] : null; }
            set
            {
                if (shared.Length == 0)
                {
                    shared = new Material[1];
                    instanced = new bool[1];
                }
                else
                {
                    shared = (Material[])shared.Clone();
                    instanced = (bool[])instanced.Clone();
                }
                shared[0] = value;
                instanced[0] = false;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])shared.Clone(); }
            set
            {
                shared = value != null ? (Material[])value.Clone() : new Material[0];
                instanced = new bool[shared.Length];
            }
        }

        // The first read gives the renderer its own copy of the shared material, as Unity does.
        public Material material
        {
            get
            {
                if (shared.Length == 0) return null;
                Instance(0);
                return shared[0];
            }
            set
            {
                sharedMaterial = value;
                instanced = (bool[])instanced.Clone();
                instanced[0] = true;
            }
        }

        void Instance(int i)
        {
            if (instanced.Length != shared.Length) instanced = new bool[shared.Length];
            if (instanced[i] || shared[i] == null) return;
            var s = (Material[])shared.Clone();
            var f = (bool[])instanced.Clone();
            s[i] = new Material(shared[i]) { name = shared[i].name + " (Instance)" };
            f[i] = true;
            shared = s;
            instanced = f;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            // The renderer keeps its own copy, so later changes to the caller's block need another Set.
            block = properties == null ? null : new MaterialPropertyBlock { store = properties.store.Copy(null) };
        }

        // Blocks for single material slots are kept apart from the whole-renderer block, as in Unity.
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) slotBlocks.Remove(materialIndex);
            else slotBlocks[materialIndex] = new MaterialPropertyBlock { store = properties.store.Copy(null) };
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.store = block != null ? block.store.Copy(null) : new PropertyStore(null);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.store = slotBlocks.TryGetValue(materialIndex, out var b) ? b.store.Copy(null) : new PropertyStore(null);
        }

        // The renderer's box in its own space, or null when it draws nothing; world=true when already in world space.
        internal virtual Bounds? LocalBox(out bool world)
        {
            world = false;
            return null;
        }

        public Bounds bounds
        {
            get
            {
                var b = LocalBox(out bool world);
                if (b == null) return new Bounds(transform.position, Vector3.zero);
                return world ? b.Value : TransformBox(b.Value, transform.localToWorldMatrix);
            }
        }

        internal static Bounds TransformBox(Bounds b, Matrix4x4 m)
        {
            Vector3 c = b.center, e = b.extents;
            Vector3 min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            Vector3 max = new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
            for (int i = 0; i < 8; i++)
            {
                var corner = c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                var p = m.MultiplyPoint3x4(corner);
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public partial class MeshRenderer : Renderer
    {
        internal override Bounds? LocalBox(out bool world)
        {
            world = false;
            var f = GetComponent<MeshFilter>();
            return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : (Bounds?)null;
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];

        /// <summary>
        /// Bones play no part in this box: it is the shared mesh's own bounds in the renderer's
        /// space, whereas Unity's skinned bounds follow the renderer's localBounds, placed relative
        /// to its root bone.
        /// </summary>
        internal override Bounds? LocalBox(out bool world)
        {
            world = false;
            return sharedMesh != null ? sharedMesh.bounds : (Bounds?)null;
        }

        // Without skinning the baked pose is the bind pose: the shared mesh's data, in the renderer's space.
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        /// <summary>
        /// Only positions, normals, the first UV set, colours and submesh indices are copied, and
        /// useScale is ignored; in Unity useScale decides whether the renderer's transform scale is
        /// baked into the vertices.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            mesh.Clear();
            if (sharedMesh == null) return;
            mesh.vertices = sharedMesh.vertices;
            mesh.normals = sharedMesh.normals;
            mesh.uv = sharedMesh.uv;
            mesh.colors = sharedMesh.colors;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int i = 0; i < sharedMesh.subMeshCount; i++) mesh.SetIndices(sharedMesh.GetIndices(i), sharedMesh.GetTopology(i), i, false);
            mesh.RecalculateBounds();
        }
    }

    public partial class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public bool useWorldSpace = true;
        public bool loop;
        public AnimationCurve widthCurve = new AnimationCurve(new Keyframe(0f, 1f));
        public float widthMultiplier = 1f;
        public Gradient colorGradient = new Gradient();
        public int numCapVertices;
        public int numCornerVertices;
        public LineAlignment alignment = LineAlignment.View;

        public int positionCount
        {
            get { return points.Length; }
            set
            {
                var p = new Vector3[Math.Max(0, value)];
                Array.Copy(points, p, Math.Min(points.Length, p.Length));
                points = p;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= points.Length) throw new ArgumentOutOfRangeException(nameof(index));
            points[index] = position;
        }

        // The width at the ends is the curve's value there times the multiplier, as Unity exposes it.
        public float startWidth
        {
            get { return widthCurve.Evaluate(0f) * widthMultiplier; }
            set { SetWidths(value, endWidth); }
        }

        public float endWidth
        {
            get { return widthCurve.Evaluate(1f) * widthMultiplier; }
            set { SetWidths(startWidth, value); }
        }

        void SetWidths(float start, float end)
        {
            widthMultiplier = 1f;
            widthCurve = new AnimationCurve(new Keyframe(0f, start), new Keyframe(1f, end));
        }

        public Color startColor
        {
            get { return colorGradient.Evaluate(0f); }
            set { SetColors(value, endColor); }
        }

        public Color endColor
        {
            get { return colorGradient.Evaluate(1f); }
            set { SetColors(startColor, value); }
        }

        void SetColors(Color start, Color end)
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(start, 0f), new GradientColorKey(end, 1f) }, new[] { new GradientAlphaKey(start.a, 0f), new GradientAlphaKey(end.a, 1f) });
            colorGradient = g;
        }

        internal override Bounds? LocalBox(out bool world)
        {
            world = useWorldSpace;
            if (points.Length == 0) return null;
            Vector3 min = points[0], max = points[0];
            foreach (var p in points)
            {
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            var b = new Bounds((min + max) * 0.5f, max - min);
            b.Expand(Math.Max(startWidth, endWidth));
            return b;
        }
    }

    public partial class TrailRenderer : Renderer
    {
        // Points the trail has left behind, each with the time it was laid, oldest first.
        readonly List<(Vector3 position, float time)> points = new List<(Vector3, float)>();
        public float time = 5f;
        public float minVertexDistance = 0.1f;
        public bool emitting = true;
        public bool autodestruct;
        public AnimationCurve widthCurve = new AnimationCurve(new Keyframe(0f, 1f));
        public float widthMultiplier = 1f;
        public Gradient colorGradient = new Gradient();
        public int numCapVertices;
        public int numCornerVertices;
        public LineAlignment alignment = LineAlignment.View;

        public TrailRenderer()
        {
            RenderLoop.Track(RenderLoop.Trails, this);
        }

        public void Clear() => points.Clear();

        // Once a frame: the moving transform lays a point every minVertexDistance; points older than time fade away.
        internal void Advance()
        {
            float now = Time.time;
            points.RemoveAll(p => now - p.time > time);
            if (!enabled || !gameObject.activeInHierarchy) return;
            if (emitting)
            {
                Vector3 here = transform.position;
                if (points.Count == 0 || (here - points[points.Count - 1].position).magnitude >= minVertexDistance) points.Add((here, now));
            }
            else if (autodestruct && points.Count == 0) Object.Destroy(gameObject);
        }

        public float startWidth
        {
            get { return widthCurve.Evaluate(0f) * widthMultiplier; }
            set { widthMultiplier = 1f; widthCurve = new AnimationCurve(new Keyframe(0f, value), new Keyframe(1f, endWidth)); }
        }

        public float endWidth
        {
            get { return widthCurve.Evaluate(1f) * widthMultiplier; }
            set { float s = startWidth; widthMultiplier = 1f; widthCurve = new AnimationCurve(new Keyframe(0f, s), new Keyframe(1f, value)); }
        }

        public Color startColor
        {
            get { return colorGradient.Evaluate(0f); }
            set { colorGradient = Two(value, endColor); }
        }

        public Color endColor
        {
            get { return colorGradient.Evaluate(1f); }
            set { colorGradient = Two(startColor, value); }
        }

        static Gradient Two(Color a, Color b)
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) }, new[] { new GradientAlphaKey(a.a, 0f), new GradientAlphaKey(b.a, 1f) });
            return g;
        }

        internal override Bounds? LocalBox(out bool world)
        {
            world = true;
            if (points.Count == 0) return null;
            Vector3 min = points[0].position, max = points[0].position;
            foreach (var p in points)
            {
                min = Vector3.Min(min, p.position);
                max = Vector3.Max(max, p.position);
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }
    }
}
