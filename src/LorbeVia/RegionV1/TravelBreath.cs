/*
 * Tracks a player's air while underwater and refills it above water. Once the air is gone, it cuts
 * health at each damage interval until the player surfaces or dies; Initialize binds the controls
 * and fills the air.
 */
using UnityEngine;
namespace MeldeMex.LorbeVia.RegionV1 {
public sealed class TravelBreath : MonoBehaviour {
 public float capacity=60f,remaining=60f,refillPerSecond=15f,damageInterval=2f,damageFraction=.10f;public int damageTicks;
 TravelControls owner;float damageClock;
 public bool IsDrowning=>remaining<=0&&owner&&owner.submerged&&!owner.dead;public float Fraction=>Mathf.Clamp01(remaining/Mathf.Max(.1f,capacity));
 public void Initialize(TravelControls controls){owner=controls;ResetAir();}
 public void ResetAir(){remaining=capacity;damageClock=0;}
 public void Tick(bool underwater,float dt){if(!owner||owner.dead||dt<=0){return;}if(!underwater){remaining=Mathf.Min(capacity,remaining+refillPerSecond*dt);damageClock=0;return;}
  // Only the part of dt beyond the remaining air counts toward choking; e.g. 0.5 s of air and a 2
  // s tick add 1.5 s to the clock.
  float air=Mathf.Min(remaining,dt);remaining-=air;float choking=dt-air;if(remaining>0){return;}damageClock+=choking;
  // Once breath is exhausted, every choking interval inflicts the same bounded damage until surfacing or death.
  while(damageClock>=damageInterval&&!owner.dead){damageClock-=damageInterval;var p=owner.world.player;p.ApplyServerVitals(Mathf.Max(0f,p.Health-p.MaxHealth*damageFraction),p.Mana,p.Level,p.MaxHealth);damageTicks++;if(p.Health<=0f){owner.Die();}}
 }
}}
