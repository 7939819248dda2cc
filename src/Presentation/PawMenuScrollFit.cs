/*
 * Resizes only the content's height, every LateUpdate and also in the editor, to the larger of the
 * viewport height and the text height plus 16 units of padding.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SeldeTor.Presentation {
    /// <summary>
    /// Sizes the scroll content to the attribution text's preferred height, never less than the
    /// viewport height.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public sealed class PawMenuScrollFit : MonoBehaviour {
        [SerializeField] ScrollRect scroll;
        [SerializeField] Text attribution;

        public void Configure(ScrollRect source, Text text) { scroll = source; attribution = text; Refresh(); }
        private void LateUpdate() { Refresh(); }

        private void Refresh() {
            if (!scroll || !scroll.content || !scroll.viewport || !attribution) return;
            float height = Mathf.Max(scroll.viewport.rect.height, attribution.preferredHeight + 16);
            // Skips changes under 0.1 units so the size is not rewritten every frame.
            if (Mathf.Abs(scroll.content.sizeDelta.y - height) < .1f) return;
            Vector2 size = scroll.content.sizeDelta; size.y = height; scroll.content.sizeDelta = size;
        }
    }
}
