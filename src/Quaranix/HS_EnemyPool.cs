using System.Collections.Generic;
using UnityEngine;

namespace Quaranix
{
    /// <summary>
    /// Keeps enemies coming for the laser demo: up to maxAlive at a time, one every spawnInterval,
    /// on a ring around this object, walking at the player. Dead or disabled enemies are kept per
    /// prefab and reused, refilled to full health by their own OnEnable.
    /// </summary>
    public class HS_EnemyPool : MonoBehaviour, IHS_EnemyPool
    {
        public HS_Enemy prefab;
        public Transform player;
        public Camera healthCamera;
        [Min(0)] public int maxAlive = 6;
        [Min(0.05f)] public float spawnInterval = 1.5f;
        [Min(0f)] public float spawnRadius = 8f;

        readonly HashSet<HS_Enemy> alive = new HashSet<HS_Enemy>();
        readonly Dictionary<HS_Enemy, Stack<HS_Enemy>> free = new Dictionary<HS_Enemy, Stack<HS_Enemy>>();
        float nextSpawn;

        void Update()
        {
            if (!prefab || alive.Count >= maxAlive || Time.time < nextSpawn) return;
            nextSpawn = Time.time + spawnInterval;
            Vector2 ring = Random.insideUnitCircle.normalized * spawnRadius;
            Vector3 position = transform.position + new Vector3(ring.x, 0f, ring.y);
            Vector3 toPlayer = player ? player.position - position : -new Vector3(ring.x, 0f, ring.y);
            toPlayer.y = 0f;
            Spawn(prefab, position, toPlayer.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(toPlayer) : Quaternion.identity);
        }

        /// <summary>
        /// Reuses a parked enemy of this prefab when one is left, else makes a new one owned by
        /// this pool.
        /// </summary>
        public HS_Enemy Spawn(HS_Enemy source, Vector3 position, Quaternion rotation)
        {
            HS_Enemy enemy = null;
            if (free.TryGetValue(source, out var parked))
                while (parked.Count > 0 && !enemy) enemy = parked.Pop();
            if (!enemy)
            {
                enemy = Instantiate(source, position, rotation);
                enemy.poolOwner = this;
                enemy.poolPrefab = source;
            }
            enemy.PrepareForSpawn(player, healthCamera, position, rotation);
            alive.Add(enemy);
            enemy.gameObject.SetActive(true);
            return enemy;
        }

        /// <summary>
        /// A killed enemy is switched off; NotifyDisabled then parks it.
        /// </summary>
        public void ReturnToPool(HS_Enemy enemy)
        {
            if (enemy) enemy.gameObject.SetActive(false);
        }

        public void NotifyDisabled(HS_Enemy enemy)
        {
            alive.Remove(enemy);
            if (!enemy || !enemy.poolPrefab) return;
            if (!free.TryGetValue(enemy.poolPrefab, out var parked)) free[enemy.poolPrefab] = parked = new Stack<HS_Enemy>();
            if (!parked.Contains(enemy)) parked.Push(enemy);
        }

        public void Forget(HS_Enemy enemy)
        {
            alive.Remove(enemy);
            foreach (var parked in free.Values)
                if (parked.Contains(enemy))
                {
                    var kept = new List<HS_Enemy>(parked);
                    kept.Remove(enemy);
                    parked.Clear();
                    for (int i = kept.Count - 1; i >= 0; i--) parked.Push(kept[i]);
                }
        }

        void OnDestroy()
        {
            // Enemies outlive their pool; they then destroy themselves on death instead.
            foreach (var enemy in alive) if (enemy) enemy.poolOwner = null;
            foreach (var parked in free.Values) foreach (var enemy in parked) if (enemy) Destroy(enemy.gameObject);
        }
    }
}
