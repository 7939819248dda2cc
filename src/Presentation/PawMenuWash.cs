/*
 * Draws a cream gradient over its rect that never catches clicks: nearly opaque at the bottom,
 * fading to transparent three quarters of the way up.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SeldeTor.Presentation {
    [RequireComponent(typeof(CanvasRenderer))]
    [DisallowMultipleComponent]
    public sealed class PawMenuWash : MaskableGraphic {
        protected override void OnEnable() { base.OnEnable(); raycastTarget = false; }
        protected override void OnPopulateMesh(VertexHelper helper) {
            helper.Clear(); Rect r = GetPixelAdjustedRect();
            float[] steps = { 0, .55f, .75f, 1 }; float[] alpha = { .96f, .9f, 0, 0 };
            for (int i = 0; i < steps.Length; i++) {
                Color c = new Color(.97f, .94f, .86f, alpha[i]);
                float y = Mathf.Lerp(r.yMin, r.yMax, steps[i]);
                helper.AddVert(new Vector3(r.xMin, y), c, Vector2.zero);
                helper.AddVert(new Vector3(r.xMax, y), c, Vector2.right);
                // Each new left/right vertex pair joins the previous pair with two triangles,
                // giving bands at 0–55%, 55–75% and 75–100% of the height.
                if (i > 0) { int a = (i - 1) * 2, b = i * 2;
                    helper.AddTriangle(a, b, a + 1); helper.AddTriangle(a + 1, b, b + 1); }
            }
        }
    }
}
