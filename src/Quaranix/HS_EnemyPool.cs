using System.Collections.Generic;
using UnityEngine;

namespace Quaranix
{
    /// <summary>
    /// The laser demo's enemies are spawned through this pool, facing the player. Dead or disabled
    /// enemies are kept per prefab and reused, refilled to full health by their own OnEnable.
    /// </summary>
    public class HS_EnemyPool : MonoBehaviour, IHS_EnemyPool
    {
        public Transform player;
        public Camera healthCamera;

        readonly HashSet<HS_Enemy> alive = new HashSet<HS_Enemy>();
        readonly Dictionary<HS_Enemy, Stack<HS_Enemy>> free = new Dictionary<HS_Enemy, Stack<HS_Enemy>>();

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
