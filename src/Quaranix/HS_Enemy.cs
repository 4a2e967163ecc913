/*
 * An enemy that slides toward the player on the horizontal plane, keeps a health value shown by a
 * world-space bar, and dies at zero health. When it was spawned by a pool owner, death, disabling
 * and destruction are reported back to that owner, and PrepareForSpawn sets its target, camera and
 * pose before reuse. OnEnable refills health each time it is enabled, so a reused enemy starts
 * full. If no bar is assigned, Awake builds one in code.
 */
using UnityEngine;

namespace Quaranix
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(SphereCollider), typeof(Rigidbody))]
    public class HS_Enemy : MonoBehaviour, IHS_LaserDamageable
    {
        public Transform player;
        public Camera healthCamera;

        [Min(0f)] public float moveSpeed = 1.5f;
        [Min(1f)] public float maxHealth = 100f;
        [Min(0f)] public float stoppingDistance = 0.45f;

        public RectTransform healthBar;
        public RectTransform healthFill;

        Rigidbody body;

        internal IHS_EnemyPool poolOwner;
        internal HS_Enemy poolPrefab;

        public float CurrentHealth { get; private set; }
        public bool IsDead => CurrentHealth <= 0f;

        /// <summary>
        /// A Unity object compares equal to null once destroyed, so a destroyed owner counts as
        /// absent; any other owner is only checked for a plain null reference.
        /// </summary>
        private bool HasPoolOwner => poolOwner is Object unityObject ? unityObject != null : poolOwner != null;

        void Awake()
        {
            body = GetComponent<Rigidbody>();
            // Kinematic, so collisions do not push it; it moves only through MovePosition, with
            // interpolation smoothing the motion between physics steps.
            body.isKinematic = true;
            body.useGravity = false;
            body.interpolation = RigidbodyInterpolation.Interpolate;

            if (!healthBar || !healthFill) CreateHealthBar();
        }

        void OnEnable()
        {
            // The Max guards against a maxHealth below 1 set from code, since the Min attribute
            // applies only in the inspector.
            CurrentHealth = Mathf.Max(1f, maxHealth);
            RefreshHealth();
        }

        void Start()
        {
            if (!player)
            {
                var p = GameObject.FindGameObjectWithTag("Player");
                if (p) player = p.transform;
            }
            if (!healthCamera) healthCamera = Camera.main;
        }

        void FixedUpdate()
        {
            if (!player || IsDead) return;

            Vector3 diff = player.position - body.position;
            // Dropping the height difference keeps the chase flat, so the enemy never climbs or
            // sinks toward the player.
            diff.y = 0f;
            float distance = diff.magnitude;
            // The step is capped by the remaining gap to the stopping distance: at speed 1.5 and a
            // 0.02 s step it would move 0.03, but at distance 0.46 with stopping 0.45 it moves
            // only 0.01; at zero distance the normalized vector is zero, so it stays put.
            float step = Mathf.Min(Mathf.Max(0f, moveSpeed) * Time.fixedDeltaTime,
                                   Mathf.Max(0f, distance - stoppingDistance));
            body.MovePosition(body.position + diff.normalized * step);
        }

        void LateUpdate()
        {
            if (!healthCamera) healthCamera = Camera.main;
            // Copying the camera's rotation keeps the bar facing the camera.
            if (healthBar && healthCamera)
                healthBar.rotation = healthCamera.transform.rotation;
        }

        public void TakeDamage(float damage)
        {
            // NaN must be checked separately because NaN <= 0 is false and would otherwise make
            // health NaN.
            if (IsDead || damage <= 0f || float.IsNaN(damage)) return;
            CurrentHealth = Mathf.Max(0f, CurrentHealth - damage);
            RefreshHealth();
            if (!IsDead) return;

            // Pooled enemies are handed back to their owner; ones without an owner are destroyed.
            if (HasPoolOwner)
                poolOwner.ReturnToPool(this);
            else
                Destroy(gameObject);
        }

        internal void PrepareForSpawn(Transform target, Camera camera, Vector3 position, Quaternion rotation)
        {
            player = target;
            healthCamera = camera;
            // Covers a call made before Awake has cached the rigidbody.
            if (!body) body = GetComponent<Rigidbody>();
            transform.SetPositionAndRotation(position, rotation);
            if (body)
            {
                // The body's pose is set as well as the transform's, so physics starts from the
                // new spot.
                body.position = position;
                body.rotation = rotation;
                if (!body.isKinematic)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
            }
        }

        void OnDisable()
        {
            // Passes this object to the laser impact backend's Release delegate when one is set.
            HS_LaserImpactBackend.Release?.Invoke(gameObject);
            if (HasPoolOwner) poolOwner.NotifyDisabled(this);
        }

        void OnDestroy()
        {
            if (HasPoolOwner) poolOwner.Forget(this);
        }

        void RefreshHealth()
        {
            if (healthFill)
                healthFill.anchorMax = new Vector2(CurrentHealth / Mathf.Max(1f, maxHealth), 1f);
        }

        public void CreateHealthBar()
        {
            if (healthBar && healthFill) return;
            var barGO = new GameObject("Health Bar", typeof(RectTransform), typeof(Canvas));
            barGO.transform.SetParent(transform, false);
            healthBar = barGO.transform as RectTransform;
            healthBar.localPosition = new Vector3(0f, 0.8f, 0f);
            // The 0.01 scale turns the 120 by 14 canvas into a bar 1.2 by 0.14 world units, placed
            // 0.8 above the enemy.
            healthBar.localScale = Vector3.one * 0.01f;
            healthBar.sizeDelta = new Vector2(120f, 14f);
            barGO.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;

            var bgGO = new GameObject("Background", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            bgGO.transform.SetParent(healthBar, false);
            var bg = bgGO.transform as RectTransform;
            bg.anchorMin = Vector2.zero; bg.anchorMax = Vector2.one; bg.sizeDelta = Vector2.zero;
            var bgImg = bgGO.GetComponent<UnityEngine.UI.Image>();
            bgImg.color = new Color(0.08f, 0.09f, 0.12f, 0.95f);
            bgImg.raycastTarget = false;

            var fillGO = new GameObject("Health", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            fillGO.transform.SetParent(bg, false);
            healthFill = fillGO.transform as RectTransform;
            healthFill.anchorMin = Vector2.zero; healthFill.anchorMax = Vector2.one;
            // The fill is inset 2 units on each side, so a strip of background frames it.
            healthFill.offsetMin = new Vector2(2f, 2f); healthFill.offsetMax = new Vector2(-2f, -2f);
            var fillImg = fillGO.GetComponent<UnityEngine.UI.Image>();
            fillImg.color = new Color(0.25f, 1f, 0.4f);
            fillImg.raycastTarget = false;
        }
    }
}
