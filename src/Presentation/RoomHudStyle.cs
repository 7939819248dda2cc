/*
 * Draws decorative ornaments as a UI Graphic built from its own vertex quads. OnPopulateMesh
 * chooses one of three layouts from the Ornament value and builds it from straight stems,
 * quadratic Bézier curves and diamonds, all tinted from the Graphic's color. Setting Kind marks
 * the vertices dirty so the mesh is rebuilt.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SeldeTor.Presentation
{
    [AddComponentMenu("SeldeTor/Presentation/Room HUD Ornament")]
    public sealed class RoomHudStyle : MaskableGraphic
    {
        public enum Ornament { Hud, Menu, Button }
        [SerializeField] Ornament ornament;
        public Ornament Kind { get => ornament; set { ornament = value; SetVerticesDirty(); } }
        /// <summary>
        /// Scales only alpha, so every part shares the base hue.
        /// </summary>
        static Color Fade(Color c, float alpha) { c.a *= alpha; return c; }

        void Line(VertexHelper vh, Vector2 a, Vector2 b, float width, Color tint)
        {
            Vector2 direction = b - a;
            // Zero-length segments are skipped because their normal cannot be normalized.
            if (direction.sqrMagnitude < 0.00001f) return;
            // n is the perpendicular at half the width, so the quad spans the full width across
            // the segment; a segment along +x with width 4 gives n = (0, 2).
            Vector2 n = new Vector2(-direction.y, direction.x).normalized * (width * .5f);
            var v = new UIVertex[4];
            for (int i = 0; i < 4; ++i) { v[i] = UIVertex.simpleVert; v[i].color = tint; }
            v[0].position = a - n; v[1].position = a + n; v[2].position = b + n; v[3].position = b - n;
            vh.AddUIVertexQuad(v);
        }

        void Stem(VertexHelper vh, Vector2 a, Vector2 b, Color tint)
        {
            // Each stem is a faint 4-unit band at 4.5% alpha under a 0.9-unit core line.
            Line(vh, a, b, 4f, Fade(tint, .045f)); Line(vh, a, b, .9f, tint);
        }

        void Curve(VertexHelper vh, Vector2 a, Vector2 control, Vector2 b, Color tint)
        {
            Vector2 p = a;
            for (int i = 1; i <= 24; ++i)
            {
                float t = i / 24f;
                Vector2 next = (1f - t) * (1f - t) * a + 2f * (1f - t) * t * control + t * t * b;
                // The alpha factor runs from about 0.2 near the ends up to 0.85 in the middle: at
                // t = 0.5 it is sin(π/2)·0.65 + 0.2 = 0.85.
                Stem(vh, p, next, Fade(tint, Mathf.Sin(Mathf.PI * t) * .65f + .2f));
                p = next;
            }
        }

        void Diamond(VertexHelper vh, Vector2 p, float radius, Color tint)
        {
            var v = new UIVertex[4];
            for (int i = 0; i < 4; ++i) { v[i] = UIVertex.simpleVert; v[i].color = tint; }
            // Full radius vertically and 0.58 of it horizontally gives a tall, narrow diamond.
            v[0].position = p + Vector2.up * radius; v[1].position = p + Vector2.right * radius * .58f;
            v[2].position = p + Vector2.down * radius; v[3].position = p + Vector2.left * radius * .58f;
            vh.AddUIVertexQuad(v);
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform.rect;
            Vector2 c = r.center;
            var tint = color;
            // Button: diamonds at 47% of the width on each side of center, with a faint rule 40%
            // of the height below center.
            if (ornament == Ornament.Button)
            {
                float w = r.width * .47f;
                Diamond(vh, c + Vector2.left * w, 4f, tint);
                Diamond(vh, c + Vector2.right * w, 4f, tint);
                Stem(vh, c + new Vector2(-w + 12f, -r.height * .4f), c + new Vector2(w - 12f, -r.height * .4f), Fade(tint, .35f));
                return;
            }
            if (ornament == Ornament.Menu)
            {
                // Menu: curves mirrored left and right at fixed offsets from the center,
                // independent of the rect size.
                foreach (float side in new[] { -1f, 1f })
                {
                    Curve(vh, c + new Vector2(side * 20f, 246f), c + new Vector2(side * 138f, 263f), c + new Vector2(side * 270f, 239f), tint);
                    Curve(vh, c + new Vector2(side * 105f, 252f), c + new Vector2(side * 127f, 270f), c + new Vector2(side * 151f, 252f), Fade(tint, .5f));
                    Curve(vh, c + new Vector2(side * 18f, -278f), c + new Vector2(side * 104f, -290f), c + new Vector2(side * 192f, -275f), Fade(tint, .5f));
                }
                Diamond(vh, c + Vector2.up * 248f, 7f, tint);
                Diamond(vh, c + Vector2.down * 278f, 4f, Fade(tint, .6f));
                return;
            }
            // The default Hud layout hangs from a point 88 units below the top edge.
            Vector2 anchor = new Vector2(c.x, r.yMax - 88f);
            foreach (float side in new[] { -1f, 1f })
                Curve(vh, anchor + new Vector2(side * 31f, 0f), anchor + new Vector2(side * 88f, -7f), anchor + new Vector2(side * 138f, 0f), Fade(tint, .52f));
            Diamond(vh, anchor, 3f, Fade(tint, .65f));
            Stem(vh, new Vector2(r.xMin + 35f, r.yMax - 104f), new Vector2(r.xMin + 168f, r.yMax - 104f), Fade(tint, .30f));
        }
    }
}
