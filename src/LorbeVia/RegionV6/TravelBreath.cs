/*
 * Tracks air under water and deals drowning damage; Tick does nothing until Initialize sets the
 * owner. Submerged time drains air, and once it is gone, each damageInterval removes
 * damageFraction of max health.
 */
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV6
{
    public sealed class TravelBreath : MonoBehaviour
    {
        public float capacity = 60f, remaining = 60f;
        public float refillPerSecond = 15f;
        public float damageInterval = 2f;
        public float damageFraction = .1f;
        public int damageTicks;
        public bool IsDrowning => remaining <= 0 && owner && owner.submerged && !owner.dead;
        /// <summary>
        /// Max keeps a zero capacity from dividing by zero.
        /// </summary>
        public float Fraction => Mathf.Clamp01(remaining / Mathf.Max(.1f, capacity));
        TravelControls owner;
        float damageClock;

        public void Initialize(TravelControls controls) { owner = controls; ResetAir(); }
        public void ResetAir() { remaining = capacity; damageClock = 0; }

        public void Tick(bool underwater, float dt)
        {
            if (!owner || owner.dead || dt <= 0) return;
            if (!underwater)
            {
                remaining = Mathf.Min(capacity, remaining + refillPerSecond * dt);
                damageClock = 0;
                return;
            }
            // Only time not covered by air counts toward damage: remaining 0.5 and dt 2 leave
            // drown 1.5.
            float armour = Mathf.Min(remaining, dt);
            remaining -= armour;
            float drown = dt - armour;
            if (remaining > 0) return;
            damageClock += drown;
            // A long frame can deal several ticks; 10% of MaxHealth 200 removes 20 each, floored
            // at zero.
            while (damageClock >= damageInterval && !owner.dead)
            {
                damageClock -= damageInterval;
                var e = owner.world.player;
                e.ApplyServerVitals(Mathf.Max(0, e.Health - e.MaxHealth * damageFraction), e.Mana, e.Level, e.MaxHealth);
                damageTicks++;
                if (e.Health <= 0) owner.Die();
            }
        }
    }
}
