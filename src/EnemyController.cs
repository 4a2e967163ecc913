/*
 * Drives a simple enemy each frame based on its distance to the hero held by PrototypeGame. Inside
 * 7 m it walks toward the hero, and within 1.55 m it strikes on a cooldown. Farther away it drifts
 * around its spawn point. TakeDamage lowers Health, opens a short hit window and spawns impact
 * effects. At zero health it marks the enemy dead, flattens the visual, reports the defeat and
 * deactivates the object 0.7 s later. IsAttacking and IsHit are time windows that other code can
 * read.
 */
using UnityEngine;

namespace MeldeMex
{
    public class EnemyController : MonoBehaviour
    {
        public float Health = 100f;
        public bool Dead;
        public bool IsAttacking => Time.time < attackUntil;
        public bool IsMoving { get; private set; }

        /// <summary>True for a short moment after taking a hit.</summary>
        public bool IsHit => Time.time < hitUntil;
        public Transform visual;
        private float nextAttack;
        private float nextMove;
        private float attackUntil;
        private float hitUntil;
        private Vector3 home;

        private void Start()
        {
            // The wander anchor is the position at Start.
            home = transform.position;
        }

        private void Update()
        {
            if (Dead || !PrototypeGame.Instance || !PrototypeGame.Instance.Hero)
            {
                return;
            }
            var heroController = PrototypeGame.Instance.Hero;
            float distance = Vector3.Distance(transform.position, heroController.transform.position);
            // From 1.55 m to 7 m the enemy chases at 1.8 m/s, flattened to the ground plane, and
            // turns toward the hero smoothly.
            if (distance < 7f && distance > 1.55f)
            {
                Vector3 direction = heroController.transform.position - transform.position;
                direction.y = 0f;
                transform.position += direction.normalized * 1.8f * Time.deltaTime;
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(direction), Time.deltaTime * 5f);
                IsMoving = true;
            }
            else if (distance <= 1.55f)
            {
                IsMoving = false;
                if (Time.time >= nextAttack)
                {
                    // A strike deals 13 damage at most once every 1.8 s, and IsAttacking stays
                    // true for the first 0.45 s.
                    nextAttack = Time.time + 1.8f;
                    attackUntil = Time.time + 0.45f;
                    heroController.TakeDamage(13f);
                }
            }
            else
            {
                IsMoving = false;
                if (Time.time > nextMove)
                {
                    // Every 1.0 to 2.3 s, one frame's step of 0.3 × deltaTime is taken toward a
                    // random point within 1.2 m of home on x and z.
                    nextMove = Time.time + Random.Range(1.0f, 2.3f);
                    transform.position = Vector3.MoveTowards(transform.position, home + new Vector3(Random.Range(-1.2f, 1.2f), 0, Random.Range(-1.2f, 1.2f)), .3f * Time.deltaTime);
                }
            }
        }

        public void TakeDamage(float damage)
        {
            if (Dead)
            {
                return;
            }

            Health -= damage;
            // IsHit stays true for 0.18 s after each hit, even a fatal one.
            hitUntil = Time.time + 0.18f;
            ImpactFx.Spawn(transform.position + Vector3.up * 1.25f, new Color(1f, 0.55f, 0.17f), 0.45f, 0.24f);
            // For example, at 100 health, three hits of 40 leave -20, and the enemy dies on the
            // third hit. Dead makes both Update and any further damage return early.
            if (Health <= 0)
            {
                Dead = true;
                IsMoving = false;
                ImpactFx.Spawn(transform.position + Vector3.up * 1.3f, new Color(0.96f, 0.75f, 0.3f), 0.85f, 0.55f);
                if (visual)
                {
                    visual.localScale = new Vector3(1, 0.15f, 1);
                }
                PrototypeGame.Instance.OnEnemyDefeated();
                // The method is invoked by its name string, so the string must keep matching
                // DisableAfterDeath.
                Invoke("DisableAfterDeath", 0.7f);
            }
        }

        private void DisableAfterDeath()
        {
            if (gameObject)
            {
                gameObject.SetActive(false);
            }
        }
    }
}
