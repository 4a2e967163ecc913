// Stand-in for UnityEngine.Collider and its shapes (Unity engine): Box, Sphere, Capsule and Mesh colliders in world space, written from src's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        // Every collider made, so queries need not walk the scene; destroyed ones are dropped as queries meet them.
        internal static readonly List<Collider> s_All = new List<Collider>();

        private bool m_Enabled = true;
        private bool m_IsTrigger;
        public LayerMask excludeLayers;

        public Collider()
        {
            s_All.Add(this);
            PhysicsWorld.Hook();
        }

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        public bool isTrigger
        {
            get { return m_IsTrigger; }
            set { m_IsTrigger = value; }
        }

        // World-space box around the shape, following the transform.
        public Bounds bounds { get { return WorldBounds(); } }

        public Rigidbody attachedRigidbody
        {
            get
            {
                if (m_Destroyed || m_GameObject == null) return null;
                Rigidbody rb = GetComponentInParent<Rigidbody>();
                return rb != null ? rb : null;
            }
        }

        // The point of the shape nearest the given one; a point already inside comes back unchanged.
        public Vector3 ClosestPoint(Vector3 position)
        {
            return ClosestShape(position, out _);
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            if (!Active) return false;
            if (!RayShape(ray.origin, ray.direction, maxDistance, out float t, out Vector3 n)) return false;
            hitInfo = Physics.MakeHit(this, ray.origin + ray.direction * t, n, t);
            return true;
        }

        internal bool Active
        {
            get { return !m_Destroyed && m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy; }
        }

        // ---- the shape, in world space; a bare Collider has none, a capsule answers from its core segment ----

        // The collider's own volume as a query, for overlap tests between colliders.
        internal virtual bool AsQuery(out QueryShape q)
        {
            if (CapsuleCore(out Vector3 a, out Vector3 b, out float r))
            {
                q = QueryShape.MakeCapsule(a, b, r);
                return true;
            }
            q = default(QueryShape);
            return false;
        }

        // Capsule shapes (CapsuleCollider, CharacterController) give their core segment and radius, and the shape's
        // answers below come from it.
        internal virtual bool CapsuleCore(out Vector3 a, out Vector3 b, out float r)
        {
            a = b = Vector3.zero;
            r = 0f;
            return false;
        }

        // A sphere or capsule standing for the volume when it is pushed out of others (a box by the capsule inside it).
        internal bool AsSolidQuery(out QueryShape q)
        {
            if (!AsQuery(out q)) return false;
            if (q.Kind != QueryShape.Box) return true;
            q = InscribedCapsule(q.A, q.Rot, q.Half);
            return true;
        }

        internal static QueryShape InscribedCapsule(Vector3 c, Quaternion rot, Vector3 half)
        {
            int k = half.x >= half.y && half.x >= half.z ? 0 : half.y >= half.z ? 1 : 2;
            float r = Math.Min(half[(k + 1) % 3], half[(k + 2) % 3]);
            Vector3 axis = Vector3.zero;
            axis[k] = Math.Max(0f, half[k] - r);
            Vector3 u = rot * axis;
            return QueryShape.MakeCapsule(c + u, c - u, r);
        }

        /// <summary>
        /// The box here is computed whatever the enabled state, while Unity gives an empty box for
        /// a disabled collider or an inactive game object.
        /// </summary>
        internal virtual Bounds WorldBounds()
        {
            if (CapsuleCore(out Vector3 a, out Vector3 b, out float r)) return QueryShape.MakeCapsule(a, b, r).WorldBounds();
            return new Bounds(transform.position, Vector3.zero);
        }

        internal virtual bool RayShape(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            if (CapsuleCore(out Vector3 a, out Vector3 b, out float r)) return PhysicsMath.RayCapsule(o, d, max, a, b, r, out t, out n);
            t = 0f;
            n = Vector3.zero;
            return false;
        }

        internal virtual Vector3 ClosestShape(Vector3 p, out bool inside)
        {
            if (CapsuleCore(out Vector3 a, out Vector3 b, out float r))
            {
                Vector3 core = PhysicsMath.ClosestOnSegment(p, a, b, out _);
                Vector3 off = p - core;
                inside = off.sqrMagnitude <= r * r;
                return inside ? p : core + off.normalized * r;
            }
            inside = false;
            return transform.position;
        }

        // For a point inside the shape: the way out and how far it is.
        internal virtual Vector3 Exit(Vector3 p, out float depth)
        {
            if (CapsuleCore(out Vector3 a, out Vector3 b, out float r))
            {
                Vector3 off = p - PhysicsMath.ClosestOnSegment(p, a, b, out _);
                float m = off.magnitude;
                depth = r - m;
                return m > 1e-6f ? off / m : Vector3.up;
            }
            depth = 0f;
            return Vector3.up;
        }

        // A lower bound of the gap between the shape and an oriented box (at most zero when they touch).
        internal virtual float BoxSeparation(Vector3 c, Quaternion rot, Vector3 half)
        {
            return CapsuleCore(out Vector3 a, out Vector3 b, out float r) ? CoreBoxSeparation(a, b, r, c, rot, half) : float.MaxValue;
        }

        // Sphere and capsule shapes: the gap from their core segment to the box, less the radius.
        internal static float CoreBoxSeparation(Vector3 a, Vector3 b, float r, Vector3 c, Quaternion rot, Vector3 half)
        {
            return PhysicsMath.SegmentDistance(p => PhysicsMath.ClosestOnBox(p, c, rot, half, out _), a, b, out _, out _) - r;
        }

        // Gap between the query and the shape (negative when they overlap), and the two nearest points.
        internal virtual float Distance(in QueryShape q, out Vector3 onShape, out Vector3 onQuery)
        {
            if (q.Kind == QueryShape.Box)
            {
                float sep = BoxSeparation(q.A, q.Rot, q.Half);
                onShape = ClosestShape(q.A, out _);
                onQuery = PhysicsMath.ClosestOnBox(onShape, q.A, q.Rot, q.Half, out _);
                return sep;
            }
            float d = PhysicsMath.SegmentDistance(p => ClosestShape(p, out _), q.A, q.B, out onQuery, out onShape);
            return d - q.R;
        }

        // How a sphere or capsule query overlapping the shape gets out of it: direction and depth.
        internal virtual bool Penetration(in QueryShape q, out Vector3 normal, out float depth, out Vector3 contact)
        {
            float d = PhysicsMath.SegmentDistance(p => ClosestShape(p, out _), q.A, q.B, out Vector3 core, out contact);
            if (d >= q.R)
            {
                normal = Vector3.zero;
                depth = 0f;
                return false;
            }
            if (d > 1e-5f)
            {
                normal = (core - contact) / d;
                depth = q.R - d;
                return true;
            }
            normal = Exit(core, out float inner);
            depth = inner + q.R;
            contact = core + normal * inner;
            return true;
        }
    }

    public partial class BoxCollider : Collider
    {
        private Vector3 m_Center;
        private Vector3 m_Size = Vector3.one;

        public Vector3 center { get { return m_Center; } set { m_Center = value; } }
        public Vector3 size { get { return m_Size; } set { m_Size = value; } }

        internal void World(out Vector3 c, out Quaternion rot, out Vector3 half)
        {
            Transform t = transform;
            c = t.TransformPoint(m_Center);
            rot = t.rotation;
            half = QueryShape.Abs(Vector3.Scale(m_Size, t.lossyScale)) * 0.5f;
        }

        internal override Bounds WorldBounds()
        {
            World(out Vector3 c, out Quaternion rot, out Vector3 half);
            return PhysicsMath.BoxBounds(c, rot, half);
        }

        internal override bool AsQuery(out QueryShape q)
        {
            World(out Vector3 c, out Quaternion rot, out Vector3 half);
            q = QueryShape.MakeBox(c, half, rot);
            return true;
        }

        internal override bool RayShape(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            World(out Vector3 c, out Quaternion rot, out Vector3 half);
            return PhysicsMath.RayBox(o, d, max, c, rot, half, out t, out n);
        }

        internal override Vector3 ClosestShape(Vector3 p, out bool inside)
        {
            World(out Vector3 c, out Quaternion rot, out Vector3 half);
            return PhysicsMath.ClosestOnBox(p, c, rot, half, out inside);
        }

        internal override Vector3 Exit(Vector3 p, out float depth)
        {
            World(out Vector3 c, out Quaternion rot, out Vector3 half);
            return PhysicsMath.BoxExit(p, c, rot, half, out depth);
        }

        internal override float BoxSeparation(Vector3 bc, Quaternion brot, Vector3 bhalf)
        {
            World(out Vector3 c, out Quaternion rot, out Vector3 half);
            return PhysicsMath.BoxBoxSeparation(c, rot, half, bc, brot, bhalf);
        }
    }

    public partial class SphereCollider : Collider
    {
        private Vector3 m_Center;
        private float m_Radius = 0.5f;

        public Vector3 center { get { return m_Center; } set { m_Center = value; } }
        public float radius { get { return m_Radius; } set { m_Radius = value; } }

        internal void World(out Vector3 c, out float r)
        {
            Transform t = transform;
            c = t.TransformPoint(m_Center);
            Vector3 s = QueryShape.Abs(t.lossyScale);
            r = Math.Abs(m_Radius) * Math.Max(s.x, Math.Max(s.y, s.z));
        }

        internal override Bounds WorldBounds()
        {
            World(out Vector3 c, out float r);
            return new Bounds(c, Vector3.one * (2f * r));
        }

        internal override bool AsQuery(out QueryShape q)
        {
            World(out Vector3 c, out float r);
            q = QueryShape.MakeSphere(c, r);
            return true;
        }

        internal override bool RayShape(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            World(out Vector3 c, out float r);
            return PhysicsMath.RaySphere(o, d, max, c, r, out t, out n);
        }

        internal override Vector3 ClosestShape(Vector3 p, out bool inside)
        {
            World(out Vector3 c, out float r);
            Vector3 off = p - c;
            inside = off.sqrMagnitude <= r * r;
            return inside ? p : c + off.normalized * r;
        }

        internal override Vector3 Exit(Vector3 p, out float depth)
        {
            World(out Vector3 c, out float r);
            Vector3 off = p - c;
            float m = off.magnitude;
            depth = r - m;
            return m > 1e-6f ? off / m : Vector3.up;
        }

        internal override float BoxSeparation(Vector3 bc, Quaternion brot, Vector3 bhalf)
        {
            World(out Vector3 c, out float r);
            return CoreBoxSeparation(c, c, r, bc, brot, bhalf);
        }
    }

    public partial class CapsuleCollider : Collider
    {
        private Vector3 m_Center;
        private float m_Radius = 0.5f;
        private float m_Height = 2f;
        private int m_Direction = 1;

        public Vector3 center { get { return m_Center; } set { m_Center = value; } }
        public float radius { get { return m_Radius; } set { m_Radius = value; } }
        public float height { get { return m_Height; } set { m_Height = value; } }

        internal void World(out Vector3 a, out Vector3 b, out float r)
        {
            Transform t = transform;
            Vector3 c = t.TransformPoint(m_Center);
            Vector3 s = QueryShape.Abs(t.lossyScale);
            int k = Mathf.Clamp(m_Direction, 0, 2);
            Vector3 axis = Vector3.zero;
            axis[k] = 1f;
            float along = s[k];
            float across = Math.Max(s[(k + 1) % 3], s[(k + 2) % 3]);
            r = Math.Abs(m_Radius) * across;
            float half = Math.Max(0f, Math.Abs(m_Height) * along * 0.5f - r);
            Vector3 u = t.rotation * axis;
            a = c + u * half;
            b = c - u * half;
        }

        internal override bool CapsuleCore(out Vector3 a, out Vector3 b, out float r)
        {
            World(out a, out b, out r);
            return true;
        }
    }
}
