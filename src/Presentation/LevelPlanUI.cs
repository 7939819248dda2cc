/*
 * Builds a full-screen overlay canvas once, on first need, with a room map and a paw-shaped start
 * button, then shows it on request and runs a stored callback when the paw is pressed. Show builds
 * the overlay if needed, stores the callback and raises BlockingChanged(true). Begin and Cancel
 * both hide the overlay, clear the callback and raise BlockingChanged(false), but only Begin
 * invokes the callback. The map sprite follows the current language when built and on later
 * language changes, using the English plan for language 1 when one is assigned.
 */
using System;
using SeldeTor.Localization;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace SeldeTor.Presentation {
    /// <summary>
    /// A small modal map of the room, shown before a level begins.
    /// </summary>
    public sealed class LevelPlanUI : MonoBehaviour {
        /// <summary>
        /// Required along with paw; Show refuses to build without both.
        /// </summary>
        public Sprite plan;
        public Sprite paw;
        /// <summary>
        /// Optional; when it is unassigned, language 1 also shows plan.
        /// </summary>
        public Sprite englishPlan;
        public Font font;
        public Material pawInk;
        /// <summary>
        /// Root of the overlay; null until the first successful Show, then kept between showings so
        /// later calls only toggle it.
        /// </summary>
        GameObject surface;
        /// <summary>
        /// Callback for the current showing; Begin clears it before running it, so a second press
        /// cannot fire it again.
        /// </summary>
        Action begin;
        Image mapImage;

        private void OnEnable() { GameLocalization.LanguageChanged += LanguageChanged; }
        private void LanguageChanged(int language) {
            // mapImage exists only after Build, so a language change before the first Show is
            // handled by Build's own language check instead.
            if (mapImage) mapImage.sprite = language == 1 && englishPlan ? englishPlan : plan;
        }

        public bool IsShowing => surface && surface.activeSelf;
        public event Action<bool> BlockingChanged;

        public bool Show(Action onBegin) {
            // Returns false without building anything or raising BlockingChanged.
            if (!plan || !paw) return false;
            Build();
            begin = onBegin;
            surface.SetActive(true);
            BlockingChanged?.Invoke(true);
            return true;
        }

        private void Build() {
            if (surface) return;
            surface = new GameObject("Room plan", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            surface.transform.SetParent(null, false);
            Canvas canvas = surface.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 260;
            CanvasScaler scaler = surface.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080); scaler.matchWidthOrHeight = .5f;
            Image dim = Image("Evening backdrop", surface.transform, null);
            // Nearly opaque backdrop over the whole screen; it keeps raycastTarget on, so clicks
            // stop here instead of reaching UI beneath.
            dim.color = new Color(.025f, .035f, .055f, .97f); Stretch(dim.rectTransform, Vector2.zero, Vector2.one);
            Image map = Image("Room layout", surface.transform, GameLocalization.CurrentLanguage == 1 && englishPlan ? englishPlan : plan);
            mapImage = map; map.preserveAspect = true; map.raycastTarget = false;
            // Map spans 4% to 96% of the width and 17% to 98% of the height, leaving the bottom
            // strip for the paw anchored at 8.5% height.
            Stretch(map.rectTransform, new Vector2(.04f, .17f), new Vector2(.96f, .98f));
            Image pawImage = Image("Start paw", surface.transform, paw); if (pawInk) pawImage.material = pawInk;
            RectTransform pr = pawImage.rectTransform; pr.anchorMin = pr.anchorMax = new Vector2(.5f, .085f); pr.sizeDelta = new Vector2(184, 150);
            Button button = pawImage.gameObject.AddComponent<Button>(); button.targetGraphic = pawImage;
            Text label = new GameObject("Label", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            label.transform.SetParent(pr, false); Stretch(label.rectTransform, new Vector2(.08f, .12f), new Vector2(.92f, .68f)); label.font = font;
            label.fontSize = 28; label.text = "Начать"; label.alignment = TextAnchor.MiddleCenter; label.color = new Color(.93f, .95f, .92f); label.raycastTarget = false;
            button.onClick.AddListener(Begin);
            // Built hidden; Show is what activates it.
            surface.SetActive(false);
        }

        private static Image Image(string name, Transform parent, Sprite sprite) { Image image = new GameObject(name, typeof(RectTransform), typeof(Image)).GetComponent<Image>(); image.transform.SetParent(parent, false); image.sprite = sprite; return image; }
        private static void Stretch(RectTransform rt, Vector2 min, Vector2 max) { rt.anchorMin = min; rt.anchorMax = max; rt.offsetMin = rt.offsetMax = Vector2.zero; }

        /// <summary>
        /// Copies and clears the callback, hides the overlay and clears UI selection before
        /// invoking it, so a callback that calls Show again keeps its new callback and visible
        /// overlay. Returns early when not showing, so repeated clicks run the callback only once.
        /// </summary>
        public void Begin() {
            if (!IsShowing) return;
            Action action = begin;
            begin = null; surface.SetActive(false);
            BlockingChanged?.Invoke(false);
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(null);
            action?.Invoke();
        }

        /// <summary>
        /// Unlike Begin, it raises BlockingChanged(false) even when nothing was showing, and
        /// OnDisable calls it too.
        /// </summary>
        public void Cancel() {
            begin = null;
            if (surface) surface.SetActive(false);
            BlockingChanged?.Invoke(false);
        }

        private void OnDisable() { GameLocalization.LanguageChanged -= LanguageChanged; Cancel(); }
        /// <summary>
        /// The overlay is a root object rather than a child, so destroying this component's object
        /// would not remove it on its own.
        /// </summary>
        private void OnDestroy() { if (surface) Destroy(surface); }
    }
}
