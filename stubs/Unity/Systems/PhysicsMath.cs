// Stand-in for the physics engine's geometry (Unity engine): closest points, ray tests and separations the colliders share, written for src's physics queries.
using System;

namespace UnityEngine
{
    // A query volume: a sphere (A, R), a capsule (segment A-B, R) or an oriented box (A, Half, Rot).
    internal struct QueryShape
    {
        public const int Sphere = 0, Capsule = 1, Box = 2;
        public int Kind;
        public Vector3 A, B, Half;
        public float R;
        public Quaternion Rot;

        public static QueryShape MakeSphere(Vector3 c, float r) { return new QueryShape { Kind = Sphere, A = c, B = c, R = r, Rot = Quaternion.identity }; }
        public static QueryShape MakeCapsule(Vector3 a, Vector3 b, float r) { return new QueryShape { Kind = Capsule, A = a, B = b, R = r, Rot = Quaternion.identity }; }
        public static QueryShape MakeBox(Vector3 c, Vector3 half, Quaternion rot) { return new QueryShape { Kind = Box, A = c, B = c, Half = Abs(half), Rot = rot }; }

        public QueryShape Moved(Vector3 d) { QueryShape q = this; q.A += d; q.B += d; return q; }

        public Bounds WorldBounds()
        {
            if (Kind == Box) return PhysicsMath.BoxBounds(A, Rot, Half);
            Bounds b = new Bounds(A, Vector3.zero);
            b.Encapsulate(B);
            b.Expand(2f * R);
            return b;
        }

