// Stand-in for UnityEngine.Physics (Unity engine): ray, sweep and overlap queries against the live colliders, written from src's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = -1;

        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers = true;

        // Transforms are read live by every query, so there is nothing to push.
        public static void SyncTransforms() { }

        // ---- raycasts ----

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default(RaycastHit);
            bool any = false;
            foreach (RaycastHit h in RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (!any || h.m_Distance < hitInfo.m_Distance) hitInfo = h;
                any = true;
            }
            return any;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        // ---- sweeps ----

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return First(SweepHits(QueryShape.MakeSphere(origin, radius), direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return SweepHits(QueryShape.MakeSphere(origin, radius), direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
        }

        public static RaycastHit[] BoxCastAll(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return SweepHits(QueryShape.MakeBox(center, halfExtents, orientation), direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
        }

        // ---- overlaps ----

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlaps(QueryShape.MakeSphere(position, radius), layerMask, queryTriggerInteraction).ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(Overlaps(QueryShape.MakeSphere(position, radius), layerMask, queryTriggerInteraction), results);
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlaps(QueryShape.MakeCapsule(point0, point1, radius), layerMask, queryTriggerInteraction).ToArray();
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(Overlaps(QueryShape.MakeCapsule(point0, point1, radius), layerMask, queryTriggerInteraction), results);
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlaps(QueryShape.MakeBox(center, halfExtents, orientation), layerMask, queryTriggerInteraction).ToArray();
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(Overlaps(QueryShape.MakeBox(center, halfExtents, orientation), layerMask, queryTriggerInteraction), results);
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlaps(QueryShape.MakeSphere(position, radius), layerMask, queryTriggerInteraction).Count > 0;
        }

        // ---- the work ----

        internal static RaycastHit MakeHit(Collider c, Vector3 point, Vector3 normal, float distance)
        {
            RaycastHit h = default(RaycastHit);
            h.m_Collider = c;
            h.m_Point = point;
            h.m_Normal = normal;
            h.m_Distance = distance;
            return h;
        }

        // The live colliders a query with this mask and trigger rule may see.
        internal static List<Collider> Live(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var list = new List<Collider>();
            List<Collider> all = Collider.s_All;
            int keep = 0;
            for (int i = 0; i < all.Count; i++)
            {
                Collider c = all[i];
                if (c.m_Destroyed) continue;
                all[keep++] = c;
                // Cheap tests first; the active test walks up the hierarchy.
                if (c.isTrigger && !triggers) continue;
                if (c.m_GameObject == null || (layerMask & (1 << c.m_GameObject.layer)) == 0) continue;
                if (!c.Active) continue;
                list.Add(c);
            }
            all.RemoveRange(keep, all.Count - keep);
            return list;
        }

        // Where a segment from o along d (unit) first enters and last leaves a box.
        internal static bool SegmentHitsBox(Vector3 o, Vector3 d, float max, Bounds b, out float enter, out float leave)
        {
            enter = 0f;
            leave = max;
            Vector3 min = b.min, mx = b.max;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < min[i] || o[i] > mx[i]) return false;
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (mx[i] - o[i]) / d[i];
                if (t1 > t2) { float x = t1; t1 = t2; t2 = x; }
                enter = Math.Max(enter, t1);
                leave = Math.Min(leave, t2);
                if (enter > leave) return false;
            }
            return true;
        }

        private static List<RaycastHit> RayHits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-9f || maxDistance < 0f) return hits;
            Vector3 d = direction / len;
            foreach (Collider c in Live(layerMask, q))
            {
                Bounds b = c.WorldBounds();
                b.Expand(1e-3f);
                if (!SegmentHitsBox(origin, d, maxDistance, b, out _, out _)) continue;
                if (c.RayShape(origin, d, maxDistance, out float t, out Vector3 n)) hits.Add(MakeHit(c, origin + d * t, n, t));
            }
            return hits;
        }

        // One hit per collider: where the query, moved along the direction, first touches it.
        // Colliders it overlaps at the start are reported at distance 0 (point zero, normal against the sweep) only when asked.
        internal static List<RaycastHit> SweepHits(QueryShape shape, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, bool withStartOverlaps)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-9f) return hits;
            Vector3 d = direction / len;
            // An infinite maxDistance becomes 1e5 here, so a collider beyond that reach is never
            // found. Unity's casts have no such cut-off.
            float reach = float.IsInfinity(maxDistance) ? 1e5f : maxDistance;
            Bounds swept = shape.WorldBounds();
            swept.Encapsulate(shape.Moved(d * reach).WorldBounds());
            foreach (Collider c in Live(layerMask, q))
            {
                if (!c.WorldBounds().Intersects(swept)) continue;
                if (Sweep(c, shape, d, reach, out float dist, out Vector3 point, out Vector3 normal, out bool atStart))
                {
                    if (atStart)
                    {
                        if (withStartOverlaps) hits.Add(MakeHit(c, Vector3.zero, -d, 0f));
                        continue;
                    }
                    hits.Add(MakeHit(c, point, normal, dist));
                }
            }
            return hits;
        }

        // Conservative advancement: the query can always move by its present gap without passing through the shape.
        internal static bool Sweep(Collider c, QueryShape shape, Vector3 d, float maxDistance, out float dist, out Vector3 point, out Vector3 normal, out bool atStart)
        {
            const float Contact = 1e-3f;
            dist = 0f;
            point = normal = Vector3.zero;
            atStart = false;
            float gap = c.Distance(shape, out Vector3 onShape, out Vector3 onQuery);
            if (gap <= 0f)
            {
                atStart = true;
                return true;
            }
            float s = 0f;
            // The walk gives up after 400 steps and reports no hit, so a long grazing sweep can
            // miss a collider that Unity's sweep would report.
            for (int i = 0; i < 400; i++)
            {
                if (gap < Contact)
                {
                    // Contact is declared while a gap of up to Contact remains. The distance can
                    // therefore fall just short of true touching, and the point is the collider's
                    // nearest point rather than an exact contact point.
                    dist = s;
                    point = onShape;
                    Vector3 n = onQuery - onShape;
                    normal = n.sqrMagnitude > 1e-12f ? n.normalized : -d;
                    return true;
                }
                // Grazing approaches shrink the gap slowly; after many steps a small fixed stride keeps the walk finite.
                s += i < 100 ? gap : Math.Max(gap, 0.02f);
                if (s > maxDistance) return false;
                gap = c.Distance(shape.Moved(d * s), out onShape, out onQuery);
                if (gap <= 0f)
                {
                    dist = s;
                    point = onShape;
                    // Steps before the hundredth move only by the true gap, so they cannot enter
                    // the collider; after that the 0.02 minimum stride can. For example, a gap of
                    // 0.005 at step 150 advances 0.02 and may land 0.015 inside. That hit reports
                    // -d as its normal and a distance past first contact, where Unity gives the
                    // surface normal at the contact.
                    normal = -d;
                    return true;
                }
            }
            return false;
        }

        internal static List<Collider> Overlaps(QueryShape shape, int layerMask, QueryTriggerInteraction q)
        {
            var found = new List<Collider>();
            Bounds region = shape.WorldBounds();
            foreach (Collider c in Live(layerMask, q))
            {
                if (!c.WorldBounds().Intersects(region)) continue;
                if (c.Distance(shape, out _, out _) <= 0f) found.Add(c);
            }
            return found;
        }

        private static bool First(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            bool any = false;
            foreach (RaycastHit h in hits)
            {
                if (!any || h.m_Distance < hit.m_Distance) hit = h;
                any = true;
            }
            return any;
        }

        // Unity fills what fits and says how many it wrote.
        private static int Fill<T>(List<T> found, T[] results)
        {
            if (results == null) return 0;
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }
    }
}
