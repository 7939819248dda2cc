/*
 * Draws a floor ring, an arrow and a crosshair, plus an on-screen hint, where the laser dot must
 * rest for the book action. Every frame, LateUpdate works out visibility from the director. It
 * needs a running session, a first successful distraction, no commit or real contact yet, and
 * either the book hint card showing or the AwaitBook step. The marker objects are built lazily,
 * the first time they are needed. While shown, the ring is rebuilt at dotGoal with bookDotRadius,
 * the same radius that DotNearBook tests, so the circle drawn matches the area that is accepted.
 * PrepareFocus lets callers build and place the ring in advance.
 */
using UnityEngine;
using UnityEngine.UI;
using SeldeTor.Localization;

namespace SeldeTor.Tutorial
{
    /// <summary>
    /// World feedback for the authored book action. The learned floor circle is
    /// intentionally subtle, while the small window is centred on the accepted
    /// circle and names the player's actual laser switch/aiming task. It is
    /// enabled only for the bounded warm-up/book phase, adds no hide/observe
    /// presence signal, and recovery removes both views with the lesson.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(250)]
    public sealed class TutorialBookCue : MonoBehaviour
    {
        public TutorialDirector director;
        /// <summary>
        /// The text is passed through GameLocalization.Translate each time it is shown.
        /// </summary>
        public const string Instruction = "Свети в центр круга на полу рядом с книгой и удерживай луч";
        /// <summary>
        /// 64 points, reused by every PlaceRing call so rebuilding the ring does not allocate.
        /// </summary>
        private readonly Vector3[] circle = new Vector3[64];
        private GameObject marker;
        private Canvas canvas;
        private Text hint;
        private LineRenderer ring;
        private LineRenderer arrow;
        /// <summary>
        /// Made in Build and shared by all three lines; its colour changes each frame, and
        /// OnDestroy releases it.
        /// </summary>
        private Material material;

        public bool IsVisible => marker && marker.activeInHierarchy;
        public LineRenderer Ring => ring;
        /// <summary>
        /// Read through the director each time, so the ring follows the goal if the goal moves.
        /// </summary>
        public Vector3 TargetPosition => director.bookAction.dotGoal.position;
        public float Radius => director.config.bookDotRadius;

        public void PrepareFocus()
        {
            // The ring is created in Build, so Build must run before PlaceRing.
            if (!marker) { Build(); }
            PlaceRing();
            // This checks only for a commit or a real contact; the next LateUpdate applies the
            // full visibility rule.
            marker.SetActive(!director.bookAction.mechanism.Committed &&
                !director.bookAction.RealContact);
        }

        private void PlaceRing()
        {
            // Lifts the marker slightly above the goal point.
            marker.transform.position = TargetPosition + Vector3.up * .006f;
            for (int i = 0; i < circle.Length; i++)
            {
                // The angle step is 2π/64. For example, i=16 gives a=π/2, which places the point
                // at (0, 0, Radius).
                float a = i * Mathf.PI * 2f / circle.Length;
                circle[i] = new Vector3(Mathf.Cos(a) * Radius, 0f, Mathf.Sin(a) * Radius);
            }
            ring.SetPositions(circle);
        }

