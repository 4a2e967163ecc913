using System;
using System.Collections.Generic;
using UnityEngine;

namespace Quaranix
{
    /// <summary>
    /// Where lasers send their enemy hit effects. A project may replace either delegate with its
    /// own pooling; by default a shared pool per effect prefab spawns, follows and releases them.
    /// Spawn: prefab, target, point, normal, interval, max lifetime, max active, follow, ensure every.
    /// </summary>
    public static class HS_LaserImpactBackend
    {
        public static Action<GameObject, GameObject, Vector3, Vector3, float, float, int, bool, bool> Spawn = HS_LaserImpactPool.Spawn;
        public static Action<GameObject> Release = HS_LaserImpactPool.Release;
    }

    /// <summary>
    /// The default backend: one pool per effect prefab, shared by every laser using that prefab,
    /// ticked by a hidden runner object that lives across scenes.
    /// </summary>
    internal sealed class HS_LaserImpactPool : MonoBehaviour
    {
        sealed class Impact
        {
            public GameObject effect, target;
            public ParticleSystem[] systems;
            public Vector3 localPoint;
            public Quaternion localRotation;
            public bool follow;
            public float started, maxLifetime;
        }

        sealed class Pool
        {
            public readonly List<Impact> active = new List<Impact>();
            public readonly Stack<GameObject> free = new Stack<GameObject>();
            // Last spawn time per target, so the interval is shared by all lasers on one prefab.
            public readonly Dictionary<GameObject, float> lastSpawn = new Dictionary<GameObject, float>();
        }

        static readonly Dictionary<GameObject, Pool> pools = new Dictionary<GameObject, Pool>();
        static HS_LaserImpactPool runner;

        /// <summary>
        /// Runs before the scene loads, so pools from an earlier play session are not reused when
        /// domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetPools()
        {
            pools.Clear();
            runner = null;
        }

        internal static void Spawn(GameObject prefab, GameObject target, Vector3 point, Vector3 normal, float interval, float maxLifetime, int maxActive, bool follow, bool ensureEvery)
        {
            if (!prefab || !target) return;
            if (!pools.TryGetValue(prefab, out var pool)) pools[prefab] = pool = new Pool();
            float now = Time.time;
            if (pool.lastSpawn.TryGetValue(target, out float last) && now - last < interval) return;
            Impact impact = null;
            if (pool.active.Count >= Mathf.Max(1, maxActive))
            {
                // Full: a target that already shows an effect gets it restarted at the new point;
                // a new target grows the pool only when every target must get one.
                impact = pool.active.Find(i => i.target == target);
                if (impact == null && !ensureEvery) return;
            }
            pool.lastSpawn[target] = now;
            if (impact == null)
            {
                GameObject effect = null;
                while (pool.free.Count > 0 && !effect) effect = pool.free.Pop();
                if (!effect)
                {
                    effect = Instantiate(prefab);
                    DontDestroyOnLoad(effect);
                }
                impact = new Impact { effect = effect, systems = effect.GetComponentsInChildren<ParticleSystem>(true) };
                pool.active.Add(impact);
            }
            Quaternion rotation = normal.sqrMagnitude > 0.000001f ? Quaternion.LookRotation(normal) : Quaternion.identity;
            impact.target = target;
            impact.follow = follow;
            impact.started = now;
            impact.maxLifetime = maxLifetime;
            // Kept relative to the target so a following effect rides along as the target moves.
            impact.localPoint = target.transform.InverseTransformPoint(point);
            impact.localRotation = Quaternion.Inverse(target.transform.rotation) * rotation;
            impact.effect.transform.SetPositionAndRotation(point, rotation);
            impact.effect.SetActive(true);
            foreach (var ps in impact.systems)
            {
                if (!ps) continue;
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ps.Play(true);
            }
            EnsureRunner();
        }

        /// <summary>
        /// Called when a target is disabled: its effects go back to the pool at once, so none is
        /// left floating where a pooled enemy vanished.
        /// </summary>
        internal static void Release(GameObject target)
        {
            if (ReferenceEquals(target, null)) return;
            foreach (var pool in pools.Values)
            {
                for (int i = pool.active.Count - 1; i >= 0; i--)
                    if (pool.active[i].target == target) Return(pool, i);
                pool.lastSpawn.Remove(target);
            }
        }

        static void EnsureRunner()
        {
            if (runner) return;
            var go = new GameObject("HS Laser Impact Pool");
            DontDestroyOnLoad(go);
            runner = go.AddComponent<HS_LaserImpactPool>();
        }

        static void Return(Pool pool, int index)
        {
            var impact = pool.active[index];
            pool.active.RemoveAt(index);
            if (!impact.effect) return;
            foreach (var ps in impact.systems) if (ps) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            impact.effect.SetActive(false);
            pool.free.Push(impact.effect);
        }

        /// <summary>
        /// One-shot particles go back once every system has finished; looping or particle-less
        /// effects go back at their max lifetime. Followers track their target until then.
        /// </summary>
        void LateUpdate()
        {
            float now = Time.time;
            foreach (var pool in pools.Values)
            {
                for (int i = pool.active.Count - 1; i >= 0; i--)
                {
                    var impact = pool.active[i];
                    if (!impact.effect) { pool.active.RemoveAt(i); continue; }
                    if (!impact.target || !impact.target.activeInHierarchy || now - impact.started >= impact.maxLifetime || OneShotDone(impact))
                    {
                        Return(pool, i);
                        continue;
                    }
                    if (impact.follow)
                    {
                        var t = impact.target.transform;
                        impact.effect.transform.SetPositionAndRotation(t.TransformPoint(impact.localPoint), t.rotation * impact.localRotation);
                    }
                }
            }
        }

        static bool OneShotDone(Impact impact)
        {
            if (impact.systems.Length == 0) return false;
            foreach (var ps in impact.systems)
                if (ps && (ps.main.loop || ps.IsAlive(false))) return false;
            return true;
        }
    }
}
