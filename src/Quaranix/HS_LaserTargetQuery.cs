/*
 * Finds the nearest damage target around a point for a laser, using one sphere overlap and a
 * raycast check of the path to each candidate. A per-frame static cache maps each collider to the
 * closest parent component implementing IHS_LaserDamageable, and the query uses it both to accept
 * targets and to ignore receivers as path blockers. Candidates near the owner or self transforms
 * are skipped, aimed at their shape center, deduplicated through an identity object, and ties are
 * broken by comparing entity ids.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Quaranix
{
    internal static class HS_LaserReceiverCache
    {
        /// <summary>
        /// Holds a null value when a collider has no receiver, so the parent search is not repeated
        /// for it within the same frame.
        /// </summary>
        private static readonly Dictionary<Collider, MonoBehaviour> entries = new Dictionary<Collider, MonoBehaviour>();
        private static readonly List<MonoBehaviour> components = new List<MonoBehaviour>();
        private static int frame = -1;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        internal static void Clear()
        {
            entries.Clear();
            components.Clear();
            frame = -1;
        }

        internal static MonoBehaviour Get(Collider collider)
        {
            if (!collider || !collider.gameObject.activeInHierarchy) return null;
            // All entries are dropped once per frame, so a receiver added or removed during play
            // is picked up by the next frame.
            if (frame != Time.frameCount) { entries.Clear(); frame = Time.frameCount; }
            MonoBehaviour cached;
            if (entries.TryGetValue(collider, out cached))
            {
                // A stored null means the search already ran this frame and found nothing.
                if (ReferenceEquals(cached, null)) return null;
                // A cached receiver is reused only if it still exists, is active and is still the
                // collider or one of its ancestors; otherwise the lookup is redone.
                if (cached && cached.gameObject.activeInHierarchy &&
                    (collider.transform == cached.transform || collider.transform.IsChildOf(cached.transform)))
                    return cached;
            }
            // Inactive parents are left out, and the first component in the list that implements
            // the interface wins.
            components.Clear(); collider.GetComponentsInParent(false, components); cached = null;
            foreach (MonoBehaviour candidate in components)
                if (candidate is IHS_LaserDamageable) { cached = candidate; break; }
            entries[collider] = cached;
            return cached;
        }
    }
    /// <summary>Physics query contract: skip owner colliders, aim at shape centers, require clear path.</summary>
    internal sealed class HS_LaserTargetQuery
    {
        internal struct Target { public Collider collider; public MonoBehaviour receiver; public GameObject gameObject; public Vector3 point; }
        private Collider[] colliders = new Collider[64];
        private RaycastHit[] hits = new RaycastHit[64];

        internal static GameObject Identity(Collider collider, MonoBehaviour receiver)
        {
            // Colliders of one rigidbody or receiver map to the same object, so the excluded set
            // and tie-breaking treat them as a single target.
            return receiver ? receiver.gameObject : collider.attachedRigidbody ? collider.attachedRigidbody.gameObject : collider.gameObject;
        }
        /// <summary>
        /// Returns the world-space center of the shape; a mesh collider without a mesh falls back
        /// to the world bounds center.
        /// </summary>
        internal static Vector3 AimPoint(Collider collider)
        {
            SphereCollider sphere = collider as SphereCollider;
            if (sphere != null) return sphere.transform.TransformPoint(sphere.center);
            BoxCollider box = collider as BoxCollider;
            if (box != null) return box.transform.TransformPoint(box.center);
            CapsuleCollider capsule = collider as CapsuleCollider;
            if (capsule != null) return capsule.transform.TransformPoint(capsule.center);
            CharacterController controller = collider as CharacterController;
            if (controller != null) return controller.transform.TransformPoint(controller.center);
            MeshCollider mesh = collider as MeshCollider;
            if (mesh != null && mesh.sharedMesh) return mesh.transform.TransformPoint(mesh.sharedMesh.bounds.center);
            return collider.bounds.center;
        }
        private MonoBehaviour Receiver(Collider collider)
        {
            return HS_LaserReceiverCache.Get(collider);
        }
        private static bool Ignored(Collider collider, Transform owner, Transform self)
        {
            Transform transform = collider.transform;
            return owner && (transform == owner || transform.IsChildOf(owner)) || self && (transform == self || transform.IsChildOf(self));
        }
        internal bool FindNearest(Vector3 origin, float range, Transform owner, Transform self,
            LayerMask collisionMask, LayerMask enemyLayers, HashSet<GameObject> excluded, out HS_LaserTargetQuery.Target result)
        {
            result = new HS_LaserTargetQuery.Target();
            if (range <= 0f) return false;
            int count;
            // A full buffer may mean hits were cut off, so the array doubles (64, 128, ...) and
            // the query runs again until there is room to spare.
            while ((count = Physics.OverlapSphereNonAlloc(origin, range, colliders, collisionMask, QueryTriggerInteraction.Ignore)) == colliders.Length)
                Array.Resize(ref colliders, colliders.Length * 2);
            // Starting at range squared rejects colliders whose aim point lies outside the range
            // even though the collider overlaps the sphere.
            float best = range * range;
            bool found = false;
            for (int index = 0; index < count; index++)
            {
                Collider collider = colliders[index];
                if (!collider || Ignored(collider, owner, self)) continue;
                MonoBehaviour receiver = Receiver(collider);
                // A collider without a receiver counts only if its layer bit is set, e.g. layer 8
                // needs bit 256 in enemyLayers.
                if (!receiver && (enemyLayers.value & (1 << collider.gameObject.layer)) == 0) continue;
                GameObject identity = Identity(collider, receiver);
                if (excluded != null && excluded.Contains(identity)) continue;
                Vector3 point = AimPoint(collider);
                float distanceSq = (point - origin).sqrMagnitude;
                if (distanceSq > best) continue;
                // On an almost equal distance, the candidate replaces the result only when its
                // identity compares lower, which keeps the choice stable.
                if (found && Mathf.Approximately(distanceSq, best) && CompareIdentity(identity, result.gameObject) >= 0) continue;
                // The raycast runs only for candidates that already beat the current best.
                if (!ClearPath(origin, point, owner, self, collisionMask, enemyLayers)) continue;
                best = distanceSq; found = true; result = new HS_LaserTargetQuery.Target { collider = collider, receiver = receiver, gameObject = identity, point = point };
            }
            return found;
        }
        private static int CompareIdentity(GameObject a, GameObject b)
        {
            return a.GetEntityId().CompareTo(b.GetEntityId());
        }
        private bool ClearPath(Vector3 origin, Vector3 end, Transform owner, Transform self, LayerMask mask, LayerMask enemyLayers)
        {
            Vector3 delta = end - origin;
            float distance = delta.magnitude;
            // Skips the raycast when the aim point is at the origin, which also avoids dividing by
            // zero when normalizing.
            if (distance <= 0.0001f) return true;
            int count;
            while ((count = Physics.RaycastNonAlloc(origin, delta / distance, hits, distance, mask, QueryTriggerInteraction.Ignore)) == hits.Length)
                Array.Resize(ref hits, hits.Length * 2);
            for (int index = 0; index < count; index++)
            {
                Collider collider = hits[index].collider;
                // Owner and self colliders, receivers and enemy-layer colliders never block; any
                // other hit does, so the order of the hits does not matter.
                if (!collider || Ignored(collider, owner, self) || Receiver(collider)) continue;
                if ((enemyLayers.value & (1 << collider.gameObject.layer)) != 0) continue;
                return false;
            }
            return true;
        }
    }
}
