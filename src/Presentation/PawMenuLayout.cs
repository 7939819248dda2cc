/*
 * Applies one uniform scale, the frame's height divided by 1080, to each listed element, so the
 * 1080p layout fills frames of other heights. It checks on enable, on dimension changes and every
 * LateUpdate, also in the editor, but writes scales only when the value changes.
 */
using UnityEngine;

namespace SeldeTor.Presentation {
    /// <summary>
    /// Scales the paw menu's authored 1080p pixel layout to the current height of its frame.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public sealed class PawMenuLayout : MonoBehaviour {
        [SerializeField] RectTransform frameRect;
        [SerializeField] RectTransform[] designElements;
        float previousScale = -1;

        public void Configure(RectTransform frame, RectTransform[] elements) {
            frameRect = frame; designElements = elements; previousScale = -1; RefreshScale();
        }

        private void OnEnable() { previousScale = -1; RefreshScale(); }
        private void OnRectTransformDimensionsChange() { RefreshScale(); }
        private void LateUpdate() { RefreshScale(); }

        private void RefreshScale() {
            if (!frameRect || designElements == null) return;
            float scale = frameRect.rect.height / 1080f;
            // previousScale of -1 forces the next positive scale through.
            if (scale <= 0 || Mathf.Abs(scale - previousScale) < .00001f) return;
            previousScale = scale;
            foreach (RectTransform element in designElements)
                if (element) element.localScale = Vector3.one * scale;
        }
    }
}
