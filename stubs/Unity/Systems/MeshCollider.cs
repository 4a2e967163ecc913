// Stand-in for UnityEngine.MeshCollider (Unity engine): convex ones act as the mesh's bounds box, others test the mesh's own triangles, written from src's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Mesh
    {
        // Read by the mesh collider without copying; the arrays are only ever replaced, never changed in place.
        internal Vector3[] PhysicsVertices { get { return verts; } }
        internal int[][] PhysicsIndices { get { return subMeshes; } }
        internal MeshTopology[] PhysicsTopologies { get { return topologies; } }
    }

    public partial class MeshCollider : Collider
    {
        private Mesh m_SharedMesh;
        private bool m_Convex;

        public Mesh sharedMesh { get { return m_SharedMesh; } set { m_SharedMesh = value; } }
        public bool convex { get { return m_Convex; } set { m_Convex = value; } }

        // The world-space triangles, rebuilt when the mesh's arrays or the transform change.
        [NonSerialized] private TriangleSet m_Tris;

        /// <summary>
        /// Only a non-convex mesh with at least one triangle uses its triangles. Here a convex mesh
        /// is always the mesh's bounds box, turned and scaled with the transform, while Unity
        /// builds a convex hull of the mesh.
        /// </summary>
        private bool UseTriangles
        {
            get { return !m_Convex && m_SharedMesh != null && Tris() != null; }
        }

        private void BoxOf(out Vector3 c, out Quaternion rot, out Vector3 half)
        {
            Transform t = transform;
            Bounds b = m_SharedMesh != null ? m_SharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
            c = t.TransformPoint(b.center);
            rot = t.rotation;
            half = QueryShape.Abs(Vector3.Scale(b.extents, t.lossyScale));
        }

        private TriangleSet Tris()
        {
            Vector3[] v = m_SharedMesh.PhysicsVertices;
            int[][] idx = m_SharedMesh.PhysicsIndices;
            Matrix4x4 m = transform.localToWorldMatrix;
            if (m_Tris != null && m_Tris.Verts == v && m_Tris.Indices == idx && m_Tris.Matrix == m) return m_Tris.Count > 0 ? m_Tris : null;
            m_Tris = new TriangleSet(v, idx, m_SharedMesh.PhysicsTopologies, m);
            return m_Tris.Count > 0 ? m_Tris : null;
        }

        internal override Bounds WorldBounds()
        {
            if (m_SharedMesh == null) return new Bounds(transform.position, Vector3.zero);
            if (UseTriangles) return m_Tris.Box;
            BoxOf(out Vector3 c, out Quaternion rot, out Vector3 half);
            return PhysicsMath.BoxBounds(c, rot, half);
        }

        // Against other colliders the mesh counts as its bounds box.
        internal override bool AsQuery(out QueryShape q)
        {
            // Unity tests other colliders against a concave mesh's own triangles, but this stub
            // hands them the bounds box even when the mesh is not convex.
            q = default(QueryShape);
            if (m_SharedMesh == null) return false;
            BoxOf(out Vector3 c, out Quaternion rot, out Vector3 half);
            q = QueryShape.MakeBox(c, half, rot);
            return true;
        }

        internal override bool RayShape(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            t = 0f;
            n = Vector3.zero;
            if (m_SharedMesh == null) return false;
            if (!UseTriangles)
            {
                BoxOf(out Vector3 c, out Quaternion rot, out Vector3 half);
                return PhysicsMath.RayBox(o, d, max, c, rot, half, out t, out n);
            }
            TriangleSet ts = m_Tris;
            if (!Physics.SegmentHitsBox(o, d, max, ts.Box, out float enter, out float leave)) return false;
            Vector3 from = o + d * enter, to = o + d * Math.Min(leave, max);
            Bounds region = new Bounds(from, Vector3.zero);
            region.Encapsulate(to);
            bool hit = false;
            t = float.MaxValue;
            foreach (int i in ts.Query(region))
            {
                if (PhysicsMath.RayTriangle(o, d, max, ts.V[3 * i], ts.V[3 * i + 1], ts.V[3 * i + 2], out float ti, out Vector3 ni) && ti < t)
                {
                    t = ti;
                    n = ni;
                    hit = true;
                }
            }
            return hit;
        }

        internal override Vector3 ClosestShape(Vector3 p, out bool inside)
        {
            inside = false;
            if (m_SharedMesh == null) return transform.position;
            if (!UseTriangles)
            {
                BoxOf(out Vector3 c, out Quaternion rot, out Vector3 half);
                return PhysicsMath.ClosestOnBox(p, c, rot, half, out inside);
            }
            TriangleSet ts = m_Tris;
            Vector3 best = p;
            float bestD = float.MaxValue;
            for (int i = 0; i < ts.Count; i++)
            {
                Vector3 q = PhysicsMath.ClosestOnTriangle(p, ts.V[3 * i], ts.V[3 * i + 1], ts.V[3 * i + 2]);
                float dd = (q - p).sqrMagnitude;
                if (dd < bestD) { bestD = dd; best = q; }
            }
            return best;
        }

        internal override Vector3 Exit(Vector3 p, out float depth)
        {
            BoxOf(out Vector3 c, out Quaternion rot, out Vector3 half);
            return PhysicsMath.BoxExit(p, c, rot, half, out depth);
        }

        internal override float BoxSeparation(Vector3 bc, Quaternion brot, Vector3 bhalf)
        {
            if (m_SharedMesh == null) return float.MaxValue;
            if (!UseTriangles)
            {
                BoxOf(out Vector3 c, out Quaternion rot, out Vector3 half);
                return PhysicsMath.BoxBoxSeparation(c, rot, half, bc, brot, bhalf);
            }
            TriangleSet ts = m_Tris;
            float best = float.MaxValue;
            Bounds region = PhysicsMath.BoxBounds(bc, brot, bhalf);
            region.Expand(2f);
            foreach (int i in ts.Query(region))
            {
                best = Math.Min(best, PhysicsMath.BoxTriangleSeparation(bc, brot, bhalf, ts.V[3 * i], ts.V[3 * i + 1], ts.V[3 * i + 2]));
            }
            // Triangles the grid left out lie at least 1 beyond the box.
            return Math.Min(best, 1f);
        }

        internal override float Distance(in QueryShape q, out Vector3 onShape, out Vector3 onQuery)
        {
            if (q.Kind == QueryShape.Box || !UseTriangles) return base.Distance(q, out onShape, out onQuery);
            TriangleSet ts = m_Tris;
            onShape = onQuery = q.A;
            float best = float.MaxValue;
            Bounds region = q.WorldBounds();
            // Triangles beyond this margin are not nearer than what the sweep steps by anyway.
            region.Expand(4f);
            foreach (int i in ts.Query(region))
            {
                Vector3 a = ts.V[3 * i], b = ts.V[3 * i + 1], c = ts.V[3 * i + 2];
                float d = PhysicsMath.SegmentDistance(p => PhysicsMath.ClosestOnTriangle(p, a, b, c), q.A, q.B, out Vector3 oq, out Vector3 os);
                if (d < best) { best = d; onShape = os; onQuery = oq; }
            }
            // Triangles the grid left out lie at least 2 beyond the query's box, so the gap is never more than that.
            return Math.Min(best == float.MaxValue ? float.MaxValue : best - q.R, 2f);
        }

        internal override bool Penetration(in QueryShape q, out Vector3 normal, out float depth, out Vector3 contact)
        {
            if (!UseTriangles) return base.Penetration(q, out normal, out depth, out contact);
            TriangleSet ts = m_Tris;
            normal = Vector3.zero;
            contact = q.A;
            depth = 0f;
            Bounds region = q.WorldBounds();
            foreach (int i in ts.Query(region))
            {
                Vector3 a = ts.V[3 * i], b = ts.V[3 * i + 1], c = ts.V[3 * i + 2];
                float d = PhysicsMath.SegmentDistance(p => PhysicsMath.ClosestOnTriangle(p, a, b, c), q.A, q.B, out Vector3 core, out Vector3 on);
                if (d >= q.R) continue;
                Vector3 fn = ts.N[i];
                float side = Vector3.Dot(core - a, fn);
                Vector3 n;
                float dep;
                // A core that has sunk behind a face, within it, leaves through the face's front, not back out of its back.
                if (side < 0f && (core - fn * side - on).sqrMagnitude < 1e-6f) { n = fn; dep = q.R - side; }
                else if (d > 1e-5f) { n = (core - on) / d; dep = q.R - d; }
                else { n = fn; dep = q.R; }
                if (dep > depth) { depth = dep; normal = n; contact = on; }
            }
            return depth > 0f;
        }

        // World triangles with a coarse grid over x and z, so a query looks only at the triangles near it.
        private sealed class TriangleSet
        {
            public readonly Vector3[] Verts;
            public readonly int[][] Indices;
            public readonly Matrix4x4 Matrix;
            public readonly Vector3[] V;
            public readonly Vector3[] N;
            public readonly int Count;
            public readonly Bounds Box;
            private readonly Vector3[] m_Min, m_Max;
            private readonly int m_Nx, m_Nz;
            private readonly List<int>[] m_Cells;
            private readonly int[] m_Stamp;
            private int m_Now;
            private readonly List<int> m_Found = new List<int>();

            public TriangleSet(Vector3[] verts, int[][] indices, MeshTopology[] topologies, Matrix4x4 m)
            {
                Verts = verts;
                Indices = indices;
                Matrix = m;
                var world = new List<Vector3>();
                for (int s = 0; s < indices.Length; s++)
                {
                    if (topologies[s] != MeshTopology.Triangles) continue;
                    int[] tri = indices[s];
                    for (int i = 0; i + 2 < tri.Length; i += 3)
                    {
                        world.Add(m.MultiplyPoint3x4(verts[tri[i]]));
                        world.Add(m.MultiplyPoint3x4(verts[tri[i + 1]]));
                        world.Add(m.MultiplyPoint3x4(verts[tri[i + 2]]));
                    }
                }
                V = world.ToArray();
                Count = V.Length / 3;
                N = new Vector3[Count];
                m_Stamp = new int[Count];
                m_Min = new Vector3[Count];
                m_Max = new Vector3[Count];
                if (Count == 0) return;
                Bounds box = new Bounds(V[0], Vector3.zero);
                for (int i = 0; i < V.Length; i++) box.Encapsulate(V[i]);
                Box = box;
                for (int i = 0; i < Count; i++) N[i] = Vector3.Cross(V[3 * i + 1] - V[3 * i], V[3 * i + 2] - V[3 * i]).normalized;
                int n = Mathf.Clamp((int)Math.Sqrt(Count / 4.0), 1, 64);
                m_Nx = m_Nz = n;
                m_Cells = new List<int>[n * n];
                for (int i = 0; i < Count; i++)
                {
                    Bounds tb = new Bounds(V[3 * i], Vector3.zero);
                    tb.Encapsulate(V[3 * i + 1]);
                    tb.Encapsulate(V[3 * i + 2]);
                    m_Min[i] = tb.min;
                    m_Max[i] = tb.max;
                    Cells(tb, out int x0, out int z0, out int x1, out int z1);
                    for (int z = z0; z <= z1; z++)
                    {
                        for (int x = x0; x <= x1; x++)
                        {
                            int k = z * m_Nx + x;
                            (m_Cells[k] ?? (m_Cells[k] = new List<int>())).Add(i);
                        }
                    }
                }
            }

            private void Cells(Bounds b, out int x0, out int z0, out int x1, out int z1)
            {
                Vector3 min = Box.min, size = Box.size;
                float fx = size.x > 1e-6f ? m_Nx / size.x : 0f, fz = size.z > 1e-6f ? m_Nz / size.z : 0f;
                x0 = Mathf.Clamp((int)Math.Floor((b.min.x - min.x) * fx), 0, m_Nx - 1);
                x1 = Mathf.Clamp((int)Math.Floor((b.max.x - min.x) * fx), 0, m_Nx - 1);
                z0 = Mathf.Clamp((int)Math.Floor((b.min.z - min.z) * fz), 0, m_Nz - 1);
                z1 = Mathf.Clamp((int)Math.Floor((b.max.z - min.z) * fz), 0, m_Nz - 1);
            }

            // Triangles whose own boxes meet the region, found through the cells under its x/z footprint (each once).
            public List<int> Query(Bounds region)
            {
                Vector3 rmin = region.min, rmax = region.max;
                m_Found.Clear();
                if (Count == 0 || !region.Intersects(Box)) return new List<int>();
                Cells(region, out int x0, out int z0, out int x1, out int z1);
                m_Now++;
                for (int z = z0; z <= z1; z++)
                {
                    for (int x = x0; x <= x1; x++)
                    {
                        List<int> cell = m_Cells[z * m_Nx + x];
                        if (cell == null) continue;
                        foreach (int i in cell)
                        {
                            if (m_Stamp[i] == m_Now) continue;
                            m_Stamp[i] = m_Now;
                            Vector3 a = m_Min[i], b = m_Max[i];
                            if (a.x > rmax.x || b.x < rmin.x || a.y > rmax.y || b.y < rmin.y || a.z > rmax.z || b.z < rmin.z) continue;
                            m_Found.Add(i);
                        }
                    }
                }
                return new List<int>(m_Found);
            }
        }
    }
}
