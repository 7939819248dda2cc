// Stand-in for UnityEngine.Canvas, CanvasGroup and CanvasRenderer: the UI's roots, their scale and group state.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }

    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;

        internal static readonly List<Canvas> Enabled = new List<Canvas>();
        [SerializeField] float scaleFactorValue = 1;
        [SerializeField] RenderMode renderModeValue;
        internal Vector3 appliedScreen = new Vector3(-1, -1, -1);

        public RenderMode renderMode { get => renderModeValue; set { renderModeValue = value; ApplyLayout(); } }
        [field: SerializeField] public int sortingOrder { get; set; }
        [field: SerializeField] public Camera worldCamera { get; set; }

        /// <summary>A root canvas with an enabled CanvasScaler takes the scaler's factor; a nested canvas takes its root's.</summary>
        public float scaleFactor
        {
            get
            {
                Canvas root = Root;
                if (root != this) return root.scaleFactor;
                var scaler = (CanvasScaler)gameObject.GetComponent(typeof(CanvasScaler));
                // Computed on every read from the current screen size; in Unity the CanvasScaler
                // writes its factor into the canvas when it updates, so a screen change shows only
                // after that.
                if (scaler != null && scaler.enabled && renderModeValue != RenderMode.WorldSpace) return scaler.ScaleFor(Screen.width, Screen.height);
                return scaleFactorValue;
            }
            set { scaleFactorValue = value; ApplyLayout(); }
        }

        /// <summary>The outermost canvas above (or at) this one.</summary>
        internal Canvas Root
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.gameObject.GetComponent(typeof(Canvas)) is Canvas c) root = c;
                return root;
            }
        }

        /// <summary>Calls the willRenderCanvases handlers, then rebuilds the graphics marked dirty.</summary>
        public static void ForceUpdateCanvases() => CanvasUpdate.Perform();

        internal static void SendWillRenderCanvases()
        {
            if (willRenderCanvases == null) return;
            foreach (WillRenderCanvases handler in willRenderCanvases.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static void ClearHandlers() => willRenderCanvases = null;

        internal override void EngineEnable()
        {
            CanvasUpdate.Touch();
            if (!Enabled.Contains(this)) Enabled.Add(this);
            ApplyLayout();
        }

        internal override void EngineDisable() => Enabled.Remove(this);

        /// <summary>Re-lays the rects of a driven root canvas (when asked only if changed: when the screen, the scale factor or its place changed).</summary>
        internal void ApplyLayout(bool onlyIfChanged = false)
        {
            if (gameObject == null || !(transform is RectTransform rt) || rt.DrivingCanvas != this) return;
            var screen = new Vector3(Screen.width, Screen.height, scaleFactor);
            var placed = new Vector3(Screen.width * rt.pivot.x, Screen.height * rt.pivot.y, 0);
            if (onlyIfChanged && screen == appliedScreen && (rt.position - placed).sqrMagnitude < .01f) return;
            appliedScreen = screen;
            rt.Apply();
        }
    }

    public sealed class CanvasGroup : Behaviour, ICanvasRaycastFilter
    {
        [field: SerializeField] public float alpha { get; set; } = 1;
        [field: SerializeField] public bool interactable { get; set; } = true;
        [field: SerializeField] public bool blocksRaycasts { get; set; } = true;

        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => blocksRaycasts;

        /// <summary>The product of the enabled groups' alphas from this object up.</summary>
        internal static float AlphaAt(Transform t)
        {
            // Unity's CanvasGroup has an ignoreParentGroups flag that ends this walk; the stub has
            // none, so each enabled group up to the root counts, here and in InteractableAt.
            // Example: enabled groups with alpha 0.5 and 0.4 above give 0.2.
            float alpha = 1;
            for (; t != null; t = t.parent)
                foreach (CanvasGroup g in t.gameObject.GetComponents<CanvasGroup>()) if (g.enabled) alpha *= g.alpha;
            return alpha;
        }

        internal static bool InteractableAt(Transform t)
        {
            for (; t != null; t = t.parent)
                foreach (CanvasGroup g in t.gameObject.GetComponents<CanvasGroup>()) if (g.enabled && !g.interactable) return false;
            return true;
        }
    }

    public sealed class CanvasRenderer : Component
    {
    }
}
