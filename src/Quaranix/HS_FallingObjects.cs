/*
 * Keeps a queue of inactive prefab copies made in Awake and, while enabled, spawns one every
 * spawnInterval at a random point in a box around spawnCenter. Each spawned object lives for
 * lifeTime, shrinks to zero over shrinkDuration, then is deactivated, reparented and queued again.
 * While live, objects are detached from the spawner, so they move in world space. When the queue
 * is empty a tick spawns nothing, so at most the pool's size are live at once.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace Quaranix
{
    public class HS_FallingObjects : MonoBehaviour
    {
        [Header("Pool")]
        public GameObject prefab;
        public int poolSize = 20;

        [Header("Spawn settings")]
        public float spawnInterval = 0.5f;
        public Vector3 spawnAreaSize = new Vector3(5f, 0f, 5f);
        public Vector3 spawnCenter = Vector3.zero;

        [Header("Scale")]
        public bool useRandomScale = false;
        public Vector3 fixedScale = Vector3.one;
        public Vector3 minScale = Vector3.one * 0.5f;
        public Vector3 maxScale = Vector3.one * 1.5f;

        [Header("Lifetime / Shrink")]
        public float lifeTime = 3f;
        public float shrinkDuration = 0.5f;

        private Queue<GameObject> pool;
        private Coroutine spawnRoutine;

        void Awake()
        {
            CreatePool();
        }

        void OnEnable()
        {
            // A new loop starts on every enable; OnDisable stops only this loop.
            spawnRoutine = StartCoroutine(SpawnLoop());
        }

        void OnDisable()
        {
            if (spawnRoutine != null)
                StopCoroutine(spawnRoutine);
        }

        void CreatePool()
        {
            if (prefab == null)
            {
                // An empty queue keeps later Count and Enqueue calls from hitting null.
                pool = new Queue<GameObject>();
                Debug.LogWarning("HS_FallingObjects: prefab is not assigned.");
                return;
            }

            pool = new Queue<GameObject>(poolSize);

            for (int i = 0; i < poolSize; i++)
            {
                GameObject go = Instantiate(prefab, transform);
                go.SetActive(false);

                if (go.GetComponent<Collider>() == null)
                {
                    // Prefab copies without a collider get a box sized from their first renderer's
                    // bounds.
                    var box = go.AddComponent<BoxCollider>();
                    var rend = go.GetComponentInChildren<Renderer>();
                    if (rend != null) box.size = rend.bounds.size;
                }

                pool.Enqueue(go);
            }
        }

        IEnumerator SpawnLoop()
        {
            while (true)
            {
                // The wait comes first, so the first object appears one interval after enabling.
                yield return new WaitForSeconds(spawnInterval);
                SpawnFromPool();
            }
        }

        void SpawnFromPool()
        {
            if (prefab == null || pool == null || pool.Count == 0) return;

            GameObject go = pool.Dequeue();

            if (go == null)
            {
                go = Instantiate(prefab, transform);
            }

            go.transform.SetParent(null);

            Vector3 scale = fixedScale;
            if (useRandomScale)
            {
                // Random scale is uniform across all axes, drawn between the smallest component of
                // minScale and the largest of maxScale; the defaults give a value from 0.5 to 1.5.
                float min = Mathf.Min(minScale.x, minScale.y, minScale.z);
                float max = Mathf.Max(maxScale.x, maxScale.y, maxScale.z);
                float uni = UnityEngine.Random.Range(min, max);
                scale = Vector3.one * uni;
            }
            go.transform.localScale = scale;

            go.SetActive(true);

            // Each axis spans half the box size either way: the default (5, 0, 5) gives x and z
            // from -2.5 to 2.5 and y at 0.
            Vector3 offset = new Vector3(
                UnityEngine.Random.Range(-spawnAreaSize.x * 0.5f, spawnAreaSize.x * 0.5f),
                UnityEngine.Random.Range(-spawnAreaSize.y * 0.5f, spawnAreaSize.y * 0.5f),
                UnityEngine.Random.Range(-spawnAreaSize.z * 0.5f, spawnAreaSize.z * 0.5f)
            );
            // spawnCenter is a world position, not an offset from this spawner.
            go.transform.position = spawnCenter + offset;

            var rb = go.GetComponent<Rigidbody>();
            if (rb != null)
            {
                // Clears motion left from the object's previous life.
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }

            StartCoroutine(ShrinkThenReturn(go, lifeTime, shrinkDuration));
        }

        IEnumerator ShrinkThenReturn(GameObject go, float wait, float shrinkTime)
        {
            yield return new WaitForSeconds(wait);

            if (go == null) yield break;

            float t = 0f;
            Vector3 startScale = go.transform.localScale;

            // With a shrinkTime of zero or less the loop is skipped and the scale jumps straight
            // to zero below.
            while (t < shrinkTime)
            {
                t += Time.deltaTime;
                float p = Mathf.Clamp01(t / shrinkTime);
                go.transform.localScale = Vector3.Lerp(startScale, Vector3.zero, p);
                yield return null;
            }

            // Sets exactly zero in case the last frame's lerp stopped short.
            go.transform.localScale = Vector3.zero;

            ReturnToPool(go);
        }

        /// <summary>
        /// The zero scale left here is overwritten on the next spawn.
        /// </summary>
        void ReturnToPool(GameObject go)
        {
            go.SetActive(false);
            go.transform.SetParent(transform);
            pool.Enqueue(go);
        }

        // Optional: expand the pool later if needed
        public void ExpandPool(int additional)
        {
            if (prefab == null) return;
            for (int i = 0; i < additional; i++)
            {
                // Unlike CreatePool, these copies get no collider added.
                GameObject go = Instantiate(prefab, transform);
                go.SetActive(false);
                pool.Enqueue(go);
            }
        }

        void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0f, 1f, 0f, 0.25f);
            // The gizmo box is drawn around spawnCenter in world space, matching where objects
            // spawn regardless of where this object sits.
            Gizmos.matrix = Matrix4x4.TRS(spawnCenter, Quaternion.identity, Vector3.one);
            Gizmos.DrawCube(Vector3.zero, spawnAreaSize);
            Gizmos.matrix = Matrix4x4.identity;
        }
    }
}
