/*
 * Fades and pulses corner markers around a button while it is hovered or selected. Pointer and
 * selection events only set two flags. Update turns IsHighlighted into an amount that moves toward
 * 1 or 0 over fadeDuration of unscaled time, uses it as the corner group's alpha and places the
 * corners at a gap that narrows as they appear, then oscillates. A static pointerOwner lets a
 * hovered button win over a separately selected one, which stays dark meanwhile.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SeldeTor.Presentation {
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Button))]
    public sealed class PawButtonHover : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler {
        static PawButtonHover pointerOwner;
        /// <summary>
        /// Signs for top-left, top-right, bottom-right and bottom-left; corners are matched to them
        /// by array index.
        /// </summary>
        static readonly Vector2[] CornerSigns = {
            new Vector2(-1, 1), Vector2.one, new Vector2(1, -1), -Vector2.one
        };

        [SerializeField] Button button;
        [SerializeField] CanvasGroup cornerGroup;
        [SerializeField] RectTransform[] corners;
        [SerializeField] float fadeDuration = .12f;

        bool pointerInside, selected;
        float amount, clock;

        /// <summary>
        /// A selected button lights only when no other active button holds the pointer.
        /// </summary>
        public bool IsHighlighted => isActiveAndEnabled && button &&
                button.IsInteractable() &&
                (pointerInside || (selected && (!pointerOwner || pointerOwner == this || !pointerOwner.isActiveAndEnabled)));
        public bool IsPointerInside => pointerInside;
        public float CurrentAlpha => cornerGroup ? cornerGroup.alpha : 0f;
        public RectTransform[] Corners => corners;

        public void Configure(Button source, CanvasGroup group, RectTransform[] sourceCorners) {
            button = source; cornerGroup = group; corners = sourceCorners; Restore();
        }

        private void OnEnable() {
            if (!button) {
                button = GetComponent<Button>();
            }
            // Selection is read back from the EventSystem here because OnDisable clears the flag.
            selected = EventSystem.current &&
                EventSystem.current.currentSelectedGameObject == gameObject;
            Restore();
        }
        private void OnDisable() {
            pointerInside = selected = false;
            if (pointerOwner == this)
                pointerOwner = null;
            Restore();
        }

        public void OnPointerEnter(PointerEventData data) {
            // A non-interactable button neither lights nor takes pointer ownership.
            if (!button || !button.IsInteractable()) return;
            pointerInside = true;
            pointerOwner = this;
        }

        public void OnPointerExit(PointerEventData data) {
            pointerInside = false;
            if (pointerOwner == this) pointerOwner = null;
        }
        public void OnSelect(BaseEventData data) { selected = true; }
        public void OnDeselect(BaseEventData data) { selected = false; }

        private void Update() {
            amount = Mathf.MoveTowards(amount, IsHighlighted ? 1 : 0,
                Time.unscaledDeltaTime / Mathf.Max(.01f, fadeDuration));
            // The pulse clock restarts from zero each time the markers fully fade out.
            if (amount > 0) clock += Time.unscaledDeltaTime; else clock = 0;
            float visible = Mathf.SmoothStep(0, 1, amount);
            if (cornerGroup) {
                cornerGroup.alpha = visible;
                cornerGroup.blocksRaycasts = cornerGroup.interactable = false;
            }
            // Gap is 18 when hidden and 10 plus a pulse of ±3 with a 1.1 s period when fully
            // visible; at visible 0.5 it is 14 ±1.5.
            float gap = 10 + (1 - visible) * 8 + Mathf.Sin(clock * Mathf.PI * 2 / 1.1f) * 3 * visible;
            PositionCorners(gap);
        }

        private void PositionCorners(float gap) {
            if (corners == null) return;
            for (int i = 0; i < corners.Length && i < CornerSigns.Length; i++)
                if (corners[i]) corners[i].anchoredPosition = CornerSigns[i] * gap;
        }

        /// <summary>
        /// Resets to hidden with corners at the hidden gap of 18, so the next highlight starts a
        /// fresh fade-in.
        /// </summary>
        private void Restore() { amount = clock = 0; if (cornerGroup) cornerGroup.alpha = 0; PositionCorners(18); }
    }

    /// <summary>Shrinks a caption's font size so its text fits the caption's width on one line.</summary>
    [DisallowMultipleComponent]
    public sealed class PawCaptionFit : MonoBehaviour {
        public Text caption;
        public int maximumSize = 22;
        public int minimumSize = 12;
        string lastText;
        Font lastFont;
        Vector2 lastSize;

        private void OnEnable() {
            // Fit runs before canvases render as well as in LateUpdate, so changes made late in a
            // frame are fitted before drawing.
            Canvas.willRenderCanvases += Fit;
            // Clearing the cached text forces a full refit on enable.
            lastText = null;
            Fit();
        }
        private void OnDisable() { Canvas.willRenderCanvases -= Fit; }
        private void LateUpdate() { Fit(); }

        public void Fit() {
            if (!caption) return;
            Vector2 size = caption.rectTransform.rect.size;
            if (lastText == caption.text && lastFont == caption.font && lastSize == size) return;
            lastText = caption.text; lastFont = caption.font; lastSize = size;
            // Measures at maximumSize with overflow on both axes and a huge extent, giving the
            // unwrapped single-line width.
            TextGenerationSettings probe = caption.GetGenerationSettings(new Vector2(100000, 100000));
            probe.fontSize = maximumSize;
            probe.horizontalOverflow = HorizontalWrapMode.Overflow;
            probe.verticalOverflow = VerticalWrapMode.Overflow;
            float width = caption.cachedTextGeneratorForLayout.GetPreferredWidth(caption.text, probe) / caption.pixelsPerUnit;
            // Scales maximumSize by the available width minus 4 over the measured width, capped at
            // 1, then clamps: 200 units of text in a 150-unit rect gives floor(22*146/200) = 16.
            int selected = Mathf.Clamp(Mathf.FloorToInt(maximumSize * Mathf.Min(1, (size.x - 4) / Mathf.Max(1, width))), minimumSize, maximumSize);
            if (caption.fontSize != selected) caption.fontSize = selected;
        }
    }
}
