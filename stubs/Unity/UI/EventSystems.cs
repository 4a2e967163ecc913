// Stand-in for UnityEngine.EventSystems (Unity UI package): event system, pointer data, handler interfaces, written from src's calls.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    public partial class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() { return isActiveAndEnabled; }
    }

    public partial class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { currentInputModule = eventSystem ? eventSystem.GetComponent<BaseInputModule>() : null; }
        public BaseInputModule currentInputModule { get; private set; }
    }

    public partial struct RaycastResult
    {
        public GameObject gameObject;
        public int index;
        public int depth;
        public int sortingOrder;
        public Vector3 worldPosition;
        public Vector2 screenPosition;
    }

    public partial class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { eligibleForClick = true; }
        public Vector2 position;
        public Vector2 delta;
        public Vector2 pressPosition;
        public Vector2 scrollDelta;
        public InputButton button;
        public bool eligibleForClick;
        public bool dragging;
        public bool useDragThreshold = true;
        public int clickCount;
        public float clickTime;
        public GameObject pointerEnter;
        public GameObject pointerPress;
        public GameObject rawPointerPress;
        public GameObject pointerDrag;
        public RaycastResult pointerCurrentRaycast;
        public RaycastResult pointerPressRaycast;
        public List<GameObject> hovered = new List<GameObject>();
        // Overlay canvases need no camera for their conversions.
        public Camera pressEventCamera { get { return null; } }
    }

    public abstract partial class BaseInputModule : UIBehaviour { }

    public partial class StandaloneInputModule : BaseInputModule { }

    public partial class EventSystem : UIBehaviour
    {
        static EventSystem s_Current;
        GameObject m_Selected;
        public int pixelDragThreshold = 10;

        // Unity's current is the most recently enabled system; an inactive one hands over to any other live one.
        public static EventSystem current
        {
            get
            {
                if (s_Current && s_Current.isActiveAndEnabled) return s_Current;
                s_Current = null;
                foreach (var system in FindObjectsByType<EventSystem>(FindObjectsSortMode.None))
                {
                    if (system.isActiveAndEnabled) { s_Current = system; break; }
                }
                return s_Current;
            }
            set { s_Current = value; }
        }

        public GameObject currentSelectedGameObject { get { return m_Selected ? m_Selected : null; } }
        public bool alreadySelecting { get; private set; }

        public void SetSelectedGameObject(GameObject selected) { SetSelectedGameObject(selected, new BaseEventData(this)); }

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (alreadySelecting || selected == m_Selected) return;
            alreadySelecting = true;
            var previous = m_Selected;
            // Only the stored selection changes here. No OnDeselect or OnSelect events are sent,
            // whereas Unity sends OnDeselect to the old object and OnSelect to the new one.
            m_Selected = selected;
            // Input fields lose focus when the selection moves away from them, as in Unity.
            if (previous) PointerInput.Deselected(previous);
            alreadySelecting = false;
        }

        public bool IsPointerOverGameObject() { return IsPointerOverGameObject(-1); }

        public bool IsPointerOverGameObject(int pointerId)
        {
            // pointerId is ignored, and a fresh raycast at the mouse position decides the answer,
            // whereas Unity asks the input module whether that pointer's last raycast hit an
            // object.
            return PointerInput.RaycastAll(Input.mousePosition).Count > 0;
        }

        void Awake() { if (!s_Current) s_Current = this; }
        void OnEnable() { s_Current = this; }
        // The module reads the legacy Input each frame, as StandaloneInputModule does in EventSystem.Update.
        void Update() { if (current == this && GetComponent<BaseInputModule>()) PointerInput.Process(this); }
    }

    public static partial class ExecuteEvents
    {
        // The first object up the hierarchy with an enabled handler of type T receives the event.
        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (var t = root ? root.transform : null; t != null; t = t.parent)
            {
                foreach (var handler in t.GetComponents<T>())
                {
                    if (handler is Behaviour b && !b.isActiveAndEnabled) continue;
                    return t.gameObject;
                }
            }
            return null;
        }

        public static bool Execute<T>(GameObject target, BaseEventData data, System.Action<T, BaseEventData> functor) where T : IEventSystemHandler
        {
            if (!target) return false;
            bool any = false;
            foreach (var handler in target.GetComponents<T>())
            {
                if (handler is Behaviour b && !b.isActiveAndEnabled) continue;
                // A handler that throws stops the loop and the exception reaches the caller here,
                // whereas Unity's ExecuteEvents catches each handler's exception and logs it.
                functor(handler, data);
                any = true;
            }
            return any;
        }

        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData data, System.Action<T, BaseEventData> functor) where T : IEventSystemHandler
        {
            var target = GetEventHandler<T>(root);
            if (target) Execute(target, data, functor);
            return target;
        }
    }
}
