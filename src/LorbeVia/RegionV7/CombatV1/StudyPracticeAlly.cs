/*
 * Every 2 s, or 1.5 s under haste, it optionally takes 9 magic damage itself. When the player is
 * in combat, it also strikes a live hostile target within 25 units.
 */
namespace MeldeMex.LorbeVia.RegionV7.CombatV1;
using UnityEngine;

public sealed class StudyPracticeAlly:MonoBehaviour{public StudyUnit unit;float next;
void Update(){if(!unit||!unit.Alive||Time.time<next)return;
 next=Time.time+(Time.time<unit.hasteUntil?1.5f:2);var c=unit.combat;
 if(c.practiceAttacks)unit.Hit(9,null,true);
 // A charge or blessing raises the strike from 5 to 15; the charge timer is then cleared.
 if(c.target&&!c.target.friendly&&c.target.Alive&&c.player.InCombat&&Vector3.Distance(unit.transform.position,c.target.transform.position)<25){float raw=(Time.time<unit.chargedUntil||Time.time<unit.blessingUntil)?15:5;unit.chargedUntil=0;c.target.Hit(raw*unit.DamageScale,unit,true);c.Fx(1,c.target.Aim,.8f,.35f);}}}
