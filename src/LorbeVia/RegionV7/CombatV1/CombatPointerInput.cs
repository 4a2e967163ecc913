/*
 * Each frame it samples the combat pointer. The pointer interaction is cancelled on disable or
 * when focus is lost.
 */
namespace MeldeMex.LorbeVia.RegionV7.CombatV1;
using UnityEngine; using UnityEngine.UI;

[DefaultExecutionOrder(130)]
public sealed class CombatPointerInput : MonoBehaviour {
    public StudyCombat combat;
    void Update() { if (combat) combat.SampleCombatPointer(); }
    void OnDisable() { if (combat) combat.CancelCombatPointer(); }
    void OnApplicationFocus(bool focused) { if (!focused && combat) combat.CancelCombatPointer(); }
}
