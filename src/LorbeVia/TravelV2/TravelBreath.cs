/*
 * Tracks a character's air: underwater it drains one unit per second, on the surface it refills,
 * and once empty it applies periodic damage through the world player's vitals until the character
 * dies. Initialize links the TravelControls whose dead and submerged flags gate this.
 */
using UnityEngine;

namespace MeldeMex.LorbeVia.TravelV2
{
    public sealed class TravelBreath : MonoBehaviour
    {
        public float capacity = 60, remaining = 60, refillPerSecond = 15, damageInterval = 2, damageFraction = .1f;
        public int damageTicks;
        TravelControls owner;
        float damageClock;
        public bool IsDrowning => remaining <= 0 && owner && owner.submerged && !owner.dead;
        public float Fraction => Mathf.Clamp01(remaining / Mathf.Max(.1f, capacity));

        public void Initialize(TravelControls controls)
        {
            owner = controls; ResetAir();
        }
        public void ResetAir() { remaining = capacity; damageClock = 0; }
        public void Tick(bool underwater, float dt)
        {
            if (!owner || owner.dead || dt <= 0) return;
            if (!underwater) { remaining = Mathf.Min(capacity, remaining + refillPerSecond * dt); damageClock = 0; return; }
            // Only the part of dt beyond the remaining air counts toward drowning; e.g. 0.5 air
            // left with dt = 1 gives 0.5 seconds of damage time.
            float breathing = Mathf.Min(remaining, dt);
            remaining -= breathing;
            float drowning = dt - breathing;
            if (remaining > 0) return;
            damageClock += drowning;
            // Loops so a long dt applies every interval it covers; each interval costs
            // damageFraction of max health, 10% by default.
            while (damageClock >= damageInterval && !owner.dead)
            {
                damageClock -= damageInterval;
                var player = owner.world.player;
                player.ApplyServerVitals(Mathf.Max(0, player.Health - player.MaxHealth * damageFraction), player.Mana, player.Level, player.MaxHealth);
                damageTicks++;
                if (player.Health <= 0) owner.Die();
            }
        }
    }
}
