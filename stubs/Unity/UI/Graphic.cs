// Stand-in for UnityEngine.UI's Graphic, MaskableGraphic, VertexHelper, UIVertex and mesh effects (Unity UI package): meshes really built by OnPopulateMesh.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0;
    }
}

namespace UnityEngine.UI
{
    public interface IMeshModifier
    {
        void ModifyMesh(VertexHelper verts);
    }

    public partial class VertexHelper : System.IDisposable
    {
        readonly List<Vector3> m_Positions = new List<Vector3>();
        readonly List<Color32> m_Colors = new List<Color32>();
        readonly List<Vector4> m_Uv0 = new List<Vector4>();
        readonly List<Vector3> m_Normals = new List<Vector3>();
        readonly List<Vector4> m_Tangents = new List<Vector4>();
        readonly List<int> m_Indices = new List<int>();

        public VertexHelper() { }

        public int currentVertCount { get { return m_Positions.Count; } }

        public void Clear()
        {
            m_Positions.Clear(); m_Colors.Clear(); m_Uv0.Clear(); m_Normals.Clear(); m_Tangents.Clear(); m_Indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            m_Positions.Add(position); m_Colors.Add(color); m_Uv0.Add(uv0);
            m_Normals.Add(Vector3.back); m_Tangents.Add(new Vector4(1f, 0f, 0f, -1f));
        }

        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) { AddVert(position, color, new Vector4(uv0.x, uv0.y, 0f, 0f)); }

        public void AddVert(UIVertex v)
        {
            m_Positions.Add(v.position); m_Colors.Add(v.color); m_Uv0.Add(v.uv0); m_Normals.Add(v.normal); m_Tangents.Add(v.tangent);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            m_Indices.Add(idx0); m_Indices.Add(idx1); m_Indices.Add(idx2);
        }

        public void PopulateUIVertex(ref UIVertex vertex, int i)
        {
            vertex.position = m_Positions[i]; vertex.color = m_Colors[i]; vertex.uv0 = m_Uv0[i]; vertex.normal = m_Normals[i]; vertex.tangent = m_Tangents[i];
        }

