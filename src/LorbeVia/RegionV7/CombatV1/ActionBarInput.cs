/*
 * Routes action-bar pointer input to StudyCombat. ActionBarInput ticks bar input each frame while
 * combat is ready. Each ActionBarDragHandle forwards drag begin, move and drop, and clears its
 * slot on a right click. An open drag is cancelled when the drag ends, when either component is
 * disabled, or when the application loses focus.
 */
namespace MeldeMex.LorbeVia.RegionV7.CombatV1;
using UnityEngine;

[DefaultExecutionOrder(100)]
public sealed class ActionBarInput : MonoBehaviour {
    public StudyCombat combat;
    void Update() { if (combat && combat.Ready) combat.TickBarInput(); }
    void OnApplicationFocus(bool focused) { if (!focused && combat) combat.CancelBarDrag(); }
    void OnDisable() { if (combat) combat.CancelBarDrag(); }
}
public sealed class ActionBarDragHandle : MonoBehaviour, UnityEngine.EventSystems.IBeginDragHandler,
        UnityEngine.EventSystems.IDragHandler, UnityEngine.EventSystems.IEndDragHandler,
        UnityEngine.EventSystems.IDropHandler,
        UnityEngine.EventSystems.IPointerClickHandler {
    public StudyCombat combat;
    public int slot = -1;
    public string abilityId;
    bool dragging;
    /// <summary>
    /// dragging only turns true when BeginBarDrag accepts, so OnDrag and the cancel in OnEndDrag do
    /// nothing for a refused drag.
    /// </summary>
    public void OnBeginDrag(UnityEngine.EventSystems.PointerEventData e) { if (combat) dragging = combat.BeginBarDrag(this, e); }
    public void OnDrag(UnityEngine.EventSystems.PointerEventData e) { if (dragging && combat) combat.MoveBarDrag(e); }
    public void OnEndDrag(UnityEngine.EventSystems.PointerEventData e) {
        // Clearing eligibleForClick stops the release that ends a drag from also reaching
        // OnPointerClick.
        e.eligibleForClick = false;
        if (combat) combat.TraceBarInput("end " + slot + " " + abilityId);
        if (dragging && combat) combat.CancelBarDrag();
        dragging = false;
    }
    /// <summary>
    /// OnDrop fires on the handle under the pointer, so this slot is the destination; handles with
    /// a negative slot take no drops.
    /// </summary>
    public void OnDrop(UnityEngine.EventSystems.PointerEventData e) { if (combat && slot >= 0) combat.DropBarDrag(slot, e); }
    public void OnPointerClick(UnityEngine.EventSystems.PointerEventData e) {
        // Only a right click on a real slot clears it, and never while the bar is locked.
        if (e.button != UnityEngine.EventSystems.PointerEventData.InputButton.Right || slot < 0 || !combat || combat.BarLocked) return;
        combat.AssignBarSlot(slot, ""); combat.Say("Slot cleared · the skill stays in your spellbook");
    }
    void OnDisable() { if (dragging && combat) combat.CancelBarDrag(); dragging = false; }
}
