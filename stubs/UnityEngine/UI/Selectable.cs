// Stand-in for UnityEngine.UI's controls: Selectable, Button, Toggle, Slider, Dropdown, InputField and ScrollRect.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        [SerializeField] bool m_Interactable = true;
        [SerializeField] Graphic m_TargetGraphic;
        internal bool pointerInside, hasSelection;

        /// <summary>Turning it off drops the selection when it is the selected object.</summary>
        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value) return;
                m_Interactable = value;
                if (!value && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                    EventSystem.current.SetSelectedGameObject(null);
            }
        }
        public Graphic targetGraphic { get => m_TargetGraphic; set => m_TargetGraphic = value; }

        /// <summary>Interactable itself and under no enabled CanvasGroup that forbids interaction.</summary>
        public virtual bool IsInteractable() => m_Interactable && CanvasGroup.InteractableAt(transform);

        public virtual void Select()
        {
            if (EventSystem.current == null || EventSystem.current.alreadySelecting) return;
            EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public virtual void OnPointerEnter(PointerEventData eventData) => pointerInside = true;
        public virtual void OnPointerExit(PointerEventData eventData) => pointerInside = false;
        public virtual void OnSelect(BaseEventData eventData) => hasSelection = true;
        public virtual void OnDeselect(BaseEventData eventData) => hasSelection = false;

        protected override void OnDisable() { pointerInside = hasSelection = false; base.OnDisable(); }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }

        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        void Press() { if (IsActive() && IsInteractable()) m_OnClick.Invoke(); }

        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Press(); }
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }

        [SerializeField] bool m_IsOn;
        public ToggleEvent onValueChanged = new ToggleEvent();
        /// <summary>The checkmark: shown (its renderer's alpha 1) while on, hidden while off.</summary>
        public Graphic graphic;

        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        void Set(bool value, bool notify)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            ShowCheckmark();
            if (notify) onValueChanged.Invoke(value);
        }

        void ShowCheckmark()
        {
            var renderer = graphic != null ? graphic.GetComponent<CanvasRenderer>() : null;
            if (renderer != null) renderer.alpha = m_IsOn ? 1 : 0;
        }

        protected override void OnEnable() { base.OnEnable(); ShowCheckmark(); }

        void Flip() { if (IsActive() && IsInteractable()) isOn = !isOn; }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Flip(); }
        public virtual void OnSubmit(BaseEventData eventData) => Flip();
    }

    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }

        [SerializeField] float m_MinValue, m_MaxValue = 1, m_Value;
        [SerializeField] bool m_WholeNumbers;
        [SerializeField] SliderEvent m_OnValueChanged = new SliderEvent();
        [SerializeField] RectTransform m_FillRect, m_HandleRect;

        /// <summary>The fill stretches from the left to the value; the handle sits at the value.</summary>
        public RectTransform fillRect { get => m_FillRect; set { m_FillRect = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value, true); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value, true); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value, true); } }
        public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        /// <summary>Clamped to the range (and rounded with wholeNumbers); a change raises onValueChanged.</summary>
        public virtual float value { get => m_Value; set => Set(value, true); }
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float input, bool notify)
        {
            float next = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            if (m_WholeNumbers) next = (float)Math.Round(next);
            if (next == m_Value) return;
            m_Value = next;
            UpdateVisuals();
            if (notify) m_OnValueChanged.Invoke(next);
        }

        void UpdateVisuals()
        {
            float t = m_MaxValue != m_MinValue ? Mathf.InverseLerp(m_MinValue, m_MaxValue, m_Value) : 0;
            if (m_FillRect != null) { m_FillRect.anchorMin = Vector2.zero; m_FillRect.anchorMax = new Vector2(t, 1); }
            if (m_HandleRect != null) { m_HandleRect.anchorMin = new Vector2(t, m_HandleRect.anchorMin.y); m_HandleRect.anchorMax = new Vector2(t, m_HandleRect.anchorMax.y); }
        }

        protected override void OnEnable() { base.OnEnable(); UpdateVisuals(); }
    }

    public class Dropdown : Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] string m_Text;
            [SerializeField] Sprite m_Image;
            public OptionData() { }
            public OptionData(string text) { m_Text = text; }
            public OptionData(string text, Sprite image) { m_Text = text; m_Image = image; }
            public string text { get => m_Text; set => m_Text = value; }
            public Sprite image { get => m_Image; set => m_Image = value; }
        }

        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] Text m_CaptionText;
        [SerializeField] RectTransform m_Template;
        [SerializeField] Text m_ItemText;
        [SerializeField] List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] int m_Value;
        [SerializeField] DropdownEvent m_OnValueChanged = new DropdownEvent();
        internal bool expanded;

        public Text captionText { get => m_CaptionText; set { m_CaptionText = value; RefreshShownValue(); } }
        /// <summary>The list's template and its item label, held as configured (the stand-in builds no list).</summary>
        public RectTransform template { get => m_Template; set => m_Template = value; }
        public Text itemText { get => m_ItemText; set => m_ItemText = value; }
        public List<OptionData> options { get => m_Options; set { m_Options = value; RefreshShownValue(); } }
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        /// <summary>Clamped to the options; a change shows the option in the caption and raises onValueChanged.</summary>
        public int value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);

        void Set(int input, bool notify)
        {
            int next = m_Options.Count == 0 ? 0 : Mathf.Clamp(input, 0, m_Options.Count - 1);
            if (next == m_Value) return;
            m_Value = next;
            RefreshShownValue();
            if (notify) m_OnValueChanged.Invoke(next);
        }

        public void RefreshShownValue()
        {
            OptionData shown = m_Options.Count > 0 ? m_Options[Mathf.Clamp(m_Value, 0, m_Options.Count - 1)] : null;
            if (m_CaptionText != null) m_CaptionText.text = shown?.text ?? "";
        }

        public void AddOptions(List<string> options)
        {
            foreach (string option in options) m_Options.Add(new OptionData(option));
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            m_Options.Clear();
            m_Value = 0;
            RefreshShownValue();
        }

        /// <summary>Opens the option list (the stand-in keeps only that it is open).</summary>
        public void Show() { if (IsActive() && IsInteractable()) expanded = true; }
        public void Hide() => expanded = false;

        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Show(); }
        public virtual void OnSubmit(BaseEventData eventData) => Show();
        public virtual void OnCancel(BaseEventData eventData) => Hide();

        protected override void Start() { base.Start(); RefreshShownValue(); }
        protected override void OnDisable() { expanded = false; base.OnDisable(); }
    }

    public class InputField : Selectable
    {
        [SerializeField] Text m_TextComponent;
        public Text textComponent { get => m_TextComponent; set => m_TextComponent = value; }
    }

    /// <summary>Scrolls its content inside the viewport: normalized positions read and move the content; velocity moves it and slows down.</summary>
    public class ScrollRect : UIBehaviour
    {
        [SerializeField] RectTransform m_Content, m_Viewport;
        [SerializeField] bool m_Horizontal = true, m_Vertical = true;
        [SerializeField] float m_DecelerationRate = .135f;

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public bool horizontal { get => m_Horizontal; set => m_Horizontal = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }
        public Vector2 velocity { get; set; }

        public float horizontalNormalizedPosition { get => Normalized(0); set => SetNormalized(value, 0); }
        public float verticalNormalizedPosition { get => Normalized(1); set => SetNormalized(value, 1); }
        public Vector2 normalizedPosition
        {
            get => new Vector2(Normalized(0), Normalized(1));
            set { SetNormalized(value.x, 0); SetNormalized(value.y, 1); }
        }

        RectTransform View => m_Viewport != null ? m_Viewport : transform as RectTransform;

        /// <summary>The content's extent and the view's along one axis, in the view's space.</summary>
        void Extents(int axis, out float contentMin, out float contentSize, out float viewMin, out float viewSize)
        {
            RectTransform view = View;
            var corners = new Vector3[4];
            m_Content.GetWorldCorners(corners);
            contentMin = float.MaxValue;
            float contentMax = float.MinValue;
            foreach (Vector3 corner in corners)
            {
                Vector3 p = view.InverseTransformPoint(corner);
                float v = axis == 0 ? p.x : p.y;
                contentMin = Mathf.Min(contentMin, v); contentMax = Mathf.Max(contentMax, v);
            }
            contentSize = contentMax - contentMin;
            Rect r = view.rect;
            viewMin = axis == 0 ? r.xMin : r.yMin;
            viewSize = axis == 0 ? r.width : r.height;
        }

        float Normalized(int axis)
        {
            if (m_Content == null || View == null) return 0;
            Extents(axis, out float contentMin, out float contentSize, out float viewMin, out float viewSize);
            if (contentSize <= viewSize) return viewMin > contentMin ? 1 : 0;
            return (viewMin - contentMin) / (contentSize - viewSize);
        }

        void SetNormalized(float value, int axis)
        {
            if (m_Content == null || View == null) return;
            Extents(axis, out float contentMin, out float contentSize, out float viewMin, out float viewSize);
            float shift = viewMin - value * (contentSize - viewSize) - contentMin;
            if (Mathf.Abs(shift) < .001f) return;
            Vector3 world = View.TransformVector(axis == 0 ? new Vector3(shift, 0, 0) : new Vector3(0, shift, 0));
            Vector3 local = m_Content.parent != null ? m_Content.parent.InverseTransformVector(world) : world;
            m_Content.anchoredPosition += new Vector2(local.x, local.y);
        }

        protected virtual void LateUpdate()
        {
            if (m_Content == null || velocity.sqrMagnitude < 1e-6f) return;
            float dt = Time.unscaledDeltaTime;
            Vector2 v = new Vector2(m_Horizontal ? velocity.x : 0, m_Vertical ? velocity.y : 0);
            m_Content.anchoredPosition += v * dt;
            velocity = v * Mathf.Pow(m_DecelerationRate, dt);
            if (velocity.magnitude < 1) velocity = Vector2.zero;
            for (int axis = 0; axis < 2; axis++)
            {
                float n = Normalized(axis);
                Extents(axis, out _, out float contentSize, out _, out float viewSize);
                if (contentSize <= viewSize || n >= 0 && n <= 1) continue;
                SetNormalized(Mathf.Clamp01(n), axis);
                velocity = axis == 0 ? new Vector2(0, velocity.y) : new Vector2(velocity.x, 0);
            }
        }
    }
}
