// Stand-in for UnityEngine.UI's Selectable, Button, ScrollRect and InputField (Unity UI package), written from src's calls.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock
        {
            get
            {
                return new ColorBlock
                {
                    normalColor = new Color32(255, 255, 255, 255), highlightedColor = new Color32(245, 245, 245, 255), pressedColor = new Color32(200, 200, 200, 255),
                    selectedColor = new Color32(245, 245, 245, 255), disabledColor = new Color32(200, 200, 200, 128), colorMultiplier = 1f, fadeDuration = 0.1f
                };
            }
        }
    }

    public partial struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
        public static Navigation defaultNavigation { get { return new Navigation { mode = Mode.Automatic }; } }
    }

    public partial class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public enum Transition { None = 0, ColorTint = 1, SpriteSwap = 2, Animation = 3 }

        bool m_Interactable = true;
        ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        Graphic m_TargetGraphic;
        bool m_Hovered, m_Pressed;
        public Transition transition = Transition.ColorTint;
        public Navigation navigation = Navigation.defaultNavigation;

        /// <summary>
        /// Unlike Unity, turning interactable off here does not clear the EventSystem selection
        /// when this object is the selected one.
        /// </summary>
        public bool interactable { get { return m_Interactable; } set { m_Interactable = value; Tint(); } }
        public ColorBlock colors { get { return m_Colors; } set { m_Colors = value; Tint(); } }
        public Graphic targetGraphic { get { return m_TargetGraphic; } set { m_TargetGraphic = value; Tint(); } }

        /// <summary>
        /// CanvasGroup interactable flags are not checked here, unlike Unity, which also requires
        /// every parent group to allow interaction.
        /// </summary>
        public virtual bool IsInteractable() { return m_Interactable; }

        protected bool IsSelected() { var es = EventSystem.current; return es && es.currentSelectedGameObject == gameObject; }

        public virtual void Select()
        {
            var es = EventSystem.current;
            if (es && !es.alreadySelecting) es.SetSelectedGameObject(gameObject);
            Tint();
        }

        // The tint multiplies the target graphic through its renderer, leaving Graphic.color alone, as ColorTint does.
        void Tint()
        {
            // SpriteSwap and Animation do nothing in this stub, where Unity swaps sprites or fires
            // animator triggers.
            if (transition != Transition.ColorTint || !m_TargetGraphic) return;
            Color c = !IsInteractable() ? m_Colors.disabledColor : m_Pressed ? m_Colors.pressedColor : m_Hovered ? m_Colors.highlightedColor : IsSelected() ? m_Colors.selectedColor : m_Colors.normalColor;
            // The color is set at once and fadeDuration is ignored, where Unity cross-fades over
            // that time.
            m_TargetGraphic.canvasRenderer.SetColor(c * m_Colors.colorMultiplier);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None) Select();
            m_Pressed = true; Tint();
        }

        public virtual void OnPointerUp(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) { m_Pressed = false; Tint(); } }
        public virtual void OnPointerEnter(PointerEventData eventData) { m_Hovered = true; Tint(); }
        public virtual void OnPointerExit(PointerEventData eventData) { m_Hovered = false; Tint(); }
    }

    public partial class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public partial class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            Press();
        }

        /// <summary>
        /// Only the click fires here; Unity's Button also flashes the pressed color after a submit.
        /// </summary>
        public virtual void OnSubmit(BaseEventData eventData) { Press(); }

        void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    public partial class ScrollRect : UIBehaviour, IScrollHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }

        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal = true;
        public bool vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;
        /// <summary>
        /// velocity is only stored and cleared, so nothing moves the content after a drag, unlike
        /// Unity's inertia.
        /// </summary>
        public Vector2 velocity;
        public ScrollRectEvent onValueChanged = new ScrollRectEvent();
        Vector2 m_DragStartContent, m_DragStartPointer;

        public partial class ScrollRectEvent : UnityEvent<Vector2> { }

        RectTransform viewRect { get { return viewport ? viewport : transform as RectTransform; } }

        // Content and view rects, both in the view's space.
        void Bounds(out Rect view, out Rect content)
        {
            view = viewRect.rect;
            var corners = new Vector3[4];
            this.content.GetWorldCorners(corners);
            Vector3 a = viewRect.InverseTransformPoint(corners[0]), b = viewRect.InverseTransformPoint(corners[2]);
            content = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        public float verticalNormalizedPosition
        {
            get
            {
                if (!content) return 0f;
                Bounds(out Rect view, out Rect c);
                if (c.height <= view.height) return view.yMin > c.yMin ? 1f : 0f;
                return (view.yMin - c.yMin) / (c.height - view.height);
            }
            set { SetNormalized(value, 1); }
        }

        public float horizontalNormalizedPosition
        {
            get
            {
                if (!content) return 0f;
                Bounds(out Rect view, out Rect c);
                if (c.width <= view.width) return view.xMin > c.xMin ? 1f : 0f;
                return (view.xMin - c.xMin) / (c.width - view.width);
            }
            set { SetNormalized(value, 0); }
        }

        public Vector2 normalizedPosition
        {
            get { return new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition); }
            set { SetNormalized(value.x, 0); SetNormalized(value.y, 1); }
        }

        void SetNormalized(float value, int axis)
        {
            if (!content) return;
            Bounds(out Rect view, out Rect c);
            float shift = axis == 0 ? view.xMin - value * (c.width - view.width) - c.xMin : view.yMin - value * (c.height - view.height) - c.yMin;
            if (Mathf.Abs(shift) < 0.0001f) return;
            Vector2 p = content.anchoredPosition;
            if (axis == 0) p.x += shift; else p.y += shift;
            content.anchoredPosition = p;
            onValueChanged.Invoke(normalizedPosition);
        }

        public void StopMovement() { velocity = Vector2.zero; }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || !content) return;
            Vector2 delta = data.scrollDelta;
            delta.y *= -1f;
            if (vertical && !horizontal) { if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x; delta.x = 0f; }
            if (horizontal && !vertical) { if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y; delta.y = 0f; }
            Move(content.anchoredPosition + delta * scrollSensitivity);
        }

        public virtual void OnBeginDrag(PointerEventData data)
        {
            if (!content || data.button != PointerEventData.InputButton.Left) return;
            m_DragStartContent = content.anchoredPosition;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, data.position, data.pressEventCamera, out m_DragStartPointer);
        }

        public virtual void OnDrag(PointerEventData data)
        {
            if (!content || data.button != PointerEventData.InputButton.Left) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, data.position, data.pressEventCamera, out Vector2 pointer)) return;
            Move(m_DragStartContent + (pointer - m_DragStartPointer));
        }

        public virtual void OnEndDrag(PointerEventData data) { }

        void Move(Vector2 position)
        {
            Vector2 old = content.anchoredPosition;
            if (!horizontal) position.x = old.x;
            if (!vertical) position.y = old.y;
            content.anchoredPosition = position;
            // Elastic is clamped at once like Clamped, so content never overshoots and springs
            // back as it does in Unity.
            if (movementType != MovementType.Unrestricted) Clamp();
            if (content.anchoredPosition != old) onValueChanged.Invoke(normalizedPosition);
        }

        // Content smaller than the view counts as view-sized around its pivot; otherwise it may not leave a gap at either edge.
        void Clamp()
        {
            Bounds(out Rect view, out Rect c);
            Vector2 pivot = content.pivot, offset = Vector2.zero;
            float ex = view.width - c.width, ey = view.height - c.height;
            if (ex > 0f) c = new Rect(c.x - ex * pivot.x, c.y, c.width + ex, c.height);
            if (ey > 0f) c = new Rect(c.x, c.y - ey * pivot.y, c.width, c.height + ey);
            if (horizontal) { float min = view.xMin - c.xMin, max = view.xMax - c.xMax; if (min < -0.001f) offset.x = min; else if (max > 0.001f) offset.x = max; }
            if (vertical) { float min = view.yMin - c.yMin, max = view.yMax - c.yMax; if (min < -0.001f) offset.y = min; else if (max > 0.001f) offset.y = max; }
            if (offset != Vector2.zero) content.anchoredPosition += offset;
        }

        // Clamped content follows size changes at once, as ScrollRect's LateUpdate does.
        void LateUpdate() { if (content && movementType == MovementType.Clamped) Clamp(); }
    }

    // Editing shared by both input fields: characters typed while focused, backspace, and Enter ending a single-line edit.
    internal static class FieldEditing
    {
        public static string Apply(string text, string typed, int limit, bool multiLine, bool integer, out bool submit)
        {
            submit = false;
            var sb = new System.Text.StringBuilder(text ?? "");
            foreach (char c in typed)
            {
                if (c == '\b') { if (sb.Length > 0) sb.Length--; continue; }
                if (c == '\n' || c == '\r')
                {
                    if (!multiLine) { submit = true; break; }
                    if (limit <= 0 || sb.Length < limit) sb.Append('\n');
                    continue;
                }
                if (char.IsControl(c)) continue;
                if (integer && !(char.IsDigit(c) || (c == '-' && sb.Length == 0))) continue;
                if (limit > 0 && sb.Length >= limit) continue;
                sb.Append(c);
            }
            return sb.ToString();
        }

        public static string Shown(string text, bool password) { return password ? new string('*', (text ?? "").Length) : text; }
    }

    public partial class InputField : Selectable, IHostTextField, IPointerClickHandler
    {
        public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }
        public partial class SubmitEvent : UnityEvent<string> { }
        public partial class EndEditEvent : UnityEvent<string> { }
        public partial class OnChangeEvent : UnityEvent<string> { }

        string m_Text = "";
        Text m_TextComponent;
        Graphic m_Placeholder;
        bool m_Focused, m_DropFocus;
        public ContentType contentType = ContentType.Standard;
        public LineType lineType = LineType.SingleLine;
        public int characterLimit;
        public bool readOnly;
        public SubmitEvent onSubmit = new SubmitEvent();
        public EndEditEvent onEndEdit = new EndEditEvent();
        public OnChangeEvent onValueChanged = new OnChangeEvent();

        public Text textComponent { get { return m_TextComponent; } set { m_TextComponent = value; Show(); } }
        public Graphic placeholder { get { return m_Placeholder; } set { m_Placeholder = value; Show(); } }
        public bool isFocused { get { return m_Focused; } }

        public string text
        {
            get { return m_Text; }
            set
            {
                value = value ?? "";
                if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
                if (m_Text == value) return;
                m_Text = value; Show(); onValueChanged.Invoke(m_Text);
            }
        }

        void Show()
        {
            if (m_TextComponent) m_TextComponent.text = FieldEditing.Shown(m_Text, contentType == ContentType.Password || contentType == ContentType.Pin);
            if (m_Placeholder) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        public void ActivateInputField() { if (!IsActive() || !IsInteractable()) return; m_Focused = true; m_DropFocus = false; Select(); }
        public void DeactivateInputField()
        {
            if (!m_Focused) return;
            m_Focused = false;
            onEndEdit.Invoke(m_Text);
        }

        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField(); }

        bool IHostTextField.HostFocused { get { return m_Focused && !readOnly; } }
        void IHostTextField.HostDeselect() { DeactivateInputField(); }
        void IHostTextField.HostKeys(string typed)
        {
            if (m_DropFocus) { m_DropFocus = false; DeactivateInputField(); return; }
            // Only IntegerNumber filters characters here; DecimalNumber, Alphanumeric, Name,
            // EmailAddress and Pin accept anything, where Unity validates each of them.
            text = FieldEditing.Apply(m_Text, typed, characterLimit, lineType == LineType.MultiLineNewline, contentType == ContentType.IntegerNumber, out bool submit);
            // The focus ends a frame later, so scripts reading isFocused this frame still see the Enter.
            if (submit) { onSubmit.Invoke(m_Text); m_DropFocus = true; }
        }
        void IHostTextField.HostFill(string value, bool submit)
        {
            ActivateInputField();
            text = value;
            if (submit) { onSubmit.Invoke(m_Text); DeactivateInputField(); }
        }
    }
}
