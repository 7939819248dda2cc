/*
 * Draws a black overlay over the whole rect with an optional elliptical hole and a feathered edge.
 * SetVisual stores the hole, opacity and feather and marks the mesh dirty, and OnPopulateMesh
 * rebuilds it. Without a usable hole, one quad fills the rect. With a hole, rays fan out from its
 * center: 96 evenly spaced plus one toward each rect corner, so the outer edge meets the corners
 * exactly. Each wedge gets a band fading from clear at the ellipse to full opacity at the
 * feathered ellipse, and a solid band out to the rect edge.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SeldeTor.Tutorial
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TutorialSpotlightGraphic : MaskableGraphic
    {
        bool hasHole;
        float feather;
        public Rect Hole { get; private set; }
        public float Opacity { get; private set; }
        public void SetVisual(Rect hole, bool showHole, float opacity, float featherLocal)
        { Hole = hole; hasHole = showHole; Opacity = Mathf.Clamp01(opacity); feather = Mathf.Max(.1f, featherLocal); SetVerticesDirty(); }
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // A fully transparent overlay produces an empty mesh.
            vh.Clear(); if (Opacity <= .0001f) return;
            if (!hasHole || Hole.width <= 0 || Hole.height <= 0)
            { var r0 = rectTransform.rect; Quad(vh, new Vector2(r0.xMin, r0.yMin), new Vector2(r0.xMax, r0.yMin), new Vector2(r0.xMax, r0.yMax), new Vector2(r0.xMin, r0.yMax), Opacity, Opacity, Opacity, Opacity); return; }
            var r = rectTransform.rect; var c = Hole.center; var half = Hole.size * .5f;
            var angles = new List<float>();
            const int Rays = 96; for (int i = 0; i < Rays; i++) angles.Add(i * Mathf.PI * 2 / Rays);
            foreach (var corner in new[] { new Vector2(r.xMin, r.yMin), new Vector2(r.xMax, r.yMin), new Vector2(r.xMax, r.yMax), new Vector2(r.xMin, r.yMax) })
                angles.Add(Mathf.Repeat(Mathf.Atan2(corner.y - c.y, corner.x - c.x), Mathf.PI * 2));
            angles.Sort();
            for (int i = 0; i < angles.Count; i++)
            {
                float a = angles[i], b = angles[(i + 1) % angles.Count];
                Vector2 da = new Vector2(Mathf.Cos(a), Mathf.Sin(a)), db = new Vector2(Mathf.Cos(b), Mathf.Sin(b));
                float outA = Boundary(c, da, r), outB = Boundary(c, db, r);
                // Hole and feather radii are capped at the rect edge, so a hole near or past the
                // border does not draw outside the rect.
                float holeA = Mathf.Min(outA, EllipseRadius(da, half)), holeB = Mathf.Min(outB, EllipseRadius(db, half));
                float blurA = Mathf.Min(outA, EllipseRadius(da, half + Vector2.one * feather)), blurB = Mathf.Min(outB, EllipseRadius(db, half + Vector2.one * feather));
                Quad(vh, c + da * holeA, c + da * blurA, c + db * blurB, c + db * holeB, 0, Opacity, Opacity, 0);
                Quad(vh, c + da * blurA, c + da * outA, c + db * outB, c + db * blurB, Opacity, Opacity, Opacity, Opacity);
            }
        }
        /// <summary>
        /// Distance from the center along unit direction d to an ellipse with half-axes r; for d
        /// (1, 0) and r (50, 20) it is 50. Half-axes below 1 count as 1.
        /// </summary>
        static float EllipseRadius(Vector2 d, Vector2 r) => 1f / Mathf.Sqrt(d.x * d.x / Mathf.Max(1, r.x * r.x) + d.y * d.y / Mathf.Max(1, r.y * r.y));
        static float Boundary(Vector2 c, Vector2 d, Rect r)
        {
            // Ray distance to the nearer rect side on each axis; the smaller one is where the ray
            // leaves the rect, and 0 if the center lies outside.
            float tx = Mathf.Abs(d.x) < .000001f ? float.MaxValue : ((d.x > 0 ? r.xMax : r.xMin) - c.x) / d.x;
            float ty = Mathf.Abs(d.y) < .000001f ? float.MaxValue : ((d.y > 0 ? r.yMax : r.yMin) - c.y) / d.y;
            return Mathf.Max(0, Mathf.Min(tx, ty));
        }
        static void Quad(VertexHelper vh, Vector2 a, Vector2 b, Vector2 c, Vector2 d, float aa, float ab, float ac, float ad)
        {
            int o = vh.currentVertCount;
            // Alpha comes only from the per-vertex values and the color is always black; the UVs
            // are unused.
            vh.AddVert(a, new Color(0, 0, 0, aa), Vector2.zero); vh.AddVert(b, new Color(0, 0, 0, ab), Vector2.zero);
            vh.AddVert(c, new Color(0, 0, 0, ac), Vector2.zero); vh.AddVert(d, new Color(0, 0, 0, ad), Vector2.zero);
            vh.AddTriangle(o, o + 1, o + 2); vh.AddTriangle(o, o + 2, o + 3);
        }
    }
}
