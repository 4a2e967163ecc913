using UnityEngine;
namespace MeldeMex.LorbeVia.RegionV7.CombatV1 {
// Refreshes the talent resource display every frame once combat is ready.
public sealed class TalentResourceHud : MonoBehaviour { public StudyCombat combat;
 /// <summary>
 /// Does nothing until combat is Ready, so controls and hud are not touched before then.
 /// </summary>
 void LateUpdate(){ if(combat&&combat.Ready) combat.controls.hud.ShowTalentResources(combat); } }
}
