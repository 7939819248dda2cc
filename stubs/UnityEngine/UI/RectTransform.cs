// Stand-in for UnityEngine.RectTransform and RectTransformUtility: UI rects from anchors, pivot, size and offsets.
namespace UnityEngine
{
    /// <summary>
    /// The layout (anchors, pivot, sizeDelta, anchoredPosition) is the rect's own state; localPosition follows it.
    /// A screen-space root canvas is driven: the screen's size over its scale factor, placed in pixels.
    /// </summary>
    public partial class RectTransform
    {
        Vector2 anchorMinValue = new Vector2(.5f, .5f), anchorMaxValue = new Vector2(.5f, .5f);
        Vector2 anchoredPositionValue, sizeDeltaValue = new Vector2(100, 100), pivotValue = new Vector2(.5f, .5f);
        Vector2 appliedSize = new Vector2(float.NaN, float.NaN);
        bool applying;

        internal RectTransform() { }

        public Vector2 anchorMin { get => anchorMinValue; set { anchorMinValue = value; Apply(); } }
        public Vector2 anchorMax { get => anchorMaxValue; set { anchorMaxValue = value; Apply(); } }
        public Vector2 anchoredPosition { get => anchoredPositionValue; set { anchoredPositionValue = value; Apply(); } }
        public Vector2 sizeDelta { get => sizeDeltaValue; set { sizeDeltaValue = value; Apply(); } }
        public Vector2 pivot { get => pivotValue; set { pivotValue = value; Apply(); } }

        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPositionValue.x - sizeDeltaValue.x * pivotValue.x, anchoredPositionValue.y - sizeDeltaValue.y * pivotValue.y);
            set
            {
                Vector2 shift = value - offsetMin;
                sizeDeltaValue -= shift;
                anchoredPositionValue += new Vector2(shift.x * (1 - pivotValue.x), shift.y * (1 - pivotValue.y));
                Apply();
            }
        }

        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPositionValue.x + sizeDeltaValue.x * (1 - pivotValue.x), anchoredPositionValue.y + sizeDeltaValue.y * (1 - pivotValue.y));
            set
            {
                Vector2 shift = value - offsetMax;
                sizeDeltaValue += shift;
                anchoredPositionValue += new Vector2(shift.x * pivotValue.x, shift.y * pivotValue.y);
                Apply();
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                return new Rect(-pivotValue.x * size.x, -pivotValue.y * size.y, size.x, size.y);
            }
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
                return;
            }
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
        }

        /// <summary>The screen-space root canvas on this object, which drives its rect; null otherwise.</summary>
        internal Canvas DrivingCanvas
        {
            get
            {
                var canvas = (Canvas)gameObject.GetComponent(typeof(Canvas));
                if (canvas == null || canvas.renderMode == RenderMode.WorldSpace) return null;
                for (Transform t = parent; t != null; t = t.parent)
                    if (t.gameObject.GetComponent(typeof(Canvas)) != null) return null;
                return canvas;
            }
        }

        internal Vector2 Size()
        {
            Canvas root = DrivingCanvas;
            if (root != null)
            {
                float scale = root.scaleFactor > 0 ? root.scaleFactor : 1;
                return new Vector2(Screen.width / scale, Screen.height / scale);
            }
            Vector2 outer = parent is RectTransform p ? p.Size() : Vector2.zero;
            return new Vector2(outer.x * (anchorMaxValue.x - anchorMinValue.x) + sizeDeltaValue.x,
                outer.y * (anchorMaxValue.y - anchorMinValue.y) + sizeDeltaValue.y);
        }

        /// <summary>Where the pivot sits in the parent's space when anchoredPosition is zero.</summary>
        Vector2 AnchorReference()
        {
            if (!(parent is RectTransform p)) return Vector2.zero;
            Rect r = p.rect;
            return new Vector2(r.x + Along(anchorMinValue.x, anchorMaxValue.x, pivotValue.x) * r.width,
                r.y + Along(anchorMinValue.y, anchorMaxValue.y, pivotValue.y) * r.height);
        }
        static float Along(float a, float b, float t) => a + (b - a) * t;

        /// <summary>Puts this rect (and the rects below it) where its layout says.</summary>
        internal void Apply()
        {
            applying = true;
            try
            {
                Canvas root = DrivingCanvas;
                if (root != null)
                {
                    Vector2 size = Size();
                    float scale = root.scaleFactor > 0 ? root.scaleFactor : 1;
                    anchorMinValue = anchorMaxValue = Vector2.zero;
                    sizeDeltaValue = size;
                    anchoredPositionValue = new Vector2(size.x * pivotValue.x, size.y * pivotValue.y);
                    Vector3 outer = parent != null ? parent.lossyScale : Vector3.one;
                    localScale = new Vector3(Ratio(scale, outer.x), Ratio(scale, outer.y), Ratio(scale, outer.z));
                    rotation = Quaternion.identity;
                    position = new Vector3(Screen.width * pivotValue.x, Screen.height * pivotValue.y, 0);
                }
                else
                {
                    Vector2 at = AnchorReference() + anchoredPositionValue;
                    Vector3 local = localPosition;
                    if (local.x != at.x || local.y != at.y) localPosition = new Vector3(at.x, at.y, local.z);
                }
            }
            finally { applying = false; }
            Vector2 now = Size();
            bool resized = now.x != appliedSize.x || now.y != appliedSize.y;
            appliedSize = now;
            foreach (Transform child in Children.ToArray()) if (child is RectTransform r) r.Apply();
            if (resized) DimensionsChanged();
        }
        static float Ratio(float a, float b) => b == 0 ? a : a / b;

        void DimensionsChanged()
        {
            if (!gameObject.activeInHierarchy) return;
            foreach (Component c in gameObject.components.ToArray())
                if (c is Behaviour b && b.isActiveAndEnabled) b.Send("OnRectTransformDimensionsChange");
        }

        /// <summary>A move through localPosition or position keeps the layout in step: the anchored position follows.</summary>
        internal override void Moved()
        {
            if (applying || gameObject == null || DrivingCanvas != null) return;
            Vector2 at = AnchorReference();
            Vector3 local = localPosition;
            anchoredPositionValue = new Vector2(local.x - at.x, local.y - at.y);
        }

        internal override void ParentChanged() => Apply();

        internal override void CopyTo(Transform other)
        {
            base.CopyTo(other);
            if (!(other is RectTransform r)) return;
            r.anchorMinValue = anchorMinValue; r.anchorMaxValue = anchorMaxValue;
            r.anchoredPositionValue = anchoredPositionValue; r.sizeDeltaValue = sizeDeltaValue; r.pivotValue = pivotValue;
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Where a screen point's ray (the camera's, or straight into an overlay with no camera) meets the rect's plane.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            Ray ray = cam == null
                ? new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward)
                : cam.ScreenPointToRay(screenPoint);
            Vector3 normal = rect.rotation * Vector3.back;
            float facing = Vector3.Dot(ray.direction, normal);
            if (Mathf.Abs(facing) < 1e-6f) return false;
            // This stub counts a plane hit behind the ray's origin (a negative distance) as a hit,
            // unlike Unity, whose Plane.Raycast returns false there and makes this method return
            // false.
            float distance = Vector3.Dot(rect.position - ray.origin, normal) / facing;
            localPoint = rect.InverseTransformPoint(ray.origin + ray.direction * distance);
            return true;
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
            cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);

        internal static Rect ScreenRect(RectTransform target, Camera cam)
        {
            var corners = new Vector3[4];
            target.GetWorldCorners(corners);
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue);
            foreach (Vector3 corner in corners)
            {
                Vector2 p = WorldToScreenPoint(cam, corner);
                min = Vector2.Min(min, p); max = Vector2.Max(max, p);
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }
    }
}