        internal static Vector3 Abs(Vector3 v) { return new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z)); }
    }

    internal static class PhysicsMath
    {
        public static Bounds BoxBounds(Vector3 c, Quaternion rot, Vector3 half)
        {
            Vector3 ax = rot * new Vector3(half.x, 0, 0), ay = rot * new Vector3(0, half.y, 0), az = rot * new Vector3(0, 0, half.z);
            Vector3 e = QueryShape.Abs(ax) + QueryShape.Abs(ay) + QueryShape.Abs(az);
            return new Bounds(c, e * 2f);
        }

        public static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b, out float t)
        {
            Vector3 ab = b - a;
            float len2 = Vector3.Dot(ab, ab);
            t = len2 > 1e-12f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2) : 0f;
            return a + ab * t;
        }

        // Point in (or on) an oriented box nearest p; p itself when p is inside.
        public static Vector3 ClosestOnBox(Vector3 p, Vector3 c, Quaternion rot, Vector3 half, out bool inside)
        {
            Vector3 l = Quaternion.Inverse(rot) * (p - c);
            Vector3 q = new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z));
            inside = q == l;
            return c + rot * q;
        }

        // For a point inside a box: the outward face normal of the nearest face and the depth to it.
        public static Vector3 BoxExit(Vector3 p, Vector3 c, Quaternion rot, Vector3 half, out float depth)
        {
            Vector3 l = Quaternion.Inverse(rot) * (p - c);
            depth = float.MaxValue;
            Vector3 n = Vector3.up;
            for (int i = 0; i < 3; i++)
            {
                float d = half[i] - Math.Abs(l[i]);
                if (d < depth)
                {
                    depth = d;
                    Vector3 axis = Vector3.zero;
                    axis[i] = l[i] >= 0 ? 1f : -1f;
                    n = axis;
                }
            }
            return rot * n;
        }

        // Real-Time Collision Detection's region test: nearest point of triangle abc to p.
        public static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && (d4 - d3) >= 0f && (d5 - d6) >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        // Slab test in the box's frame; a ray starting inside reports nothing, as Unity's does.
        public static bool RayBox(Vector3 o, Vector3 d, float max, Vector3 c, Quaternion rot, Vector3 half, out float t, out Vector3 n)
        {
            Quaternion inv = Quaternion.Inverse(rot);
            Vector3 lo = inv * (o - c), ld = inv * d;
            t = 0f;
            n = Vector3.zero;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ld[i]) < 1e-9f)
                {
                    if (lo[i] < -half[i] || lo[i] > half[i]) return false;
                    continue;
                }
                float t1 = (-half[i] - lo[i]) / ld[i], t2 = (half[i] - lo[i]) / ld[i];
                float s = -1f;
                if (t1 > t2) { float x = t1; t1 = t2; t2 = x; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f || tmin > max) return false;
            t = tmin;
            Vector3 ln = Vector3.zero;
            ln[axis] = sign;
            n = rot * ln;
            return true;
        }

        public static bool RaySphere(Vector3 o, Vector3 d, float max, Vector3 c, float r, out float t, out Vector3 n)
        {
            t = 0f;
            n = Vector3.zero;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f) return false;
            if (b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            if (t > max) return false;
            n = (o + d * t - c).normalized;
            return true;
        }

        public static bool RayCapsule(Vector3 o, Vector3 d, float max, Vector3 a, Vector3 b, float r, out float t, out Vector3 n)
        {
            t = float.MaxValue;
            n = Vector3.zero;
            ClosestOnSegment(o, a, b, out float s0);
            if ((o - (a + (b - a) * s0)).sqrMagnitude <= r * r) return false;
            bool hit = false;
            if (RaySphere(o, d, max, a, r, out float ta, out Vector3 na)) { t = ta; n = na; hit = true; }
            if (RaySphere(o, d, max, b, r, out float tb, out Vector3 nb) && tb < t) { t = tb; n = nb; hit = true; }
            // The side: the ray against the infinite cylinder, kept where it falls between the caps.
            Vector3 axis = b - a;
            float len = axis.magnitude;
            if (len > 1e-6f)
            {
                Vector3 u = axis / len;
                Vector3 m = o - a;
                Vector3 dp = d - u * Vector3.Dot(d, u), mp = m - u * Vector3.Dot(m, u);
                float qa = Vector3.Dot(dp, dp), qb = 2f * Vector3.Dot(dp, mp), qc = Vector3.Dot(mp, mp) - r * r;
                float disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float tc = (-qb - Mathf.Sqrt(disc)) / (2f * qa);
                    if (tc >= 0f && tc <= max && tc < t)
                    {
                        Vector3 p = o + d * tc;
                        float along = Vector3.Dot(p - a, u);
                        if (along >= 0f && along <= len)
                        {
                            t = tc;
                            n = (p - (a + u * along)).normalized;
                            hit = true;
                        }
                    }
                }
            }
            return hit;
        }

        // Front faces only, as Unity's mesh colliders: the face normal is Cross(b - a, c - a).
        public static bool RayTriangle(Vector3 o, Vector3 d, float max, Vector3 a, Vector3 b, Vector3 c, out float t, out Vector3 n)
        {
            t = 0f;
            Vector3 e1 = b - a, e2 = c - a;
            n = Vector3.Cross(e1, e2);
            // Back faces are always rejected here, whereas Unity's mesh raycasts also hit them
            // when Physics.queriesHitBackfaces is set.
            if (Vector3.Dot(n, d) >= 0f) return false;
            Vector3 p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (Math.Abs(det) < 1e-12f) return false;
            float inv = 1f / det;
            Vector3 s = o - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) * inv;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, q) * inv;
            if (t < 0f || t > max) return false;
            n = n.normalized;
            return true;
        }

        // Distance from a segment to a convex set is convex along the segment, so a ternary search finds its minimum.
        public static float SegmentDistance(Func<Vector3, Vector3> closest, Vector3 a, Vector3 b, out Vector3 onSegment, out Vector3 onShape)
        {
            float lo = 0f, hi = 1f;
            float len = (b - a).magnitude;
            if (len > 1e-5f)
            {
                // Down to a tenth of a millimetre along the segment.
                for (int i = 0; i < 40 && (hi - lo) * len > 1e-4f; i++)
                {
                    float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                    Vector3 p1 = Vector3.LerpUnclamped(a, b, m1), p2 = Vector3.LerpUnclamped(a, b, m2);
                    if ((closest(p1) - p1).sqrMagnitude <= (closest(p2) - p2).sqrMagnitude) hi = m2;
                    else lo = m1;
                }
            }
            onSegment = Vector3.LerpUnclamped(a, b, (lo + hi) * 0.5f);
            onShape = closest(onSegment);
            return (onShape - onSegment).magnitude;
        }

        // Largest gap between two projections over the separating axes: above zero means apart, and never more than the true distance.
        public static float Separation(Vector3[] axes, int count, Func<Vector3, Vector2> projA, Func<Vector3, Vector2> projB)
        {
            float best = float.NegativeInfinity;
            for (int i = 0; i < count; i++)
            {
                Vector3 ax = axes[i];
                float len = ax.magnitude;
                if (len < 1e-6f) continue;
                ax /= len;
                Vector2 ia = projA(ax), ib = projB(ax);
                float gap = Math.Max(ib.x - ia.y, ia.x - ib.y);
                if (gap > best) best = gap;
            }
            return best;
        }

        public static Vector2 ProjectBox(Vector3 axis, Vector3 c, Quaternion rot, Vector3 half)
        {
            float mid = Vector3.Dot(c, axis);
            float r = Math.Abs(Vector3.Dot(rot * Vector3.right, axis)) * half.x + Math.Abs(Vector3.Dot(rot * Vector3.up, axis)) * half.y + Math.Abs(Vector3.Dot(rot * Vector3.forward, axis)) * half.z;
            return new Vector2(mid - r, mid + r);
        }

        public static float BoxBoxSeparation(Vector3 c1, Quaternion r1, Vector3 h1, Vector3 c2, Quaternion r2, Vector3 h2)
        {
            Vector3[] u = { r1 * Vector3.right, r1 * Vector3.up, r1 * Vector3.forward };
            Vector3[] v = { r2 * Vector3.right, r2 * Vector3.up, r2 * Vector3.forward };
            Vector3[] axes = new Vector3[15];
            int n = 0;
            for (int i = 0; i < 3; i++) axes[n++] = u[i];
            for (int i = 0; i < 3; i++) axes[n++] = v[i];
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) axes[n++] = Vector3.Cross(u[i], v[j]);
            return Separation(axes, n, ax => ProjectBox(ax, c1, r1, h1), ax => ProjectBox(ax, c2, r2, h2));
        }

        public static float BoxTriangleSeparation(Vector3 c, Quaternion rot, Vector3 half, Vector3 a, Vector3 b, Vector3 t)
        {
            Vector3[] u = { rot * Vector3.right, rot * Vector3.up, rot * Vector3.forward };
            Vector3[] e = { b - a, t - b, a - t };
            Vector3[] axes = new Vector3[13];
            int n = 0;
            for (int i = 0; i < 3; i++) axes[n++] = u[i];
            axes[n++] = Vector3.Cross(e[0], e[1]);
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) axes[n++] = Vector3.Cross(u[i], e[j]);
            return Separation(axes, n, ax => ProjectBox(ax, c, rot, half), ax =>
            {
                float pa = Vector3.Dot(a, ax), pb = Vector3.Dot(b, ax), pc = Vector3.Dot(t, ax);
                return new Vector2(Math.Min(pa, Math.Min(pb, pc)), Math.Max(pa, Math.Max(pb, pc)));
            });
        }
    }
}
