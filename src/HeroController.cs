/*
 * Reads keyboard or on-screen joystick input each frame to move the character through its
 * CharacterController, turn it toward the move direction and start a timed melee swing. The
 * bobbing and weapon pose are applied afterwards in LateUpdate. Timestamps compared against
 * Time.time drive the attack cooldown, the swing window, post-hit invulnerability and the hit
 * flash, so each state ends by itself. A swing damages the game's single enemy only if it is near
 * and roughly ahead, and lethal damage refills health and moves the character to a fixed spot.
 */
using UnityEngine;

namespace MeldeMex
{
    /// <summary>
    /// Top-down movement, facing and a short melee arc.
    /// </summary>
    public class HeroController : MonoBehaviour
    {
        public Transform visual;
        public Transform weapon;
        public CharacterController controller;
        public bool IsAttacking => Time.time < attackUntil;
        public bool IsMoving => moving;
        public bool IsRunning { get; private set; }
        public bool IsHit => Time.time < hitUntil;
        /// <summary>
        /// Last meaningful move direction; it is kept while idle, so attacks aim where the
        /// character last moved.
        /// </summary>
        private Vector3 facing = Vector3.forward;
        /// <summary>
        /// Times in Time.time seconds; each state counts as active while the current time is below
        /// its value.
        /// </summary>
        private float attackReady, attackUntil, invulnerableUntil, hitUntil;
        private bool moving;
        public float Health = 100f;
        /// <summary>
        /// Set by MobileAttack and cleared on the next Update, so one tap yields at most one attack
        /// check.
        /// </summary>
        private bool mobileAttack;
        void Awake() => controller = GetComponent<CharacterController>();

        void Update()
        {
            if (!PrototypeGame.Instance || PrototypeGame.Instance.Finished) return;

            float x = Input.GetAxisRaw("Horizontal"), z = Input.GetAxisRaw("Vertical");
            // The joystick overrides the axes only past a 0.08 dead zone.
            if (MobileJoystick.Active && MobileJoystick.Active.Magnitude > .08f) { x = MobileJoystick.Active.Value.x; z = MobileJoystick.Active.Value.y; }
            Vector3 direction = new(x, 0, z);
            // Diagonal keys give (1,0,1), length about 1.41, which is normalized so diagonals are
            // not faster; analog input below length 1 keeps its size.
            if (direction.sqrMagnitude > 1) direction.Normalize();
            moving = direction.sqrMagnitude > .02f;
            bool running = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            IsRunning = moving && running;
            if (moving)
            {
                facing = direction;
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(facing), Time.deltaTime * 14);
            }
            float movementSpeed = running ? 5.2f : 3.2f;
            // A constant 10 units/s downward push keeps the controller on the ground; it does not
            // build up like gravity.
            controller.Move((direction * movementSpeed + Vector3.down * 10) * Time.deltaTime);
            bool attackPressed = Input.GetMouseButtonDown(0) || Input.GetKeyDown(KeyCode.Space) || mobileAttack;
            mobileAttack = false;
            // Presses during the cooldown are dropped, not queued.
            if (attackPressed && Time.time >= attackReady) Attack();
        }

        void LateUpdate()
        {
            if (!visual) return;
            float bob = moving ? Mathf.Sin(Time.time * 13) * .07f : 0;
            visual.localPosition = new(0,bob,0);
            if (weapon) weapon.localRotation = Quaternion.Euler(Time.time < attackUntil ? -100f : 0f, 0f, 0f);
        }

        void Attack()
        {
            // The 0.72 s cooldown outlasts the 0.32 s swing, leaving a 0.4 s gap before the next
            // swing.
            attackReady = Time.time + .72f;
            attackUntil = Time.time + .32f;
            ImpactFx.Spawn(transform.position + facing * .8f + Vector3.up * 1.05f, new Color(.78f,.94f,.81f), .42f, .2f);
            // The enemy is hit if it is within 2.5 units and the dot product exceeds -0.05, so
            // anything up to just past 90 degrees to either side counts.
            if (PrototypeGame.Instance.Enemy && !PrototypeGame.Instance.Enemy.Dead
                && Vector3.Distance(transform.position, PrototypeGame.Instance.Enemy.transform.position) < 2.5f
                && Vector3.Dot(facing.normalized,
                    (PrototypeGame.Instance.Enemy.transform.position - transform.position).normalized) > -.05f)
                PrototypeGame.Instance.Enemy.TakeDamage(34);
        }

        public void MobileAttack() => mobileAttack = true;
        public void TakeDamage(float amount)
        {
            // Hits are ignored during the 0.85 s invulnerability window and once health is zero.
            if (Time.time < invulnerableUntil || Health <= 0) return;
            Health = Mathf.Max(0, Health - amount);
            ImpactFx.Spawn(transform.position + Vector3.up * 1.2f, new Color(.95f,.28f,.2f), .42f, .28f);
            invulnerableUntil = Time.time + .85f;
            hitUntil = Time.time + .22f;
            // The CharacterController is disabled around the teleport because, while enabled, it
            // can overwrite a direct position change.
            if (Health <= 0) { Health = 100; controller.enabled = false; transform.position = new Vector3(0, 0, 2); controller.enabled = true; PrototypeGame.Instance.Notify("Você recuperou o fôlego. Tente novamente!"); }
        }
    }
}
