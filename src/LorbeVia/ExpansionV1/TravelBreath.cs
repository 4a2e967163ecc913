/*
 * Tracks the owner's air: it drains one unit per underwater second and refills out of water. Once
 * the air is gone, every damageInterval seconds it removes damageFraction of max health, calling
 * Die when health reaches zero.
 */
using UnityEngine;
namespace MeldeMex.LorbeVia.ExpansionV1{
public sealed class TravelBreath:MonoBehaviour{
 public float capacity=60,remaining=60,refillPerSecond=15,damageInterval=2,damageFraction=.1f;
 public int damageTicks;TravelControls owner;float damageClock;public bool IsDrowning=>remaining<=0&&owner&&owner.submerged&&!owner.dead;public float Fraction=>Mathf.Clamp01(remaining/Mathf.Max(.1f,capacity));
 public void Initialize(TravelControls controls){owner=controls;ResetAir();}
 public void ResetAir(){remaining=capacity;damageClock=0;}
 public void Tick(bool underwater,float dt){
  if(!owner||owner.dead||dt<=0)return;
  if(!underwater){remaining=Mathf.Min(capacity,remaining+refillPerSecond*dt);damageClock=0;return;}
  // Underwater time beyond the remaining air counts toward damage: with .5 air left and dt=1,
  // extra is .5.
  float used=Mathf.Min(remaining,dt);remaining-=used;float extra=dt-used;if(remaining>0)return;
  // The loop handles a large dt: with the defaults and 100 max health, each 2 seconds at zero air
  // costs 10 health.
  damageClock+=extra;while(damageClock>=damageInterval&&!owner.dead){damageClock-=damageInterval;
   ExplorerController p=owner.world.player;p.ApplyServerVitals(Mathf.Max(0,p.Health-p.MaxHealth*damageFraction),p.Mana,p.Level,p.MaxHealth);damageTicks++;
   if(p.Health<=0)owner.Die();
  }
 }
}}
