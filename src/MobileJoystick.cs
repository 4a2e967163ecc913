/*
 * Turns pointer drags on a panel into a direction vector: pointer down and drag both map the
 * pointer into the panel's local space, and release snaps the vector and knob back to zero.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MeldeMex
{
    /// <summary>
    /// On-screen joystick. Attach it to a background RectTransform; assign a child
    /// "knob" RectTransform. Direction is exposed as Value (-1..1 each axis).
    /// </summary>
    public class MobileJoystick : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        public static MobileJoystick Active;

        public Vector2 Value { get; private set; }
        public float Magnitude => Value.magnitude;
        public RectTransform knob;

        RectTransform rect;

        void Awake()
        {
            // The most recently awakened joystick becomes Active.
            Active = this;
            rect = transform as RectTransform;
        }

        public void OnPointerDown(PointerEventData e) { OnDrag(e); }

        public void OnDrag(PointerEventData e)
        {
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, e.position, e.pressEventCamera, out var local)) return;
            Vector2 half = rect.rect.size * 0.5f;
            // With a centred pivot, a point 30 units right of centre on a 120-wide panel gives x =
            // 0.5.
            Value = new Vector2(local.x / half.x, local.y / half.y);
            // Corners would reach length 1.41, so longer vectors are cut back onto the unit
            // circle.
            if (Value.sqrMagnitude > 1f) Value = Value.normalized;
            if (knob) knob.anchoredPosition = Value * 44f;          // visible thumb travel
        }

        public void OnPointerUp(PointerEventData e)
        {
            Value = Vector2.zero;
            if (knob) knob.anchoredPosition = Vector2.zero;
        }
    }
}