        private void Build()
        {
            material = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            material.SetColor("_BaseColor", new Color(1f, .82f, .32f));
            marker = new GameObject("Book laser floor target");
            // Passing false keeps local coordinates, so the marker sits at this object's origin
            // until PlaceRing moves it.
            marker.transform.SetParent(transform, false);
            ring = Line("Exact accepted floor circle", true);
            arrow = Line("Downward floor target arrow", false);
            // The ring loops, so its 64 points close into a circle; the arrow's five points are
            // set each frame in LateUpdate.
            ring.positionCount = circle.Length; arrow.positionCount = 5;
            LineRenderer centre = Line("Precise floor aiming centre", false);
            centre.positionCount = 5;
            // The line runs from −x to +x, back to the centre, then from −z to +z, drawing a 3 cm
            // cross.
            centre.SetPositions(new[]
            {
                new Vector3(-.015f, 0f, 0f), new Vector3(.015f, 0f, 0f),
                Vector3.zero, new Vector3(0f, 0f, -.015f), new Vector3(0f, 0f, .015f)
            });
            GameObject canvasObject = new GameObject("Book aiming instruction",
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            canvasObject.transform.SetParent(transform, false);
            canvas = canvasObject.GetComponent<Canvas>();
            // Overlay mode with sortingOrder 450 draws above canvases with a lower order.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 450;
            var scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scales from a 1280×720 reference, weighting width and height equally.
            scaler.referenceResolution = new Vector2(1280f, 720f); scaler.matchWidthOrHeight = .5f;
            hint = new GameObject("Localized floor aiming instruction",
                typeof(RectTransform), typeof(Text), typeof(Outline)).GetComponent<Text>();
            hint.transform.SetParent(canvasObject.transform, false);
            RectTransform r = hint.rectTransform;
            // Both anchors share one point: centred horizontally, 16% up from the bottom of the
            // screen.
            r.anchorMin = r.anchorMax = new Vector2(.5f, .16f);
            r.sizeDelta = new Vector2(740f, 52f);
            hint.font = GameLocalization.InterfaceFont; hint.fontSize = 18;
            hint.alignment = TextAnchor.MiddleCenter; hint.color = new Color(1f, .91f, .66f);
            // The text does not catch raycasts, and longer translations can spill past the 52-unit
            // height.
            hint.raycastTarget = false; hint.verticalOverflow = VerticalWrapMode.Overflow;
            var outline = hint.GetComponent<Outline>();
            outline.effectColor = new Color(.03f, .025f, .015f, .95f);
            outline.effectDistance = new Vector2(1f, -1f);
        }
        private LineRenderer Line(string label, bool loop)
        {
            GameObject go = new GameObject(label, typeof(LineRenderer));
            go.transform.SetParent(marker.transform, false);
            LineRenderer l = go.GetComponent<LineRenderer>();
            // Points are local to the marker, so moving the marker moves all three lines together.
            l.sharedMaterial = material; l.useWorldSpace = false; l.loop = loop;
            l.widthMultiplier = .004f; l.numCapVertices = 3; l.numCornerVertices = 3;
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            l.receiveShadows = false;
            return l;
        }

        /// <summary>
        /// The execution order of 250 makes this run after LateUpdate on lower-order scripts.
        /// </summary>
        private void LateUpdate()
        {
            if (!director) { return; }
            bool bookHintShowing = director.cards.Showing &&
                director.cards.CurrentId == TutorialCardId.BookHint;
            // Show the cue either inside the book explanation or in the
            // bounded book phase; never after an actual book-contact success.
            bool show = director.session.State == SessionState.Running &&
                director.FirstDistractionSucceeded &&
                !director.bookAction.mechanism.Committed &&
                !director.bookAction.RealContact &&
                (bookHintShowing || director.Step == TutorialStep.AwaitBook);
            // Nothing is created until the cue first needs to show.
            if (show && !marker) { Build(); }
            if (!marker) { return; }
            marker.SetActive(show);
            // The hint is hidden while any card shows, so the book hint card appears with only the
            // floor marker.
            canvas.enabled = show && !director.cards.Showing;
            if (!show) { return; }
            PlaceRing();
            // Brightness swings between 0.65 and 1.0 over 2.4 s of unscaled time, so it keeps
            // pulsing even when time is paused.
            float pulse = .825f + .175f * Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f / 2.4f);
            // Moves the arrow up and down by ±0.012 at 3 rad/s.
            float bob = .012f * Mathf.Sin(Time.unscaledTime * 3f);
            material.SetColor("_BaseColor", new Color(1f, .82f, .32f) * pulse);
            // The shaft runs from 0.150 down to the tip at 0.035, and the two head strokes go out
            // to ±0.028 at 0.065.
            arrow.SetPositions(new[]
            {
                new Vector3(0f, .150f + bob, 0f), new Vector3(0f, .035f + bob, 0f),
                new Vector3(-.028f, .065f + bob, 0f), new Vector3(0f, .035f + bob, 0f),
                new Vector3(.028f, .065f + bob, 0f)
            });
            // Translating every frame picks up a change of language.
            hint.text = GameLocalization.Translate(Instruction);
        }

        private void OnDisable()
        {
            // Hides the cue without destroying it; LateUpdate shows it again after the component
            // is re-enabled.
            if (marker) { marker.SetActive(false); }
            if (canvas) { canvas.enabled = false; }
        }

        private void OnDestroy()
        {
            // The material is created at runtime, so it is freed here.
            if (material) { Object.Destroy(material); }
        }
    }
}
