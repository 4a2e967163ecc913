/*
 * Tracks breath for the TravelControls it is given. Air drains one unit per second underwater and
 * refills at refillPerSecond otherwise. Once it is empty, each damageInterval of further
 * submersion removes damageFraction of max health, until the player dies.
 */
using UnityEngine;

namespace MeldeMex.LorbeVia.RegionV3 {
public sealed class TravelBreath : MonoBehaviour {
 public float capacity=60f, remaining=60f, refillPerSecond=15f;
 public float damageInterval=2f, damageFraction=.1f; public int damageTicks;
 TravelControls owner; float damageClock;
 public bool IsDrowning=>remaining<=0f&&owner&&owner.submerged&&!owner.dead;
 public float Fraction=>Mathf.Clamp01(remaining/Mathf.Max(.1f,capacity));
 public void Initialize(TravelControls controls){owner=controls;ResetAir();}
 public void ResetAir(){remaining=capacity;damageClock=0;}
 public void Tick(bool underwater,float dt){
  if (!owner || owner.dead || dt <= 0) return;
  if(!underwater){ remaining=Mathf.Min(capacity,remaining+refillPerSecond*dt); damageClock=0; return; }
  // Example: with 0.3 air left and dt 0.5, the air reaches zero and 0.2 seconds go to the damage
  // clock.
  float breath=Mathf.Min(remaining,dt); remaining-=breath; float drowning=dt-breath; if(remaining>0)return;
  damageClock+=drowning;
  while(damageClock>=damageInterval&&!owner.dead){ damageClock-=damageInterval; ExplorerController p=owner.world.player; p.ApplyServerVitals(Mathf.Max(0,p.Health-p.MaxHealth*damageFraction),p.Mana,p.Level,p.MaxHealth); damageTicks++; if(p.Health<=0)owner.Die(); }
 }
}
}
