/*
 * Meters the hero's air. TravelControls calls Tick once per LateUpdate with the current
 * submersion. Above water, air refills up to capacity; underwater it drains one unit per second.
 * Once empty, every damageInterval seconds the hero loses damageFraction of maximum health, and
 * Die is called at zero.
 */
using UnityEngine;

namespace MeldeMex.LorbeVia
{
    public sealed class TravelBreath : MonoBehaviour
    {
        public float capacity = 60f, remaining = 60f, refillPerSecond = 15f;
        public float damageInterval = 2f, damageFraction = .1f;
        public int damageTicks;
        TravelControls owner;
        float damageClock;

        public bool IsDrowning => remaining <= 0f && owner && owner.submerged && !owner.dead;
        /// <summary>
        /// The 0.1 floor keeps a zero capacity from dividing by zero.
        /// </summary>
        public float Fraction => Mathf.Clamp01(remaining / Mathf.Max(.1f, capacity));

        public void Initialize(TravelControls controls)
        {
            owner = controls;
            ResetAir();
        }

        public void ResetAir()
        {
            remaining = capacity;
            damageClock = 0f;
        }

        public void Tick(bool underwater, float dt)
        {
            if (!owner || owner.dead || dt <= 0f) return;
            if (!underwater)
            {
                remaining = Mathf.Min(capacity, remaining + refillPerSecond * dt);
                damageClock = 0f;
                return;
            }

            // A partial underwater interval is metered instead of losing
            // whole ticks at the exact transition from air to breath-damage.
            float spent = Mathf.Min(remaining, dt);
            remaining -= spent;
            float drowningDt = dt - spent;
            if (remaining > 0f) return;

            damageClock += drowningDt;
            // The loop covers several intervals in one long frame and stops as soon as the hero
            // dies.
            while (damageClock >= damageInterval && !owner.dead)
            {
                damageClock -= damageInterval;
                var hero = owner.world.player;
                hero.ApplyServerVitals(Mathf.Max(0f, hero.Health - hero.MaxHealth * damageFraction),
                    hero.Mana, hero.Level, hero.MaxHealth);
                damageTicks++;
                if (hero.Health <= 0f) owner.Die();
            }
        }
    }
}
