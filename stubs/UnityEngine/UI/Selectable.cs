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

        /// <summary>
        /// These handlers are empty here, unlike Unity's Selectable, which tracks pointer and
        /// selection state in them to drive its colour or sprite transitions.
        /// </summary>
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }

        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        void Press() { if (IsActive() && IsInteractable()) m_OnClick.Invoke(); }

        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Press(); }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }

        [SerializeField] bool m_IsOn;
        public ToggleEvent onValueChanged = new ToggleEvent();
        /// <summary>
        /// graphic is never touched when isOn changes in this stub, unlike Unity's Toggle, which
        /// shows or hides it; there is also no toggle group.
        /// </summary>
        public Graphic graphic;

        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        void Set(bool value, bool notify)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (notify) onValueChanged.Invoke(value);
        }

        void Flip() { if (IsActive() && IsInteractable()) isOn = !isOn; }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Flip(); }
    }

    /// <summary>
    /// This stub slider takes no pointer drag, so only its value setters move it, unlike Unity's;
    /// its fill also always grows from the left.
    /// </summary>
    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }

        [SerializeField] float m_MinValue, m_MaxValue = 1, m_Value;
        [SerializeField] SliderEvent m_OnValueChanged = new SliderEvent();
        [SerializeField] RectTransform m_FillRect, m_HandleRect;

        /// <summary>The fill stretches from the left to the value; the handle sits at the value.</summary>
        public RectTransform fillRect { get => m_FillRect; set { m_FillRect = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value, true); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value, true); } }
        public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        /// <summary>Clamped to the range; a change raises onValueChanged.</summary>
        public virtual float value { get => m_Value; set => Set(value, true); }
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float input, bool notify)
        {
            float next = Mathf.Clamp(input, m_MinValue, m_MaxValue);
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

    public class Dropdown : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] string m_Text;
            public OptionData(string text) { m_Text = text; }
            public string text { get => m_Text; set => m_Text = value; }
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

        protected override void Start() { base.Start(); RefreshShownValue(); }
        protected override void OnDisable() { expanded = false; base.OnDisable(); }
    }

    /// <summary>
    /// This stub holds only the text component, with no text property, typing or submit events,
    /// unlike Unity's InputField.
    /// </summary>
    public class InputField : Selectable
    {
        [SerializeField] Text m_TextComponent;
        public Text textComponent { get => m_TextComponent; set => m_TextComponent = value; }
    }

    /// <summary>
    /// This stub only holds its references and the horizontal flag; it neither scrolls nor handles
    /// drags, unlike Unity's ScrollRect.
    /// </summary>
    public class ScrollRect : UIBehaviour
    {
        [SerializeField] RectTransform m_Content, m_Viewport;
        [SerializeField] bool m_Horizontal = true;

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public bool horizontal { get => m_Horizontal; set => m_Horizontal = value; }
    }
}
