// Stand-in for UnityEngine.UI's graphics: Graphic, MaskableGraphic, Image, Text, VertexHelper, mesh effects, CanvasScaler.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>The canvas update: once a frame before the GUI pass (and on ForceUpdateCanvases) dirty graphics rebuild their meshes.</summary>
    internal static class CanvasUpdate
    {
        static readonly List<Graphic> dirty = new List<Graphic>();
        static readonly HashSet<Graphic> dirtySet = new HashSet<Graphic>();
        static bool performing;

        static CanvasUpdate()
        {
            StandIn.Loop.EarlyUpdate += RefreshRoots;
            StandIn.Loop.BeforeGUI += Perform;
            StandIn.Loop.Resetting += () => { dirty.Clear(); dirtySet.Clear(); Canvas.Enabled.Clear(); Canvas.ClearHandlers(); };
        }

        internal static void Touch() { }

        internal static void MarkDirty(Graphic g) { if (dirtySet.Add(g)) dirty.Add(g); }

        static void RefreshRoots() { foreach (Canvas c in Canvas.Enabled.ToArray()) if (c) c.ApplyLayout(true); }

        internal static void Perform()
        {
            if (performing) return;
            performing = true;
            try
            {
                RefreshRoots();
                Canvas.SendWillRenderCanvases();
                foreach (Graphic g in dirty.ToArray())
                {
                    if (!dirtySet.Contains(g)) continue;
                    if (!g) { dirtySet.Remove(g); continue; }
                    if (!g.isActiveAndEnabled || g.canvas == null) continue;
                    dirtySet.Remove(g);
                    g.Rebuild();
                }
                dirty.Clear();
                dirty.AddRange(dirtySet);
            }
            finally { performing = false; }
        }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        static Material defaultMaterial;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] Material m_Material;
        [SerializeField] bool m_RaycastTarget = true;

        internal static Material DefaultMaterial => defaultMaterial ??= new Material(Shader.Find("UI/Default"));

        public virtual Color color { get => m_Color; set { if (m_Color.Equals(value)) return; m_Color = value; SetVerticesDirty(); } }
        public virtual Material material { get => m_Material != null ? m_Material : DefaultMaterial; set { if (m_Material == value) return; m_Material = value; SetAllDirty(); } }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>The nearest enabled canvas at or above this graphic.</summary>
        public Canvas canvas
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                    foreach (Canvas c in t.gameObject.GetComponents<Canvas>()) if (c.isActiveAndEnabled) return c;
                return null;
            }
        }

        /// <summary>
        /// This stub gives the plain rect, unlike Unity, which rounds it to whole pixels when the
        /// canvas is pixel perfect and not in world space.
        /// </summary>
        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : default;

        /// <summary>
        /// This stub marks only the vertices, unlike Unity, which also marks the layout and the
        /// material dirty.
        /// </summary>
        public virtual void SetAllDirty() => SetVerticesDirty();
        /// <summary>
        /// This stub queues the graphic even while it is inactive and leaves Perform to skip it,
        /// unlike Unity, which returns early when IsActive is false.
        /// </summary>
        public virtual void SetVerticesDirty() => CanvasUpdate.MarkDirty(this);

        protected override void OnEnable() { base.OnEnable(); SetAllDirty(); }
        protected override void OnRectTransformDimensionsChange() => SetVerticesDirty();

        protected virtual void OnPopulateMesh(VertexHelper vh) { }

        /// <summary>Regenerates the mesh: OnPopulateMesh.</summary>
        internal void Rebuild()
        {
            var vh = new VertexHelper();
            Rect r = GetPixelAdjustedRect();
            if (rectTransform != null && r.width >= 0 && r.height >= 0)
            {
                // This stub builds the vertices and then drops them, unlike Unity, which also lets
                // the BaseMeshEffect components modify the mesh and hands it to the
                // CanvasRenderer.
                try { OnPopulateMesh(vh); }
                catch (Exception e) { Debug.LogException(e, this); }
            }
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class VertexHelper : IDisposable
    {
        internal readonly List<UIVertex> Vertices = new List<UIVertex>();
        internal readonly List<int> Indices = new List<int>();

        public int currentVertCount => Vertices.Count;
        public void Clear() { Vertices.Clear(); Indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => Vertices.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        public void AddTriangle(int idx0, int idx1, int idx2) { Indices.Add(idx0); Indices.Add(idx1); Indices.Add(idx2); }

        public void AddUIVertexQuad(UIVertex[] verts)
        {
            int start = Vertices.Count;
            for (int i = 0; i < 4; i++) Vertices.Add(verts[i]);
            AddTriangle(start, start + 1, start + 2);
            AddTriangle(start + 2, start + 3, start);
        }

        public void Dispose() => Clear();
    }

    /// <summary>
    /// Image has no OnPopulateMesh override here, so it yields an empty mesh, unlike Unity, which
    /// builds quads for the sprite by its type.
    /// </summary>
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        [SerializeField] Sprite m_Sprite;
        [SerializeField] Type m_Type;
        [SerializeField] bool m_PreserveAspect;

        public Sprite sprite { get => m_Sprite; set { if (m_Sprite == value) return; m_Sprite = value; SetAllDirty(); } }
        public Type type { get => m_Type; set { m_Type = value; SetVerticesDirty(); } }
        public bool preserveAspect { get => m_PreserveAspect; set { m_PreserveAspect = value; SetVerticesDirty(); } }
    }

    /// <summary>Holds its text settings and measures with the TextGenerator's plain metric; glyphs are not meshed.</summary>
    public class Text : MaskableGraphic
    {
        [SerializeField] Font m_Font;
        [SerializeField] string m_Text = "";
        [SerializeField] int m_FontSize = 14;
        [SerializeField] FontStyle m_FontStyle;
        [SerializeField] float m_LineSpacing = 1;
        [SerializeField] bool m_RichText = true;
        [SerializeField] TextAnchor m_Alignment;
        [SerializeField] HorizontalWrapMode m_HorizontalOverflow;
        [SerializeField] VerticalWrapMode m_VerticalOverflow;
        TextGenerator layoutGenerator;

        public virtual string text
        {
            get => m_Text;
            set { string next = value ?? ""; if (m_Text == next) return; m_Text = next; SetVerticesDirty(); }
        }
        public Font font { get => m_Font; set { if (m_Font == value) return; m_Font = value; SetAllDirty(); } }
        public int fontSize { get => m_FontSize; set { if (m_FontSize == value) return; m_FontSize = value; SetVerticesDirty(); } }
        public FontStyle fontStyle { get => m_FontStyle; set { m_FontStyle = value; SetVerticesDirty(); } }
        public bool supportRichText { get => m_RichText; set { m_RichText = value; SetVerticesDirty(); } }
        public TextAnchor alignment { get => m_Alignment; set { m_Alignment = value; SetVerticesDirty(); } }
        public HorizontalWrapMode horizontalOverflow { get => m_HorizontalOverflow; set { m_HorizontalOverflow = value; SetVerticesDirty(); } }
        public VerticalWrapMode verticalOverflow { get => m_VerticalOverflow; set { m_VerticalOverflow = value; SetVerticesDirty(); } }

        public TextGenerator cachedTextGeneratorForLayout => layoutGenerator ??= new TextGenerator();

        /// <summary>Pixels per canvas unit: the canvas's scale factor.</summary>
        public float pixelsPerUnit
        {
            get
            {
                // This stub uses only the canvas scale, and a scale of zero or less gives 1,
                // unlike Unity, which uses the font's size over fontSize for a non-dynamic font.
                Canvas c = canvas;
                return c != null && c.scaleFactor > 0 ? c.scaleFactor : 1;
            }
        }

        public virtual float preferredHeight =>
            cachedTextGeneratorForLayout.GetPreferredHeight(m_Text, GetGenerationSettings(new Vector2(GetPixelAdjustedRect().width, 0))) / pixelsPerUnit;

        public TextGenerationSettings GetGenerationSettings(Vector2 extents) => new TextGenerationSettings
        {
            font = m_Font, fontSize = m_FontSize, fontStyle = m_FontStyle, lineSpacing = m_LineSpacing, richText = m_RichText,
            scaleFactor = pixelsPerUnit, textAnchor = m_Alignment, horizontalOverflow = m_HorizontalOverflow,
            verticalOverflow = m_VerticalOverflow, generationExtents = extents,
            pivot = rectTransform != null ? rectTransform.pivot : new Vector2(.5f, .5f)
        };

        protected override void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        internal Graphic Target => GetComponent<Graphic>();
        protected override void OnEnable() { base.OnEnable(); if (Target != null) Target.SetVerticesDirty(); }
        protected override void OnDisable() { base.OnDisable(); if (Target != null) Target.SetVerticesDirty(); }
    }

    /// <summary>
    /// Setting the color or distance here only re-marks the graphic, unlike Unity's Shadow, which
    /// adds offset copies of the vertices to the mesh.
    /// </summary>
    public class Shadow : BaseMeshEffect
    {
        [SerializeField] Color m_EffectColor = new Color(0, 0, 0, .5f);
        [SerializeField] Vector2 m_EffectDistance = new Vector2(1, -1);

        public Color effectColor { get => m_EffectColor; set { m_EffectColor = value; if (Target != null) Target.SetVerticesDirty(); } }
        public Vector2 effectDistance { get => m_EffectDistance; set { m_EffectDistance = value; if (Target != null) Target.SetVerticesDirty(); } }
    }

    public class Outline : Shadow
    {
    }

    /// <summary>Gives its root canvas a scale factor: 1 at constant pixel size, or from the reference resolution and match.</summary>
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }

        [SerializeField] ScaleMode m_UiScaleMode;
        [SerializeField] Vector2 m_ReferenceResolution = new Vector2(800, 600);
        [SerializeField] float m_MatchWidthOrHeight;

        public ScaleMode uiScaleMode { get => m_UiScaleMode; set { m_UiScaleMode = value; Changed(); } }
        public Vector2 referenceResolution { get => m_ReferenceResolution; set { m_ReferenceResolution = value; Changed(); } }
        public float matchWidthOrHeight { get => m_MatchWidthOrHeight; set { m_MatchWidthOrHeight = value; Changed(); } }

        /// <summary>Width and height ratios to the reference, blended in log space by the match.</summary>
        internal float ScaleFor(int width, int height)
        {
            // Constant pixel size always gives 1 in this stub, unlike Unity, which uses the
            // scaler's own scale factor setting. For a 1600×900 screen, an 800×600 reference and a
            // match of 0.5, the log2 ratios are 1 and 0.585. They blend to 0.79, and 2^0.79 ≈
            // 1.73.
            if (m_UiScaleMode != ScaleMode.ScaleWithScreenSize || m_ReferenceResolution.x <= 0 || m_ReferenceResolution.y <= 0 || width <= 0 || height <= 0) return 1;
            double logWidth = Math.Log(width / m_ReferenceResolution.x, 2), logHeight = Math.Log(height / m_ReferenceResolution.y, 2);
            return (float)Math.Pow(2, logWidth + (logHeight - logWidth) * m_MatchWidthOrHeight);
        }

        void Changed() { var c = GetComponent<Canvas>(); if (c != null) c.ApplyLayout(); }
        protected override void OnEnable() { base.OnEnable(); Changed(); }
        protected override void OnDisable() { base.OnDisable(); Changed(); }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        /// <summary>
        /// The topmost raycast-target graphic under a screen point, among those whose canvas has an enabled
        /// GraphicRaycaster and whose filters (CanvasGroup.blocksRaycasts, ICanvasRaycastFilter) let the point through.
        /// Higher root sorting order is on top, then later in the hierarchy.
        /// </summary>
        internal static Graphic Topmost(Vector2 point)
        {
            Graphic best = null;
            int bestOrder = 0, bestRoot = 0;
            List<int> bestPath = null;
            foreach (Graphic g in Object.Live<Graphic>(false))
            {
                if (!g.isActiveAndEnabled || !g.raycastTarget || g.rectTransform == null || !UnderEnabledCanvases(g.transform)) continue;
                Canvas c = g.canvas;
                if (c == null || !HasRaycaster(c)) continue;
                Canvas root = c.Root;
                Camera cam = root.renderMode == RenderMode.WorldSpace ? root.worldCamera : null;
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(g.rectTransform, point, cam, out Vector2 local)) continue;
                if (!g.rectTransform.rect.Contains(local) || !Passes(g.transform, point, cam)) continue;
                List<int> path = Path(g.transform);
                bool above = best == null || root.sortingOrder > bestOrder
                    || root.sortingOrder == bestOrder && (root.Id > bestRoot || root.Id == bestRoot && Later(path, bestPath));
                if (!above) continue;
                best = g; bestOrder = root.sortingOrder; bestRoot = root.Id; bestPath = path;
            }
            return best;
        }

        /// <summary>True when the object is under at least one canvas and every canvas above it is enabled.</summary>
        internal static bool UnderEnabledCanvases(Transform t)
        {
            bool any = false;
            for (; t != null; t = t.parent)
                foreach (Canvas c in t.gameObject.GetComponents<Canvas>()) { if (!c.enabled) return false; any = true; }
            return any;
        }

        static bool HasRaycaster(Canvas c)
        {
            foreach (GraphicRaycaster r in c.gameObject.GetComponents<GraphicRaycaster>()) if (r.isActiveAndEnabled) return true;
            return false;
        }

        static bool Passes(Transform t, Vector2 point, Camera cam)
        {
            for (; t != null; t = t.parent)
                foreach (Component c in t.gameObject.GetComponents<Component>())
                    if (c is ICanvasRaycastFilter filter && (!(c is Behaviour b) || b.enabled) && !filter.IsRaycastLocationValid(point, cam)) return false;
            return true;
        }

        internal static List<int> Path(Transform t)
        {
            var path = new List<int>();
            for (; t != null; t = t.parent) path.Insert(0, t.GetSiblingIndex());
            return path;
        }

        internal static bool Later(List<int> a, List<int> b)
        {
            for (int i = 0; i < a.Count && i < b.Count; i++) if (a[i] != b[i]) return a[i] > b[i];
            return a.Count > b.Count;
        }
    }

    public class LayoutRebuilder
    {
        /// <summary>There are no layout groups here, so a rect's layout rebuild re-meshes the graphics on it.</summary>
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (rect == null) return;
            foreach (Graphic g in rect.GetComponents<Graphic>()) g.SetVerticesDirty();
        }
    }
}
