// Stand-in for UnityEngine.Mesh and MeshFilter (Unity engine): vertex data kept; bounds and normals computed.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed partial class Mesh : Object
    {
        // Arrays are never changed in place, only replaced, so a field-by-field copy of a mesh can share them safely.
        Vector3[] verts = new Vector3[0];
        Vector3[] norms = new Vector3[0];
        Color[] cols = new Color[0];
        Vector2[][] uvs = new Vector2[8][];
        int[][] subMeshes = { new int[0] };
        MeshTopology[] topologies = { MeshTopology.Triangles };
        Matrix4x4[] poses = new Matrix4x4[0];
        Bounds box;
        /// <summary>
        /// Unity refuses more than 65535 vertices while the format is UInt16; this stub stores the
        /// format and never checks it.
        /// </summary>
        public IndexFormat indexFormat = IndexFormat.UInt16;

        public Mesh()
        {
            name = "";
        }

        public Bounds bounds { get { return box; } set { box = value; } }

        public Vector3[] vertices
        {
            get { return (Vector3[])verts.Clone(); }
            set
            {
                verts = value != null ? (Vector3[])value.Clone() : new Vector3[0];
                // Assigning fewer vertices than the triangles index is an error in Unity; the stale index data goes.
                RecalculateBounds();
            }
        }

        public Vector3[] normals { get { return (Vector3[])norms.Clone(); } set { norms = Sized(value); } }
        public Color[] colors { get { return (Color[])cols.Clone(); } set { cols = Sized(value); } }
        public Vector2[] uv { get { return GetUV(0); } set { SetChannel(0, Sized(value)); } }
        public Matrix4x4[] bindposes { get { return (Matrix4x4[])poses.Clone(); } set { poses = value != null ? (Matrix4x4[])value.Clone() : new Matrix4x4[0]; } }

        // Per-vertex channels must match the vertex count (Unity logs and ignores a mismatch).
        T[] Sized<T>(T[] value)
        {
            if (value == null || value.Length == 0) return new T[0];
            if (value.Length != verts.Length)
            {
                Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                // Unlike Unity, which logs and keeps the old data on a size mismatch, the stub
                // leaves the channel empty.
                return new T[0];
            }
            return (T[])value.Clone();
        }

        void SetChannel(int channel, Vector2[] data)
        {
            var u = (Vector2[][])uvs.Clone();
            u[channel] = data;
            uvs = u;
        }

        Vector2[] GetUV(int channel) => uvs[channel] != null ? (Vector2[])uvs[channel].Clone() : new Vector2[0];

        public int subMeshCount
        {
            get { return subMeshes.Length; }
            set
            {
                var s = new int[Math.Max(1, value)][];
                var t = new MeshTopology[s.Length];
                for (int i = 0; i < s.Length; i++)
                {
                    s[i] = i < subMeshes.Length ? subMeshes[i] : new int[0];
                    t[i] = i < topologies.Length ? topologies[i] : MeshTopology.Triangles;
                }
                subMeshes = s;
                topologies = t;
            }
        }

        // All submeshes' triangles, in order, as Unity's triangles property reports them.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int i = 0; i < subMeshes.Length; i++)
                {
                    if (topologies[i] == MeshTopology.Triangles) all.AddRange(subMeshes[i]);
                }
                return all.ToArray();
            }
            set
            {
                // Unity rejects a triangle list whose length is not a multiple of three; this stub
                // stores it as given when every index is in range.
                subMeshes = new[] { CheckIndices(value) };
                topologies = new[] { MeshTopology.Triangles };
                RecalculateBounds();
            }
        }

        int[] CheckIndices(int[] indices)
        {
            if (indices == null) return new int[0];
            foreach (int i in indices)
            {
                if (i < 0 || i >= verts.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return new int[0];
                }
            }
            return (int[])indices.Clone();
        }

        public int[] GetIndices(int submesh) => (int[])subMeshes[submesh].Clone();
        public MeshTopology GetTopology(int submesh) => topologies[submesh];

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds);
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true)
        {
            // This stub adds a submesh past the current count, where Unity logs an out-of-bounds
            // error and needs subMeshCount raised first.
            if (submesh >= subMeshes.Length) subMeshCount = submesh + 1;
            var s = (int[][])subMeshes.Clone();
            var t = (MeshTopology[])topologies.Clone();
            s[submesh] = CheckIndices(indices);
            t[submesh] = topology;
            subMeshes = s;
            topologies = t;
            if (calculateBounds) RecalculateBounds();
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void SetUVs(int channel, List<Vector2> uvList) => SetChannel(channel, Sized(uvList.ToArray()));

        public void Clear() => Clear(true);

        public void Clear(bool keepVertexLayout)
        {
            // keepVertexLayout is ignored because the stub keeps no vertex layout; Unity drops the
            // attribute layout when it is false.
            verts = new Vector3[0];
            norms = new Vector3[0];
            cols = new Color[0];
            uvs = new Vector2[8][];
            subMeshes = new[] { new int[0] };
            topologies = new[] { MeshTopology.Triangles };
            box = new Bounds();
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0)
            {
                box = new Bounds();
                return;
            }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            box = new Bounds((min + max) * 0.5f, max - min);
        }

        // Area-weighted face normals summed at each vertex, then normalised.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            for (int s = 0; s < subMeshes.Length; s++)
            {
                if (topologies[s] != MeshTopology.Triangles) continue;
                var t = subMeshes[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = verts[t[i]], b = verts[t[i + 1]], c = verts[t[i + 2]];
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    n[t[i]] += face;
                    n[t[i + 1]] += face;
                    n[t[i + 2]] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        /// <summary>
        /// The body is empty, where Unity treats the call as a hint for dynamic vertex buffers.
        /// </summary>
        public void MarkDynamic() { }
    }

    public sealed partial class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }
}
