// Stand-in for the pointer processing of Unity's StandaloneInputModule and GraphicRaycaster (Unity UI package), written from src's calls.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    // Focused text fields take the typed characters each frame; both field kinds implement this.
    internal interface IHostTextField
    {
        bool HostFocused { get; }
        void HostKeys(string typed);
        void HostDeselect();
        void HostFill(string text, bool submit);
    }

    internal static class PointerInput
    {
        sealed class ButtonState
        {
            public PointerEventData data;
        }

        static readonly ButtonState[] s_Buttons = { new ButtonState(), new ButtonState(), new ButtonState() };
        static readonly List<GameObject> s_Hovered = new List<GameObject>();
        static Vector2 s_LastPosition;
        static bool s_HasLast;

        // Every raycast-target graphic under the point, top-most first (sorting order, then draw order), as GraphicRaycaster sorts.
        public static List<RaycastResult> RaycastAll(Vector2 screen)
        {
            var hits = new List<(Graphic g, int order, List<int> path)>();
            foreach (var g in Object.FindObjectsByType<Graphic>(FindObjectsSortMode.None))
            {
                if (!g || !g.isActiveAndEnabled || !g.raycastTarget) continue;
                if (g.canvasRenderer && g.canvasRenderer.cull) continue;
                var canvas = g.canvas;
                if (!canvas || !canvas.isActiveAndEnabled || !HasRaycaster(canvas)) continue;
                var rt = g.rectTransform;
                if (!rt || !RectTransformUtility.RectangleContainsScreenPoint(rt, screen, null)) continue;
                // Unity's Graphic.Raycast also consults each ICanvasRaycastFilter above the
                // graphic, such as an Image alpha threshold, and honours
                // CanvasGroup.blocksRaycasts; here only the rects of enabled masks cut hits away.
                if (!PassesClipping(rt, screen)) continue;
                hits.Add((g, SortingOf(canvas), DrawPath(rt)));
            }
            // Sorting layers are not compared here, unlike Unity's raycast comparer, which ranks
            // them before the sorting order.
            hits.Sort((a, b) =>
            {
                if (a.order != b.order) return b.order.CompareTo(a.order);
                return -ComparePaths(a.path, b.path);
            });
            var results = new List<RaycastResult>();
            for (int i = 0; i < hits.Count; i++)
            {
                // depth is the hierarchy depth here, where Unity stores the graphic's draw depth
                // within its canvas.
                results.Add(new RaycastResult
                {
                    gameObject = hits[i].g.gameObject, index = i, depth = hits[i].path.Count, sortingOrder = hits[i].order,
                    screenPosition = screen, worldPosition = new Vector3(screen.x, screen.y, 0f)
                });
            }
            return results;
        }

        // A raycaster on the graphic's canvas or on a canvas above it makes the graphic hittable.
        static bool HasRaycaster(Canvas canvas)
        {
            // Unity's GraphicRaycaster only hits graphics whose nearest canvas carries it, so a
            // nested canvas needs a raycaster of its own; this walk up the parents also accepts
            // one on an outer canvas.
            for (var t = canvas.transform; t != null; t = t.parent)
            {
                var raycaster = t.GetComponent<GraphicRaycaster>();
                if (raycaster && raycaster.enabled) return true;
            }
            return false;
        }

        static int SortingOf(Canvas canvas)
        {
            for (var c = canvas; c; c = c.ParentCanvas())
            {
                if (c.isRootCanvas || c.overrideSorting) return c.sortingOrder;
            }
            return 0;
        }

        // Masks (RectMask2D, Mask) above the graphic cut away hits outside their rects.
        static bool PassesClipping(RectTransform rt, Vector2 screen)
        {
            for (var t = rt.parent; t != null; t = t.parent)
            {
                var rect2D = t.GetComponent<RectMask2D>();
                var mask = t.GetComponent<Mask>();
                bool clips = (rect2D && rect2D.isActiveAndEnabled) || (mask && mask.isActiveAndEnabled);
                if (clips && t is RectTransform r && !RectTransformUtility.RectangleContainsScreenPoint(r, screen, null)) return false;
            }
            return true;
        }

        // Sibling indices from the root: later siblings and children draw over earlier ones.
        static List<int> DrawPath(Transform t)
        {
            var path = new List<int>();
            for (; t != null; t = t.parent) path.Insert(0, t.GetSiblingIndex());
            return path;
        }

        static int ComparePaths(List<int> a, List<int> b)
        {
            for (int i = 0; i < a.Count && i < b.Count; i++)
            {
                if (a[i] != b[i]) return a[i].CompareTo(b[i]);
            }
            return a.Count.CompareTo(b.Count);
        }

        // One frame of the standalone module: hover, three mouse buttons, drags, scroll and typed text.
        public static void Process(EventSystem system)
        {
            // Only the mouse is read here; Unity's module also turns touches into pointer events.
            Vector2 position = Input.mousePosition;
            Vector2 delta = s_HasLast ? position - s_LastPosition : Vector2.zero;
            s_LastPosition = position; s_HasLast = true;
            var hits = RaycastAll(position);
            var top = hits.Count > 0 ? hits[0].gameObject : null;
            var hover = new PointerEventData(system) { position = position, delta = delta };
            if (hits.Count > 0) hover.pointerCurrentRaycast = hits[0];
            Hover(top, hover);

            for (int b = 0; b < 3; b++)
            {
                var state = s_Buttons[b];
                if (Input.GetMouseButtonDown(b))
                {
                    state.data = new PointerEventData(system) { button = (PointerEventData.InputButton)b, position = position, pressPosition = position };
                    if (hits.Count > 0) { state.data.pointerCurrentRaycast = hits[0]; state.data.pointerPressRaycast = hits[0]; }
                    Press(system, top, state.data);
                }
                else if (state.data != null)
                {
                    var data = state.data;
                    data.position = position; data.delta = delta;
                    data.pointerCurrentRaycast = hits.Count > 0 ? hits[0] : new RaycastResult();
                    if (data.pointerDrag && !data.dragging && (!data.useDragThreshold || (position - data.pressPosition).sqrMagnitude >= system.pixelDragThreshold * system.pixelDragThreshold))
                    {
                        data.dragging = true;
                        ExecuteEvents.Execute<IBeginDragHandler>(data.pointerDrag, data, (h, e) => h.OnBeginDrag((PointerEventData)e));
                    }
                    if (data.dragging && data.pointerDrag && delta != Vector2.zero)
                    {
                        ExecuteEvents.Execute<IDragHandler>(data.pointerDrag, data, (h, e) => h.OnDrag((PointerEventData)e));
                    }
                    if (!Input.GetMouseButton(b)) { Release(top, data); state.data = null; }
                }
            }

            Vector2 scroll = Input.mouseScrollDelta;
            if (scroll != Vector2.zero && top)
            {
                var data = new PointerEventData(system) { position = position, scrollDelta = scroll };
                ExecuteEvents.ExecuteHierarchy<IScrollHandler>(top, data, (h, e) => h.OnScroll((PointerEventData)e));
            }

            // Unity's module also sends update-selected, move, submit and cancel events to the
            // selection each frame; here the selection only gets the typed text, through host text
            // fields.
            var selected = system.currentSelectedGameObject;
            string typed = Input.inputString ?? "";
            // Enter pressed as a key counts even when the host's key press put no character in inputString.
            if ((Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) && typed.IndexOf('\n') < 0 && typed.IndexOf('\r') < 0) typed += "\n";
            if (selected)
            {
                foreach (var field in selected.GetComponents<IHostTextField>())
                {
                    if (field.HostFocused) field.HostKeys(typed);
                }
            }
        }

        // Exit goes to what the pointer left, enter to what it reached, each along its ancestors as Unity sends them.
        static void Hover(GameObject top, PointerEventData data)
        {
            var now = new List<GameObject>();
            for (var t = top ? top.transform : null; t != null; t = t.parent) now.Add(t.gameObject);
            foreach (var old in s_Hovered.ToArray())
            {
                if (old && !now.Contains(old)) ExecuteEvents.Execute<IPointerExitHandler>(old, data, (h, e) => h.OnPointerExit((PointerEventData)e));
            }
            data.pointerEnter = top;
            foreach (var go in now)
            {
                if (!s_Hovered.Contains(go)) ExecuteEvents.Execute<IPointerEnterHandler>(go, data, (h, e) => h.OnPointerEnter((PointerEventData)e));
            }
            s_Hovered.Clear();
            s_Hovered.AddRange(now);
            data.hovered.AddRange(now);
        }

        static void Press(EventSystem system, GameObject top, PointerEventData data)
        {
            data.eligibleForClick = true;
            data.rawPointerPress = top;
            // Pressing elsewhere drops the selection unless the new target is selectable itself.
            var selectable = top ? SelectableAbove(top) : null;
            if (system && (!selectable || selectable.gameObject != system.currentSelectedGameObject)) system.SetSelectedGameObject(null, data);
            var pressed = ExecuteEvents.ExecuteHierarchy<IPointerDownHandler>(top, data, (h, e) => h.OnPointerDown((PointerEventData)e));
            if (!pressed) pressed = ExecuteEvents.GetEventHandler<IPointerClickHandler>(top);
            data.pointerPress = pressed;
            data.clickTime = Time.unscaledTime;
            // Unity also sends OnInitializePotentialDrag to this handler at the press; here it
            // hears nothing before OnBeginDrag.
            data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(top);
        }

        static void Release(GameObject top, PointerEventData data)
        {
            ExecuteEvents.Execute<IPointerUpHandler>(data.pointerPress, data, (h, e) => h.OnPointerUp((PointerEventData)e));
            var clickTarget = ExecuteEvents.GetEventHandler<IPointerClickHandler>(top);
            if (data.pointerPress && data.pointerPress == clickTarget && data.eligibleForClick)
            {
                // The count rises once on the data each press builds anew, so double clicks are
                // not counted across presses here; Unity keeps counting presses on the same target
                // that come within 0.3 seconds of the previous one.
                data.clickCount++;
                ExecuteEvents.Execute<IPointerClickHandler>(data.pointerPress, data, (h, e) => h.OnPointerClick((PointerEventData)e));
            }
            if (data.pointerDrag && data.dragging)
            {
                ExecuteEvents.ExecuteHierarchy<IDropHandler>(top, data, (h, e) => h.OnDrop((PointerEventData)e));
                ExecuteEvents.Execute<IEndDragHandler>(data.pointerDrag, data, (h, e) => h.OnEndDrag((PointerEventData)e));
            }
            data.dragging = false;
            data.pointerPress = null;
            data.pointerDrag = null;
        }

        static Selectable SelectableAbove(GameObject go)
        {
            for (var t = go.transform; t != null; t = t.parent)
            {
                var s = t.GetComponent<Selectable>();
                if (s) return s;
            }
            return null;
        }

        // The host's click: the same down/up/click sequence the module sends, at the centre of the target.
        public static void Click(GameObject target)
        {
            var system = EventSystem.current;
            Vector2 centre = ScreenCentre(target);
            var data = new PointerEventData(system) { position = centre, pressPosition = centre, button = PointerEventData.InputButton.Left };
            data.pointerCurrentRaycast = new RaycastResult { gameObject = target, screenPosition = centre };
            data.pointerPressRaycast = data.pointerCurrentRaycast;
            Press(system, target, data);
            Release(target, data);
        }

        public static Vector2 ScreenCentre(GameObject go)
        {
            var rt = go ? go.transform as RectTransform : null;
            if (!rt) return Vector2.zero;
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            Vector3 mid = (corners[0] + corners[2]) * 0.5f;
            return RectTransformUtility.WorldToScreenPoint(null, mid);
        }

        // Text fields lose focus when the selection moves away from them.
        public static void Deselected(GameObject previous)
        {
            foreach (var field in previous.GetComponents<IHostTextField>()) field.HostDeselect();
        }
    }
}
