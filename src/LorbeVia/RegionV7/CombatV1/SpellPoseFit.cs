using UnityEngine;
using System.Linq;

namespace MeldeMex.LorbeVia.RegionV7.CombatV1 {
// Late clearance pass for the caster's cast stance. The body is raised or
// lowered within bounds so the feet stay on the floor or stairs; while an
// upper-body spell is active the body is not translated.
[DefaultExecutionOrder(290)] public sealed class SpellPoseFit : MonoBehaviour {
 public StudyCombat combat; public NewVikingSubject subject;
 Transform[] toes; Transform chest; float clearance,offset,holster;float offsetVelocity;
 public void Initialize(){
  var bones=subject.GetComponentsInChildren<Transform>();
  toes=bones.Where(t=>t.name=="bone_ToeL"||t.name=="bone_ToeR"||t.name=="toe.L"||t.name=="toe.R").ToArray();
  chest=bones.FirstOrDefault(t=>t.name==(subject.classicRig?"bone_SpineUp":"chest"));
  // Measured once at Initialize as toe height above the player root, clamped to .02-.15. Without
  // toe bones it is .05.
  clearance = toes.Length>0 ? Mathf.Clamp(toes.Min(t=>t.position.y)-combat.player.transform.position.y,.02f,.15f) : .05f;
 }
 void LateUpdate(){
  if(!subject||!combat||!combat.Ready) return;
  // Removes last frame's offset first, so lifts never accumulate from frame to frame.
  if(offset!=0) transform.position-=Vector3.up*offset;
  float target=0;
  bool casting=subject.state.StartsWith("StudyAnim")||combat.UpperSpellActive;
  if(casting&&!combat.UpperSpellActive&&!combat.rushing&&toes!=null&&toes.Length>0&&!combat.controls.swimming){
   // Negative infinity means no toe found floor. needed keeps the largest lift over all toes, so
   // the lowest toe decides. The result is clamped to -.65..+.30.
   float needed=float.NegativeInfinity;
   foreach(var t in toes){
    // Ignore enemy/combatant colliders; feet must only stand on world floor/steps.
    var hit=Physics.RaycastAll(t.position+Vector3.up,Vector3.down,3f,1<<29,QueryTriggerInteraction.Ignore)
     .Where(h=>!h.collider.GetComponentInParent<StudyUnit>()&&h.normal.y>.65f)
     .OrderBy(h=>h.distance).FirstOrDefault();
    // Only upward-facing hits on layer 29 that are not part of a StudyUnit count.
    if(hit.collider) needed=Mathf.Max(needed,hit.point.y+clearance-t.position.y);
   }
   // No floor within the bounded search is treated as an open ledge: preserve the
   // unadjusted caster rather than translating from an unrelated distant surface.
   if(!float.IsNegativeInfinity(needed)) target=Mathf.Clamp(needed,-.65f,.30f);
  }
  // Damping avoids per-frame hip bob when the subject crosses seams on stairs.
  offset=Mathf.SmoothDamp(offset,target,ref offsetVelocity,.085f);

  // Secondary holster motion: while casting without a weapon grip, the weapon
  // bone is blended toward a grip behind the chest.
  holster=Mathf.MoveTowards(holster,casting&&!combat.UsesWeaponGrip?1:0,Time.deltaTime*6);
  // Reapplied every frame. It is removed at the start of the next LateUpdate or in OnDisable.
  transform.position+=Vector3.up*offset;
  if(holster>0&&subject.weaponBone&&chest&&subject.appearance.weaponEquipped){
   var b=subject.weaponBone;
   var gripPos=chest.position-transform.forward*.25f-transform.up*.55f;
   var gripRot=transform.rotation*Quaternion.Euler(0,0,-35);
   // Holster weight moves 6 per second, so a full blend takes about 1/6 s.
   b.position=Vector3.Lerp(b.position,gripPos,holster);
   b.rotation=Quaternion.Slerp(b.rotation,gripRot,holster);
  }
 }
 /// <summary>
 /// Removes the applied lift so a disabled fitter leaves the body unshifted.
 /// </summary>
 void OnDisable(){ if(offset!=0) transform.position-=Vector3.up*offset; offset=0; holster=0; }
}}
