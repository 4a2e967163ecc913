// Stand-in for UnityEngine.CharacterController (Unity engine): an upright capsule that Move slides along solid colliders, written from src's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class CharacterController : Collider
    {
        private Vector3 m_Center;
        private float m_Radius = 0.5f;
        private float m_Height = 2f;
        private float m_SlopeLimit = 45f;
        private float m_StepOffset = 0.3f;
        [NonSerialized] private CollisionFlags m_Flags;
        [NonSerialized] private Vector3 m_Velocity;

        // Unity's smallest move; anything shorter leaves the controller where it is.
        private const float MinMoveDistance = 0.001f;

        public Vector3 center { get { return m_Center; } set { m_Center = value; } }
        public float radius { get { return m_Radius; } set { m_Radius = value; } }
        public float height { get { return m_Height; } set { m_Height = value; } }
        public float slopeLimit { get { return m_SlopeLimit; } set { m_SlopeLimit = Mathf.Clamp(value, 0f, 180f); } }
        public float stepOffset { get { return m_StepOffset; } set { m_StepOffset = Math.Max(0f, value); } }
        public bool isGrounded { get { return (m_Flags & CollisionFlags.Below) != 0; } }
        public Vector3 velocity { get { return m_Velocity; } }

        // The capsule stays upright whatever the rotation; scale widens it by x/z and stretches it by y.
        internal void World(out Vector3 a, out Vector3 b, out float r)
        {
            Transform t = transform;
            Vector3 s = QueryShape.Abs(t.lossyScale);
            Vector3 c = t.position + Vector3.Scale(m_Center, s);
            r = Math.Abs(m_Radius) * Math.Max(s.x, s.z);
            float half = Math.Max(0f, Math.Abs(m_Height) * s.y * 0.5f - r);
            a = c + Vector3.up * half;
            b = c - Vector3.up * half;
        }

        internal override bool CapsuleCore(out Vector3 a, out Vector3 b, out float r)
        {
            World(out a, out b, out r);
            return true;
        }

        // Moves in steps no longer than part of the radius, pushing the capsule out of what it runs into after each;
        // contacts under the bottom sphere's centre are ground, over the top one's a ceiling, the rest sides.
        public CollisionFlags Move(Vector3 motion)
        {
            m_Flags = CollisionFlags.None;
            if (!Active)
            {
                Debug.LogError("CharacterController.Move called on inactive controller");
                return m_Flags;
            }
            Transform t = transform;
            Vector3 start = t.position;
            if (motion.magnitude >= MinMoveDistance)
            {
                World(out _, out _, out float r);
                float stride = Math.Max(0.01f, r * 0.5f);
                int steps = Math.Max(1, (int)Math.Ceiling(motion.magnitude / stride));
                steps = Math.Min(steps, 200);
                Vector3 part = motion / steps;
                float cosLimit = Mathf.Cos(m_SlopeLimit * Mathf.Deg2Rad);
                var solids = Solids(motion);
                for (int i = 0; i < steps; i++)
                {
                    t.position += part;
                    m_Flags |= Resolve(solids, cosLimit);
                }
            }
            float dt = Time.deltaTime;
            m_Velocity = dt > 0f ? (t.position - start) / dt : Vector3.zero;
            PhysicsWorld.UpdateTriggers(this, false);
            return m_Flags;
        }

        // The solid colliders near the whole move, so each step tests only those.
        private List<Collider> Solids(Vector3 motion)
        {
            var near = new List<Collider>();
            World(out Vector3 a, out Vector3 b, out float r);
            QueryShape q = QueryShape.MakeCapsule(a, b, r);
            Bounds region = q.WorldBounds();
            region.Encapsulate(q.Moved(motion).WorldBounds());
            region.Expand(2f * (m_StepOffset + 0.1f));
            foreach (Collider c in Physics.Live(Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                // The controller's own object and what it carries never block it.
                if (c == this || c.transform.IsChildOf(transform) || !PhysicsWorld.Collides(this, c)) continue;
                if (c.WorldBounds().Intersects(region)) near.Add(c);
            }
            return near;
        }

        // A steep contact low on the capsule is a step when it is the edge of walkable ground no higher than stepOffset:
        // just past the contact, a short ray down finds ground (on a steep face the ray starts inside it and finds none).
        private bool Ledge(List<Collider> solids, Vector3 contact, Vector3 n, float bottom, float cosLimit)
        {
            if (contact.y - bottom > m_StepOffset) return false;
            Vector3 into = new Vector3(-n.x, 0f, -n.z);
            if (into.sqrMagnitude < 1e-8f) return false;
            Vector3 from = contact + into.normalized * 0.05f + Vector3.up * 0.05f;
            foreach (Collider c in solids)
            {
                if (c.RayShape(from, Vector3.down, 0.1f, out _, out Vector3 hn) && hn.y >= cosLimit) return true;
            }
            return false;
        }

        // Pushes the capsule out of what it overlaps. Walkable ground lifts it straight up until the bottom sphere just
        // rests on the contact, so slopes don't slide it down; ground too steep holds like a wall.
        private CollisionFlags Resolve(List<Collider> solids, float cosLimit)
        {
            Transform t = transform;
            CollisionFlags flags = CollisionFlags.None;
            for (int pass = 0; pass < 4; pass++)
            {
                bool any = false;
                foreach (Collider c in solids)
                {
                    World(out Vector3 a, out Vector3 b, out float r);
                    QueryShape q = QueryShape.MakeCapsule(a, b, r);
                    if (!c.Penetration(q, out Vector3 n, out float depth, out Vector3 contact) || depth <= 1e-5f) continue;
                    bool low = contact.y <= b.y + 1e-4f;
                    bool high = contact.y >= a.y - 1e-4f && n.y < 0f;
                    Vector3 push = n * depth;
                    if (n.y > 0f && low && (n.y >= cosLimit || Ledge(solids, contact, n, b.y - r, cosLimit)))
                    {
                        flags |= CollisionFlags.Below;
                        Vector3 core = contact + n * (r - depth);
                        Vector3 off = new Vector3(core.x - contact.x, 0f, core.z - contact.z);
                        float lift = contact.y + Mathf.Sqrt(Math.Max(0f, r * r - off.sqrMagnitude)) - core.y;
                        push = Vector3.up * Math.Max(lift, 0f);
                    }
                    else if (high) flags |= CollisionFlags.Above;
                    else
                    {
                        flags |= CollisionFlags.Sides;
                        if (n.y > 0f)
                        {
                            Vector3 flat = new Vector3(n.x, 0f, n.z);
                            float fl = flat.magnitude;
                            if (fl > 1e-4f) push = flat / fl * Math.Min(depth / fl, r);
                        }
                    }
                    t.position += push;
                    any = true;
                }
                if (!any) break;
            }
            return flags;
        }
    }
}