        // One vertex per triangle corner, as Unity hands the stream to mesh effects.
        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            foreach (int i in m_Indices)
            {
                var v = new UIVertex();
                PopulateUIVertex(ref v, i);
                stream.Add(v);
            }
        }

        public void AddUIVertexTriangleStream(List<UIVertex> verts)
        {
            for (int i = 0; i + 2 < verts.Count; i += 3)
            {
                int start = currentVertCount;
                AddVert(verts[i]); AddVert(verts[i + 1]); AddVert(verts[i + 2]);
                AddTriangle(start, start + 1, start + 2);
            }
        }

        public void FillMesh(Mesh mesh)
        {
            // No vertex limit is checked here, while Unity's FillMesh throws an ArgumentException
            // once the helper holds 65000 or more vertices.
            mesh.Clear();
            var uv = new Vector2[m_Uv0.Count];
            for (int i = 0; i < uv.Length; i++) uv[i] = new Vector2(m_Uv0[i].x, m_Uv0[i].y);
            var colors = new Color[m_Colors.Count];
            for (int i = 0; i < colors.Length; i++) colors[i] = m_Colors[i];
            mesh.vertices = m_Positions.ToArray();
            mesh.colors = colors;
            mesh.uv = uv;
            // Tangents and any UV channel past the first never reach the mesh in this stub,
            // whereas Unity's FillMesh writes tangents and all four UV channels.
            mesh.normals = m_Normals.ToArray();
            mesh.triangles = m_Indices.ToArray();
            mesh.RecalculateBounds();
        }

        public void Dispose() { Clear(); }
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract partial class Graphic : EventSystems.UIBehaviour
    {
        static Material s_DefaultMaterial;
        static readonly VertexHelper s_VertexHelper = new VertexHelper();
        [SerializeField] protected Color m_Color = Color.white;
        [SerializeField] protected Material m_Material;
        bool m_RaycastTarget = true;
        bool m_VertsDirty = true;
        bool m_MaterialDirty = true;
        Mesh m_Mesh;

        protected Graphic() { CanvasDriver.Hook(); }

        public static Material defaultGraphicMaterial
        {
            get
            {
                if (s_DefaultMaterial == null) s_DefaultMaterial = new Material(Shader.Find("UI/Default"));
                return s_DefaultMaterial;
            }
        }

        public virtual Color color
        {
            get { return m_Color; }
            set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); }
        }

        public virtual Material defaultMaterial { get { return defaultGraphicMaterial; } }

        public virtual Material material
        {
            get { return m_Material != null ? m_Material : defaultMaterial; }
            set { if (m_Material == value) return; m_Material = value; SetMaterialDirty(); }
        }

        // What the canvas samples: white unless a subclass names a texture.
        public virtual Texture mainTexture { get { return Texture2D.whiteTexture; } }

        public virtual bool raycastTarget { get { return m_RaycastTarget; } set { m_RaycastTarget = value; } }

        public RectTransform rectTransform { get { return transform as RectTransform; } }

        // The nearest enabled canvas at or above this object draws it.
        public Canvas canvas
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c && c.enabled) return c;
                }
                return null;
            }
        }

        public CanvasRenderer canvasRenderer
        {
            get
            {
                var r = GetComponent<CanvasRenderer>();
                return r ? r : gameObject.AddComponent<CanvasRenderer>();
            }
        }

        public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
        /// <summary>
        /// This stub does nothing here, while Unity's Graphic marks the RectTransform for a layout
        /// rebuild.
        /// </summary>
        public virtual void SetLayoutDirty() { }
        /// <summary>
        /// Here this only raises the flag that Rebuild reads, while Unity also registers the
        /// graphic with CanvasUpdateRegistry so that the next canvas update rebuilds it.
        /// </summary>
        public virtual void SetVerticesDirty() { m_VertsDirty = true; }
        public virtual void SetMaterialDirty() { m_MaterialDirty = true; }

        // Run by the canvas update for dirty graphics: the mesh is generated, passed through the effects and handed to the renderer.
        public virtual void Rebuild(CanvasUpdate update)
        {
            if (update != CanvasUpdate.PreRender) return;
            if (m_VertsDirty) { UpdateGeometry(); m_VertsDirty = false; }
            // The material step only resets the renderer colour to white in this stub, while
            // Unity's UpdateMaterial hands the renderer the material for rendering and
            // mainTexture.
            if (m_MaterialDirty) { canvasRenderer.SetColor(Color.white); m_MaterialDirty = false; }
        }

        protected virtual void UpdateGeometry()
        {
            var vh = s_VertexHelper;
            vh.Clear();
            if (rectTransform != null && rectTransform.rect.width >= 0f && rectTransform.rect.height >= 0f) OnPopulateMesh(vh);
            foreach (var modifier in GetComponents<IMeshModifier>())
            {
                if (modifier is Behaviour b && !b.isActiveAndEnabled) continue;
                modifier.ModifyMesh(vh);
            }
            if (m_Mesh == null) m_Mesh = new Mesh();
            vh.FillMesh(m_Mesh);
            canvasRenderer.SetMesh(m_Mesh);
        }

        // The plain graphic is its rect filled with its colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            vh.Clear();
            Quad(vh, r, color, new Vector4(0f, 0f, 1f, 1f));
        }

        internal static void Quad(VertexHelper vh, Rect r, Color32 c, Vector4 uv)
        {
            int start = vh.currentVertCount;
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(uv.x, uv.y));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(uv.x, uv.w));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(uv.z, uv.w));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(uv.z, uv.y));
            vh.AddTriangle(start, start + 1, start + 2);
            vh.AddTriangle(start + 2, start + 3, start);
        }

        /// <summary>
        /// The rect is returned unrounded even on a pixel-perfect canvas, while Unity snaps it to
        /// whole pixels there.
        /// </summary>
        public Rect GetPixelAdjustedRect() { return rectTransform ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f); }
    }

    public abstract partial class MaskableGraphic : Graphic
    {
    }

    public abstract partial class BaseMeshEffect : EventSystems.UIBehaviour, IMeshModifier
    {
        public Graphic graphic { get { return GetComponent<Graphic>(); } }
        public abstract void ModifyMesh(VertexHelper vh);
        protected void Dirty() { var g = graphic; if (g) g.SetVerticesDirty(); }
        void OnEnable() { Dirty(); }
        void OnDisable() { Dirty(); }
    }

    public partial class Shadow : BaseMeshEffect
    {
        Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        Vector2 m_EffectDistance = new Vector2(1f, -1f);
        bool m_UseGraphicAlpha = true;
        public Color effectColor { get { return m_EffectColor; } set { m_EffectColor = value; Dirty(); } }
        /// <summary>
        /// Any distance is accepted in this stub, while Unity's setter clamps each component to a
        /// fixed maximum and skips Dirty when the value does not change.
        /// </summary>
        public Vector2 effectDistance { get { return m_EffectDistance; } set { m_EffectDistance = value; Dirty(); } }
        public bool useGraphicAlpha { get { return m_UseGraphicAlpha; } set { m_UseGraphicAlpha = value; Dirty(); } }

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!isActiveAndEnabled) return;
            var stream = new List<UIVertex>();
            vh.GetUIVertexStream(stream);
            var output = new List<UIVertex>();
            Offsets(stream, output);
            output.AddRange(stream);
            vh.Clear();
            vh.AddUIVertexTriangleStream(output);
        }

        protected virtual void Offsets(List<UIVertex> source, List<UIVertex> output) { Copy(source, output, effectDistance.x, effectDistance.y); }

        // A copy of the mesh, moved and tinted, drawn underneath the original.
        protected void Copy(List<UIVertex> source, List<UIVertex> output, float x, float y)
        {
            foreach (var v in source)
            {
                var c = v;
                c.position = new Vector3(v.position.x + x, v.position.y + y, v.position.z);
                Color32 tint = effectColor;
                if (useGraphicAlpha) tint.a = (byte)(tint.a * v.color.a / 255);
                c.color = tint;
                output.Add(c);
            }
        }
    }

    public partial class Outline : Shadow
    {
        protected override void Offsets(List<UIVertex> source, List<UIVertex> output)
        {
            Vector2 d = effectDistance;
            Copy(source, output, d.x, d.y); Copy(source, output, d.x, -d.y);
            Copy(source, output, -d.x, d.y); Copy(source, output, -d.x, -d.y);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class Mask : EventSystems.UIBehaviour
    {
        /// <summary>
        /// Neither mask here clips or hides anything; only HostScreen's Clipped test reads them,
        /// whereas Unity's Mask and RectMask2D keep children from drawing outside their rect.
        /// </summary>
        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class RectMask2D : EventSystems.UIBehaviour
    {
        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }
}
