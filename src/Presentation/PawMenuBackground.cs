/*
 * Shows a decorative layer only while the menu is showing and, while it is visible, cycles each
 * light image through three fixed colors over cycleTime seconds of unscaled time. Visibility
 * follows the menu's ViewChanged event. Colors are recomputed every frame from visualTime, with
 * each group one color step ahead of the previous one, so neighbouring groups differ.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SeldeTor.Presentation {
    [DisallowMultipleComponent]
    public sealed class PawMenuBackground : MonoBehaviour {
        static readonly Color[] NativeColors = {
            new Color(.79607844f, .1254902f, .019607844f),
            new Color(.3647059f, .94509804f, .4f),
            new Color(.3647059f, .74509805f, .94509804f)
        };

        [SerializeField] CozyMenuController menu;
        [SerializeField] GameObject visualRoot;
        [SerializeField] RectTransform frameRect;
        [SerializeField] Image[] lightGroups;
        [SerializeField, Min(1)] float cycleTime = 12f;
        float visualTime;
        public RectTransform FrameRect => frameRect;
        public Image[] LightGroups => lightGroups;
        public float VisualTime => visualTime;
        public float CycleTime => cycleTime;
        public bool IsVisible => visualRoot && visualRoot.activeInHierarchy;

        public void Configure(CozyMenuController source, GameObject root, RectTransform frame, Image[] groups) {
            if (menu) menu.ViewChanged -= Refresh;
            // Moves the subscription from the old menu to the new one and restarts visualTime, so
            // every group begins from its base color.
            menu = source; visualRoot = root; frameRect = frame; lightGroups = groups; visualTime = 0;
            if (isActiveAndEnabled && menu) menu.ViewChanged += Refresh;
            Refresh(); ApplyColors();
        }

        private void OnEnable() {
            if (menu) menu.ViewChanged += Refresh;
            Refresh(); ApplyColors();
        }
        private void OnDisable() { if (menu) menu.ViewChanged -= Refresh; }
        private void Refresh() { if (visualRoot) visualRoot.SetActive(menu && menu.IsShowing); }
        private void Update() {
            if (!IsVisible) return;
            // Wraps at cycleTime, floored at 1 s, which is where the color sequence repeats.
            visualTime = Mathf.Repeat(visualTime + Time.unscaledDeltaTime, Mathf.Max(1, cycleTime));
            ApplyColors();
        }

        public Color EvaluateLayerColor(int index, float time) {
            // With cycleTime 12, time 5 and index 1, phase is 2.25, so color 2 blends toward color
            // 0 at SmoothStep(0.25) = 0.156; any index wraps into the three colors.
            float phase = Mathf.Repeat(time / Mathf.Max(1, cycleTime) * 3 + index, 3);
            int colorIndex = Mathf.FloorToInt(phase);
            int next = (colorIndex + 1) % 3; float blend = Mathf.SmoothStep(0, 1, phase - colorIndex);
            Color.RGBToHSV(NativeColors[colorIndex], out float h1, out float s1, out float v1);
            Color.RGBToHSV(NativeColors[next], out float h2, out float s2, out float v2);
            // DeltaAngle makes the hue move the short way round the wheel and Repeat keeps it in
            // [0,1); saturation and value blend linearly.
            return Color.HSVToRGB(Mathf.Repeat(h1 + Mathf.DeltaAngle(h1 * 360, h2 * 360) / 360 * blend, 1f),
                Mathf.Lerp(s1, s2, blend), Mathf.Lerp(v1, v2, blend));
        }

        private void ApplyColors() {
            if (lightGroups == null) return;
            for (int i = 0; i < lightGroups.Length; i++)
                if (lightGroups[i]) lightGroups[i].color = EvaluateLayerColor(i, visualTime);
        }
    }
}
