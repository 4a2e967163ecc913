// Stand-in for Unity's built-in primitive meshes (Unity engine): the shapes GameObject.CreatePrimitive gives, at Unity's sizes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5
    }

    internal static class PrimitiveMeshes
    {
        private static readonly Dictionary<PrimitiveType, Mesh> s_Meshes = new Dictionary<PrimitiveType, Mesh>();

        // Built-in meshes are shared assets, made once.
        internal static Mesh Get(PrimitiveType type)
        {
            if (s_Meshes.TryGetValue(type, out Mesh m) && m) return m;
            Builder b = new Builder();
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (Vector3 n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                    {
                        Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                        b.Quad(n * 0.5f, Vector3.Cross(u, n) * 0.5f, u * 0.5f, n);
                    }
                    break;
                case PrimitiveType.Quad:
                    b.Quad(Vector3.zero, Vector3.right * 0.5f, Vector3.up * 0.5f, Vector3.back);
                    break;
                case PrimitiveType.Plane:
                    b.Grid(10f, 10);
                    break;
                case PrimitiveType.Sphere:
                    // Unity's built-in sphere mesh has 515 vertices, but this 24-segment, 16-ring
                    // grid has 17 rows of 25, so 425, though the 0.5 radius matches.
                    b.Round(0.5f, 0f, 24, 16);
                    break;
                case PrimitiveType.Capsule:
                    b.Round(0.5f, 0.5f, 24, 16);
                    break;
                case PrimitiveType.Cylinder:
                    b.Cylinder(0.5f, 1f, 24);
                    break;
            }
            m = b.ToMesh(type.ToString());
            s_Meshes[type] = m;
            return m;
        }

        private sealed class Builder
        {
            private readonly List<Vector3> m_V = new List<Vector3>();
            private readonly List<Vector3> m_N = new List<Vector3>();
            private readonly List<Vector2> m_UV = new List<Vector2>();
            private readonly List<int> m_T = new List<int>();

            private int Add(Vector3 p, Vector3 n, Vector2 uv)
            {
                m_V.Add(p);
                m_N.Add(n);
                m_UV.Add(uv);
                return m_V.Count - 1;
            }

            // Unity's front faces wind clockwise seen from outside; this orders each triangle so.
            private void Tri(int a, int b, int c, Vector3 outward)
            {
                Vector3 cross = Vector3.Cross(m_V[b] - m_V[a], m_V[c] - m_V[a]);
                if (Vector3.Dot(cross, outward) >= 0f) { m_T.Add(a); m_T.Add(b); m_T.Add(c); }
                else { m_T.Add(a); m_T.Add(c); m_T.Add(b); }
            }

            public void Quad(Vector3 c, Vector3 u, Vector3 v, Vector3 n)
            {
                int i0 = Add(c - u - v, n, new Vector2(0, 0));
                int i1 = Add(c + u - v, n, new Vector2(1, 0));
                int i2 = Add(c - u + v, n, new Vector2(0, 1));
                int i3 = Add(c + u + v, n, new Vector2(1, 1));
                Tri(i0, i3, i1, n);
                Tri(i3, i0, i2, n);
            }

            public void Grid(float size, int cells)
            {
                int start = m_V.Count;
                for (int z = 0; z <= cells; z++)
                {
                    for (int x = 0; x <= cells; x++)
                    {
                        float fx = (float)x / cells, fz = (float)z / cells;
                        Add(new Vector3((fx - 0.5f) * size, 0f, (fz - 0.5f) * size), Vector3.up, new Vector2(1f - fx, 1f - fz));
                    }
                }
                for (int z = 0; z < cells; z++)
                {
                    for (int x = 0; x < cells; x++)
                    {
                        int a = start + z * (cells + 1) + x;
                        int bb = a + 1, c = a + cells + 1, d = c + 1;
                        Tri(a, c, d, Vector3.up);
                        Tri(a, d, bb, Vector3.up);
                    }
                }
            }

            // A sphere of radius r whose halves sit half apart by 2*h (h = 0: a sphere; h > 0: a capsule).
            public void Round(float r, float h, int seg, int rings)
            {
                int half = rings / 2;
                List<int[]> rows = new List<int[]>();
                for (int i = 0; i <= rings; i++)
                {
                    // The equator row is doubled for a capsule, so the straight band joins the two halves.
                    int copies = h > 0f && i == half ? 2 : 1;
                    for (int k = 0; k < copies; k++)
                    {
                        float theta = Mathf.PI * i / rings;
                        float offset = (i < half || (i == half && k == 0)) ? h : -h;
                        int[] row = new int[seg + 1];
                        for (int j = 0; j <= seg; j++)
                        {
                            float phi = 2f * Mathf.PI * j / seg;
                            Vector3 dir = new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Sin(phi));
                            row[j] = Add(dir * r + Vector3.up * offset, dir, new Vector2((float)j / seg, 1f - (float)i / rings));
                        }
                        rows.Add(row);
                    }
                }
                for (int i = 0; i < rows.Count - 1; i++)
                {
                    for (int j = 0; j < seg; j++)
                    {
                        int a = rows[i][j], bb = rows[i][j + 1], c = rows[i + 1][j], d = rows[i + 1][j + 1];
                        Vector3 outward = m_N[a] + m_N[d];
                        if (i > 0) Tri(a, bb, c, outward.sqrMagnitude > 0f ? outward : m_N[c]);
                        if (i < rows.Count - 2) Tri(bb, d, c, outward.sqrMagnitude > 0f ? outward : m_N[bb]);
                    }
                }
            }

            public void Cylinder(float r, float halfHeight, int seg)
            {
                int[] top = new int[seg + 1], bottom = new int[seg + 1];
                for (int j = 0; j <= seg; j++)
                {
                    float phi = 2f * Mathf.PI * j / seg;
                    Vector3 dir = new Vector3(Mathf.Cos(phi), 0f, Mathf.Sin(phi));
                    top[j] = Add(dir * r + Vector3.up * halfHeight, dir, new Vector2((float)j / seg, 1f));
                    bottom[j] = Add(dir * r - Vector3.up * halfHeight, dir, new Vector2((float)j / seg, 0f));
                }
                for (int j = 0; j < seg; j++)
                {
                    Vector3 outward = m_N[top[j]] + m_N[top[j + 1]];
                    Tri(top[j], top[j + 1], bottom[j], outward);
                    Tri(top[j + 1], bottom[j + 1], bottom[j], outward);
                }
                foreach (float side in new[] { 1f, -1f })
                {
                    Vector3 n = Vector3.up * side;
                    int centre = Add(n * halfHeight, n, new Vector2(0.5f, 0.5f));
                    int[] ring = new int[seg + 1];
                    for (int j = 0; j <= seg; j++)
                    {
                        float phi = 2f * Mathf.PI * j / seg;
                        Vector3 dir = new Vector3(Mathf.Cos(phi), 0f, Mathf.Sin(phi));
                        ring[j] = Add(dir * r + n * halfHeight, n, new Vector2(0.5f + dir.x * 0.5f, 0.5f + dir.z * 0.5f));
                    }
                    for (int j = 0; j < seg; j++) Tri(centre, ring[j], ring[j + 1], n);
                }
            }

            public Mesh ToMesh(string name)
            {
                Mesh mesh = new Mesh();
                mesh.name = name;
                mesh.vertices = m_V.ToArray();
                mesh.normals = m_N.ToArray();
                mesh.uv = m_UV.ToArray();
                mesh.triangles = m_T.ToArray();
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}
