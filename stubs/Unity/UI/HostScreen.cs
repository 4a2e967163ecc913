// Stand-in for what a player sees and does on screen: the host lists canvases' texts and controls and the last OnGUI's records, and clicks or types into them.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    // What each OnGUI pass drew; a host click named an IMGUI button makes it return true in the next pass.
    internal static class GuiRecorder
    {
        internal sealed class Record
        {
            public string kind, text, value;
            public Rect rect;   // screen pixels, top-left origin as IMGUI measures
            public bool enabled;
            public int depth, occurrence;
        }

        static List<Record> s_Pass = new List<Record>();
        static List<Record> s_Last = new List<Record>();
        static Record s_PendingClick;
        static readonly Array s_Keys = Enum.GetValues(typeof(KeyCode));

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Hook()
        {
            HostLoop.BeforeOnGUI -= Begin; HostLoop.BeforeOnGUI += Begin;
            HostLoop.AfterOnGUI -= End; HostLoop.AfterOnGUI += End;
        }

        internal static List<Record> Last { get { return s_Last; } }

        // GUI state starts fresh each frame, and Event.current carries this frame's key or mouse press as Unity's event pass would.
        static void Begin()
        {
            s_Pass = new List<Record>();
            GUI.color = Color.white; GUI.backgroundColor = Color.white; GUI.contentColor = Color.white;
            GUI.enabled = true; GUI.changed = false; GUI.depth = 0; GUI.matrix = Matrix4x4.identity;
            GuiLayoutFlow.Reset();
            // OnGUI gets one event per frame here: a Repaint, or the first key or mouse button
            // pressed this frame in KeyCode order. Unity instead calls OnGUI for a Layout event,
            // once for each input event and again for Repaint.
            var e = new Event { type = EventType.Repaint };
            Vector2 mouse = Input.mousePosition;
            e.mousePosition = new Vector2(mouse.x, Screen.height - mouse.y);
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) e.modifiers |= EventModifiers.Shift;
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) e.modifiers |= EventModifiers.Control;
            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) e.modifiers |= EventModifiers.Alt;
            foreach (KeyCode k in s_Keys)
            {
                if (k == KeyCode.None || !Input.GetKeyDown(k)) continue;
                if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6) { e.type = EventType.MouseDown; e.button = k - KeyCode.Mouse0; }
                else { e.type = EventType.KeyDown; e.keyCode = k; string typed = Input.inputString; e.character = string.IsNullOrEmpty(typed) ? '\0' : typed[0]; }
                break;
            }
            Event.current = e;
        }

        static void End()
        {
            s_Last = s_Pass;
            s_PendingClick = null;
            GuiLayoutFlow.Reset();
        }

        // Records one element and tells whether the host clicked it since the previous pass.
        public static bool Add(string kind, string text, Rect position, GUIStyle style, string value = null)
        {
            text = TextMetrics.Visible(text ?? "", style == null || style.richText);
            Vector3 a = GUI.matrix.MultiplyPoint3x4(new Vector3(position.xMin, position.yMin, 0f));
            Vector3 b = GUI.matrix.MultiplyPoint3x4(new Vector3(position.xMax, position.yMax, 0f));
            int occurrence = 0;
            foreach (var r in s_Pass) if (r.kind == kind && r.text == text) occurrence++;
            var rec = new Record { kind = kind, text = text, value = value, rect = Rect.MinMaxRect(a.x, a.y, b.x, b.y), enabled = GUI.enabled, depth = GUI.depth, occurrence = occurrence };
            s_Pass.Add(rec);
            var p = s_PendingClick;
            // A control reports a click only when the host picked its record in the previous pass
            // and this pass records it again with the same kind, text and count of earlier same
            // records, for example the second "OK" button. Unity tests the mouse position against
            // the rect instead.
            if (p != null && GUI.enabled && p.kind == kind && p.text == text && p.occurrence == occurrence)
            {
                s_PendingClick = null;
                return true;
            }
            return false;
        }

        public static float Slider(Rect position, float value, float left, float right)
        {
            Add("slider", value.ToString("0.##"), position, GUI.skin.horizontalSlider, value.ToString("0.##"));
            // The value is only clamped, so nothing in this stub ever moves the slider, while
            // Unity's slider follows mouse drags.
            return Mathf.Clamp(value, Mathf.Min(left, right), Mathf.Max(left, right));
        }

        public static bool Click(Record r)
        {
            if (!r.enabled) return false;
            s_PendingClick = r;
            return true;
        }
    }

    public static class HostScreen
    {
        sealed class Item
        {
            public float top, left;
            public string line;
        }

        // Texts and controls of active canvases and of the last OnGUI, top to bottom then left to right.
        public static List<string> Lines()
        {
            var items = new List<Item>();
            foreach (var canvas in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                if (!canvas || !canvas.isActiveAndEnabled || !canvas.isRootCanvas) continue;
                CollectCanvas(canvas, items);
            }
            foreach (var r in GuiRecorder.Last)
            {
                string line = r.kind == "button" ? "[button] " + r.text
                    : r.kind == "toggle" ? "[toggle " + r.value + "] " + r.text
                    : r.kind == "slider" ? "[slider] " + r.value
                    : r.text;
                if (string.IsNullOrWhiteSpace(r.text) && r.kind != "slider") continue;
                items.Add(new Item { top = r.rect.yMin, left = r.rect.xMin, line = line });
            }
            items.Sort((a, b) => Math.Abs(a.top - b.top) > 0.5f ? a.top.CompareTo(b.top) : a.left.CompareTo(b.left));
            var lines = new List<string>();
            foreach (var i in items) lines.Add(i.line);
            return lines;
        }

        static void CollectCanvas(Canvas canvas, List<Item> items)
        {
            var claimed = new HashSet<Graphic>();
            foreach (var button in canvas.GetComponentsInChildren<Button>())
            {
                if (!Showing(button)) continue;
                string label = Label(button.gameObject, claimed);
                Add(items, button.transform as RectTransform, canvas, "[button] " + (string.IsNullOrWhiteSpace(label) ? button.name : label));
            }
            foreach (var field in canvas.GetComponentsInChildren<TMP_InputField>())
            {
                if (!Showing(field)) continue;
                if (field.textComponent) claimed.Add(field.textComponent);
                if (field.placeholder) claimed.Add(field.placeholder);
                string hint = field.placeholder is TMP_Text p ? p.text : "";
                Add(items, field.transform as RectTransform, canvas, "[input] " + field.name + ": " + (field.text.Length > 0 ? Shown(field.textComponent) : "(" + hint + ")"));
            }
            foreach (var field in canvas.GetComponentsInChildren<InputField>())
            {
                if (!Showing(field)) continue;
                if (field.textComponent) claimed.Add(field.textComponent);
                if (field.placeholder) claimed.Add(field.placeholder);
                string hint = field.placeholder is Text p ? p.text : "";
                Add(items, field.transform as RectTransform, canvas, "[input] " + field.name + ": " + (field.text.Length > 0 ? field.textComponent ? field.textComponent.text : "" : "(" + hint + ")"));
            }
            foreach (var graphic in canvas.GetComponentsInChildren<Graphic>())
            {
                if (claimed.Contains(graphic) || !graphic.isActiveAndEnabled || graphic.color.a <= 0.01f) continue;
                string text = graphic is TMP_Text t ? t.HostVisibleText : graphic is Text u ? TextMetrics.Visible(u.text, u.supportRichText) : null;
                if (string.IsNullOrWhiteSpace(text) || Clipped(graphic.rectTransform)) continue;
                Add(items, graphic.rectTransform, canvas, text.Trim());
            }
        }

        static string Shown(TMP_Text t) { return t ? t.HostVisibleText : ""; }

        static bool Showing(Behaviour b) { return b && b.isActiveAndEnabled && !Clipped(b.transform as RectTransform); }

        // The first visible text inside a control is its label, and is not listed again on its own.
        static string Label(GameObject control, HashSet<Graphic> claimed)
        {
            foreach (var g in control.GetComponentsInChildren<Graphic>())
            {
                string text = g is TMP_Text t ? t.HostVisibleText : g is Text u ? TextMetrics.Visible(u.text, u.supportRichText) : null;
                if (text == null) continue;
                claimed.Add(g);
                if (!string.IsNullOrWhiteSpace(text)) return text.Trim();
            }
            return null;
        }

        // Fully outside a RectMask2D or Mask above it (a scrolled-away chat line) counts as not shown.
        static bool Clipped(RectTransform rt)
        {
            if (!rt) return true;
            Rect own = ScreenRect(rt, null);
            for (var t = rt.parent; t != null; t = t.parent)
            {
                var m2 = t.GetComponent<RectMask2D>();
                var m = t.GetComponent<Mask>();
                if (!((m2 && m2.isActiveAndEnabled) || (m && m.isActiveAndEnabled)) || !(t is RectTransform mr)) continue;
                if (!ScreenRect(mr, null).Overlaps(own)) return true;
            }
            return false;
        }

        // Screen rect with a top-left origin, matching IMGUI's; canvases off the overlay go through their camera.
        static Rect ScreenRect(RectTransform rt, Canvas canvas)
        {
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            Camera cam = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? (canvas.worldCamera ? canvas.worldCamera : Camera.main) : null;
            Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, corners[0]), b = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
            float h = Screen.height;
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), h - Mathf.Max(a.y, b.y), Mathf.Max(a.x, b.x), h - Mathf.Min(a.y, b.y));
        }

        static void Add(List<Item> items, RectTransform rt, Canvas canvas, string line)
        {
            Rect r = ScreenRect(rt, canvas);
            items.Add(new Item { top = r.yMin, left = r.xMin, line = line });
        }

        // Exact name or label first, then one that contains the argument; uGUI controls before IMGUI ones.
        public static bool Click(string nameOrLabel)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                bool exact = pass == 0;
                foreach (var target in ClickTargets())
                {
                    string label = Label(target, new HashSet<Graphic>());
                    if (!Matches(target.name, nameOrLabel, exact) && !Matches(label, nameOrLabel, exact)) continue;
                    PointerInput.Click(target);
                    return true;
                }
                foreach (var r in GuiRecorder.Last)
                {
                    if ((r.kind == "button" || r.kind == "toggle") && Matches(r.text.Trim(), nameOrLabel, exact) && GuiRecorder.Click(r)) return true;
                }
            }
            return false;
        }

        // Fills a text field found by its object name or hint; a trailing newline submits it as Enter would.
        public static bool Type(string name, string text)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (var canvas in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                {
                    if (!canvas || !canvas.isActiveAndEnabled) continue;
                    foreach (var field in canvas.GetComponentsInChildren<Selectable>())
                    {
                        if (!(field is IHostTextField host) || !field.isActiveAndEnabled) continue;
                        string hint = field is TMP_InputField t && t.placeholder is TMP_Text tp ? tp.text : field is InputField u && u.placeholder is Text up ? up.text : null;
                        if (!Matches(field.name, name, pass == 0) && !Matches(hint, name, pass == 0)) continue;
                        bool submit = text.EndsWith("\n");
                        host.HostFill(submit ? text.TrimEnd('\n', '\r') : text, submit);
                        return true;
                    }
                }
            }
            return false;
        }

        static bool Matches(string candidate, string wanted, bool exact)
        {
            if (string.IsNullOrEmpty(candidate) || string.IsNullOrEmpty(wanted)) return false;
            return exact ? string.Equals(candidate, wanted, StringComparison.OrdinalIgnoreCase) : candidate.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        static IEnumerable<GameObject> ClickTargets()
        {
            foreach (var canvas in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                if (!canvas || !canvas.isActiveAndEnabled || !canvas.isRootCanvas) continue;
                foreach (var handler in canvas.GetComponentsInChildren<IPointerClickHandler>())
                {
                    if (handler is Behaviour b && b.isActiveAndEnabled && !(b is Selectable s && !s.IsInteractable())) yield return b.gameObject;
                }
            }
        }
    }
}
