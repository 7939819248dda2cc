/*
 * Builds an overlay canvas on first use and shows queued tutorial cards one at a time. While a
 * card is up it turns off gameplay input, can pause the session, and puts both back when the queue
 * runs out. Show enqueues a request and opens it if nothing is pending. Update fades the card in
 * and reads keys, then after a fade-out waits for all input to be released before FinishNavigation
 * steps through history, exits, or completes the card. Each request keeps a focus binding that
 * ResolveFocus projects to a screen rectangle every frame to place the dimming spotlight and the
 * arrow.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SeldeTor.Tutorial
{
    /// <summary>
    /// Compact reading card for the tutorial.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class TutorialCardUI : MonoBehaviour
    {
        /// <summary>
        /// When a card uses the state table, Display requires exactly five sprites here, none null,
        /// and exactly five entries in stateExplanations.
        /// </summary>
        public Sprite[] stateSprites = new Sprite[5];
        public string[] stateExplanations;
        /// <summary>
        /// These four references and a font must be set before the first Show, or Ensure throws.
        /// </summary>
        public GameSession session;
        public GameInput gameplayInput;
        public PlayerController player;
        public PlayerInteractor interactor;
        public RectTransform lifeTarget;
        /// <summary>
        /// Ensure replaces this with the font at Resources path UI/Comfortaa when that loads, so
        /// the inspector value only matters if that load fails.
        /// </summary>
        public Font font;
        /// <summary>
        /// Used for both the fade-in and the fade-out; the ratios floor it at 0.01 s.
        /// </summary>
        public float fadeSeconds = 0.2f;
        public float arrowGapPixels = 10f;
        /// <summary>
        /// Applies to world targets only; UI targets use a fixed 18 px padding.
        /// </summary>
        public float focusPaddingPixels = 22f;
        public float focusFeatherPixels = 18f;
        /// <summary>
        /// Time constant of the exponential smoothing a = 1 - exp(-dt / T); at 60 fps and 0.22 s, a
        /// is about 0.073 per frame.
        /// </summary>
        public float focusFadeSeconds = 0.22f;
        public float maximumDimming = 0.8f;

        /// <summary>
        /// Requests wait here until pending becomes null, then OpenNext dequeues them in order.
        /// </summary>
        private readonly Queue<Request> queue = new();
        /// <summary>
        /// Every opened request in order; index selects the one on screen, which may be older than
        /// pending when the player goes back.
        /// </summary>
        private readonly List<Request> history = new();
        private int index = -1;
        /// <summary>
        /// The newest opened request, the one whose Continue completes it; null means no card is
        /// showing.
        /// </summary>
        private Request pending;
        /// <summary>
        /// Live focus target, copied into each newly queued request and into the displayed history
        /// entry.
        /// </summary>
        private FocusBinding selection = new();
        /// <summary>
        /// Frame on which all keys and the mouse were first seen released during a close, or -1 if
        /// not yet.
        /// </summary>
        private int releasedFrame = -1;

        private Canvas canvas;
        private CanvasGroup group;
        private RectTransform canvasRect, panel, arrow;
        private TutorialSpotlightGraphic spotlight;
        private Text heading, body, buttonText;
        private Button button, backButton, menuButton;
        private GameObject table;
        private Image[] rowIcons;
        private Text[] rowTexts;
        private TutorialCardGraphic panelGraphic, arrowGraphic;
        /// <summary>
        /// The *WasEnabled flags hold what CaptureBlock saw and ReleaseBlock restores.
        /// </summary>
        private bool built, closing, blocked, inputWasEnabled, playerWasEnabled, viewWasEnabled, interactorWasEnabled;
        private bool oldCursorVisible, readingBefore, focusValid;
        private CursorLockMode oldCursor;
        /// <summary>
        /// clock and closeClock count unscaled seconds since the card appeared and since the close
        /// began, so pausing time does not stall the fades.
        /// </summary>
        private float clock, closeClock, dimAlpha;
        private int width, height;
        private Navigation navigation;
        /// <summary>
        /// animatedHole is the smoothed spotlight rectangle in screen pixels; targetRect is the raw
        /// target before padding.
        /// </summary>
        private Rect animatedHole, targetRect;
        private Vector2 panelSize;
        /// <summary>
        /// Values seen at the last Layout, compared by NeedsLayout to decide whether to lay out
        /// again.
        /// </summary>
        private string measuredBody, measuredHeading;
        private readonly string[] measuredRows = new string[5];
        private Font measuredFont;

        /// <summary>
        /// True from OpenNext until completion or cancel, including during fade-out and while
        /// browsing history.
        /// </summary>
        public bool Showing => pending != null;
        public bool IsBlocking => blocked;
        public TutorialCardId CurrentId => Showing && Displayed != null ? Displayed.data.id : TutorialCardId.Intro;
        public RectTransform Panel => panel;
        public RectTransform Arrow => arrow;
        public Button ContinueButton => button;
        public Button BackButton => backButton;
        public Button MenuButton => menuButton;
        public bool ArrowVisible => arrow && arrow.gameObject.activeSelf;
        public Vector2 ArrowTargetScreen { get; private set; }
        public Vector2 ArrowTipScreen { get; private set; }
        public float CurrentAlpha => group ? group.alpha : 0f;
        public bool FocusVisible => Showing && focusValid;
        public Rect SpotlightRect => animatedHole;
        public Rect FocusTargetRect => targetRect;
        public Rect PanelScreenRect => ScreenRect(panel);
        public float DimmingAlpha => dimAlpha;
        public int HistoryCount => history.Count;
        public int HistoryPosition => index;
        /// <summary>
        /// True when the player has gone back to an earlier card than the one still pending.
        /// </summary>
        public bool ViewingHistory => Showing && !ReferenceEquals(Displayed, pending);
        public event Action<TutorialCardId> Opened;
        public event Action<TutorialCardId> FocusRequested;
        public event Action ExitRequested;
        /// <summary>
        /// Null when index is out of range, such as -1 after CancelImmediate.
        /// </summary>
        private Request Displayed => index < 0 || index >= history.Count ? null : history[index];

        /// <summary>
        /// The focus is captured now: lifeArrow cards bind lifeTarget, others copy the current
        /// selection. onClosed runs once, when this card is confirmed with Continue as the pending
        /// card; Exit and CancelImmediate drop it uncalled.
        /// </summary>
        public void Show(TutorialCardData data, Action onClosed = null)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            Ensure();
            queue.Enqueue(new Request { data = data, done = onClosed, focus = data.lifeArrow ? new FocusBinding { ui = lifeTarget } : selection.Copy() });
            if (pending == null) OpenNext();
        }
        /// <summary>
        /// Besides replacing the selection, SaveFocus writes a copy into the displayed history
        /// entry, so going back and forward brings this focus back.
        /// </summary>
        public void SetFocusRect(RectTransform target) { selection = new FocusBinding { ui = target }; SaveFocus(); }
        public void SetFocus(RectTransform target) => SetFocusRect(target);
        /// <summary>
        /// The array is cloned so later changes by the caller do not alter the binding.
        /// </summary>
        public void SetFocusRenderers(Renderer[] targets) { selection = new FocusBinding { renderers = targets == null ? null : (Renderer[])targets.Clone() }; SaveFocus(); }
        /// <summary>
        /// A null renderer becomes an empty array, which TryTarget treats as no target.
        /// </summary>
        public void SetWorldFocus(Renderer target) => SetFocusRenderers(target ? new[] { target } : Array.Empty<Renderer>());
        public void SetWorldFocus(Transform target) { selection = new FocusBinding { point = target }; SaveFocus(); }
        public void ClearFocus() { selection = new FocusBinding(); SaveFocus(); }
        private void SaveFocus() { if (Showing && Displayed != null) Displayed.focus = selection.Copy(); if (built) ResolveFocus(); }

        /// <summary>
        /// Builds the hierarchy once. Sibling order sets draw order: shield, spotlight, panel, then
        /// arrow on top. The clear shield catches raycasts, so clicks do not reach UI under this
        /// canvas while the group blocks raycasts.
        /// </summary>
        private void Ensure()
        {
            if (built) return;
            Font loaded = Resources.Load<Font>("UI/Comfortaa");
            if (loaded) font = loaded;
            if (!session || !gameplayInput || !player || !interactor || !font)
                throw new InvalidOperationException("TutorialCardUI requires explicit session/input/player/interactor/font.");

            RectTransform root = Node("Tutorial compact reading cards", transform);
            canvas = root.gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order keeps this overlay above overlay canvases with lower orders.
            canvas.sortingOrder = 500;
            CanvasScaler scaler = root.gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280, 720);
            // 0.5 blends width and height equally when scaling from the 1280x720 reference.
            scaler.matchWidthOrHeight = 0.5f;
            root.gameObject.AddComponent<GraphicRaycaster>();
            canvasRect = root;
            group = root.gameObject.AddComponent<CanvasGroup>();
            // Hidden and not interactive until Display runs.
            group.alpha = 0;
            group.blocksRaycasts = group.interactable = false;

            RectTransform shield = Node("Full modal input shield", root);
            Stretch(shield);
            Image block = shield.gameObject.AddComponent<Image>();
            block.color = Color.clear;
            block.raycastTarget = true;

            RectTransform spot = Node("Actual target spotlight", root);
            Stretch(spot);
            spotlight = spot.gameObject.AddComponent<TutorialSpotlightGraphic>();
            spotlight.raycastTarget = false;

            panel = Node("Compact light reading plaque", root);
            panelGraphic = panel.gameObject.AddComponent<TutorialCardGraphic>();
            panelGraphic.color = Color.white;
            panelGraphic.raycastTarget = false;
            heading = Label("Centered heading", panel, 22);
            heading.fontStyle = FontStyle.Bold;
            body = Label("Centered exact tutorial text", panel, 21);
            table = Node("Five original state icons", panel).gameObject;
            // Exactly five rows, matching the five entries Display requires.
            rowIcons = new Image[5]; rowTexts = new Text[5];
            for (int i = 0; i < 5; i++)
            {
                RectTransform row = Node("State " + i, table.transform);
                RectTransform icon = Node("Original HUD sprite", row);
                rowIcons[i] = icon.gameObject.AddComponent<Image>(); rowIcons[i].preserveAspect = true; rowIcons[i].raycastTarget = false;
                rowTexts[i] = Label("Centered exact description", row, 18);
            }
            backButton = MakeButton("Back", "Назад", RequestBack, 145);
            button = MakeButton("Continue", "Продолжить", RequestClose, 180);
            // Kept so Display can change the Continue label per card.
            buttonText = button.GetComponentInChildren<Text>();
            menuButton = MakeButton("Menu", "В меню", RequestMenu, 145);

            arrow = Node("High contrast target arrow", root);
            // The top pivot is placed at the point next to the target, so each rotation in
            // PositionArrow swings the body away from it.
            arrow.pivot = new Vector2(.5f, 1);
            arrowGraphic = arrow.gameObject.AddComponent<TutorialCardGraphic>();
            arrowGraphic.arrow = true;
            arrowGraphic.raycastTarget = false;
            arrow.gameObject.SetActive(false);
            built = true;
            Layout();
        }

        /// <summary>
        /// The width here is only initial; LayoutContents sizes every button again.
        /// </summary>
        private Button MakeButton(string name, string text, Action action, float width)
        {
            RectTransform r = Node(name, panel);
            r.sizeDelta = new Vector2(width, 40);
            TutorialCardGraphic g = r.gameObject.AddComponent<TutorialCardGraphic>();
            g.pill = true; g.glow = false; g.color = Color.white;
            Button b = r.gameObject.AddComponent<Button>();
            b.targetGraphic = g;
            b.onClick.AddListener(() => action());
            Text t = Label(name + " text", r, 20); t.text = text; t.fontStyle = FontStyle.Bold;
            Stretch(t.rectTransform);
            return b;
        }

        /// <summary>
        /// Saves state only on the first block of a run, so cards shown back to back never
        /// overwrite it and ReleaseBlock returns to the state before the first card.
        /// </summary>
        private void CaptureBlock()
        {
            if (blocked) return;
            blocked = true;
            readingBefore = session.ReadingPaused;
            inputWasEnabled = gameplayInput.enabled;
            playerWasEnabled = player.enabled;
            viewWasEnabled = player.View.enabled;
            interactorWasEnabled = interactor.enabled;
            oldCursor = Cursor.lockState;
            oldCursorVisible = Cursor.visible;
        }
        private void ApplyBlock()
        {
            CaptureBlock();
            // A pause set by one card stays on for later cards until ReleaseBlock.
            if (pending.data.pauseGame) session.SetReadingPause(true);
            if (pending.data.blockControls)
            {
                gameplayInput.enabled = false; player.enabled = false; player.View.enabled = false; interactor.enabled = false;
                interactor.ClearSelection();
            }
            // The cursor is freed for every card, whether or not it blocks controls.
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        }
        /// <summary>
        /// Requires a non-empty queue. History grows through the run and is cleared only by
        /// CancelImmediate.
        /// </summary>
        private void OpenNext()
        {
            pending = queue.Dequeue();
            history.Add(pending); index = history.Count - 1;
            ApplyBlock(); Display();
        }
        private void Display()
        {
            // Resetting the timers makes every display fade in from zero, including steps back and
            // forward through history.
            clock = closeClock = 0; closing = false; releasedFrame = -1;
            group.alpha = 0; group.blocksRaycasts = group.interactable = true;
            TutorialCardData d = Displayed.data;
            heading.text = d.title ?? ""; body.text = d.body ?? "";
            // Only the pending card shows its own button label; earlier cards show the generic
            // Continue label.
            buttonText.text = ReferenceEquals(Displayed, pending) ? d.button : "Продолжить";
            heading.gameObject.SetActive(!string.IsNullOrEmpty(heading.text));
            body.gameObject.SetActive(!d.stateTable);
            table.SetActive(d.stateTable);
            if (d.stateTable)
            {
                if (stateSprites == null || stateSprites.Length != 5 || stateExplanations == null || stateExplanations.Length != 5)
                    throw new InvalidOperationException("Five original tutorial icons/descriptions are required.");
                for (int i = 0; i < 5; i++)
                {
                    if (!stateSprites[i]) throw new InvalidOperationException("Missing original state sprite: " + i);
                    rowIcons[i].sprite = stateSprites[i]; rowTexts[i].text = stateExplanations[i];
                }
            }
            // Restores the focus stored with this card; a lifeArrow card with no stored UI target
            // falls back to lifeTarget.
            selection = Displayed.focus?.Copy() ?? new FocusBinding();
            if (d.lifeArrow && !selection.ui) selection = new FocusBinding { ui = lifeTarget };
            // The events fire before Layout, so handlers can change text or call SetFocus, which
            // SaveFocus stores into this card.
            FocusRequested?.Invoke(d.id); Opened?.Invoke(d.id); Layout(); ResolveFocus();
        }

        private void Update()
        {
            if (pending == null) return;
            clock += Time.unscaledDeltaTime;
            // Turned off again every frame, so other code that turns these components on during a
            // card is overridden.
            if (pending.data.blockControls)
            {
                gameplayInput.enabled = false; player.enabled = false; player.View.enabled = false; interactor.enabled = false;
            }
            // Layout is held off while the left button is down, so the panel does not move under a
            // click in progress.
            bool drag = Mouse.current != null && Mouse.current.leftButton.isPressed;
            if (!closing && !drag && NeedsLayout()) Layout();
            ResolveFocus();
            UpdateSpotlight();

            if (!closing)
            {
                // Navigate ignores input until alpha reaches 0.99; SmoothStep reaches that near
                // 94% of fadeSeconds, about 0.19 s at the default 0.2.
                group.alpha = Mathf.SmoothStep(0, 1, Mathf.Clamp01(clock / Mathf.Max(.01f, fadeSeconds)));
                var k = Keyboard.current;
                // Key presses in the first 0.15 s after a card appears are ignored.
                if (clock > .15f && k != null)
                {
                    // On the first card RequestBack becomes Exit, so Escape leaves the tutorial.
                    if (k.escapeKey.wasPressedThisFrame) { RequestBack(); return; }
                    if (k.spaceKey.wasPressedThisFrame || k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame) RequestClose();
                }
                return;
            }

            closeClock += Time.unscaledDeltaTime;
            group.alpha = 1f - Mathf.SmoothStep(0, 1, Mathf.Clamp01(closeClock / Mathf.Max(.01f, fadeSeconds)));
            var k2 = Keyboard.current;
            var m = Mouse.current;
            // Finishing waits for the fade to end and for all keys and the mouse to be released at
            // least one frame earlier. For example, if Enter is still held when the fade ends,
            // hold resets the marker; the first free frame records it, and the next frame
            // finishes. This stops one press from also acting on the next card or on gameplay.
            bool hold = (k2 != null && (k2.spaceKey.isPressed || k2.enterKey.isPressed || k2.numpadEnterKey.isPressed || k2.escapeKey.isPressed)) || (m != null && m.leftButton.isPressed);
            if (hold) { releasedFrame = -1; return; }
            if (releasedFrame < 0) { releasedFrame = Time.frameCount; return; }
            if (closeClock >= fadeSeconds && Time.frameCount > releasedFrame) FinishNavigation();
        }

        public void RequestClose() => Navigate(Navigation.Continue);
        public void RequestBack() => Navigate(index > 0 ? Navigation.Back : Navigation.Exit);
        public void RequestMenu() => Navigate(Navigation.Exit);
        private void Navigate(Navigation request)
        {
            // Ignored when no card shows, a close is under way, or the card has not fully faded
            // in.
            if (!Showing || closing || group.alpha < .99f) return;
            navigation = request; closing = true; closeClock = 0;
            // Buttons stay off until LayoutContents turns them on again after the next Display.
            button.interactable = backButton.interactable = menuButton.interactable = false;
        }
        private void FinishNavigation()
        {
            if (navigation == Navigation.Exit)
            {
                // Exit drops queued cards and their callbacks, then leaves through ExitRequested
                // handlers or, with none, the session's ReturnToMenu.
                CancelImmediate();
                if (ExitRequested != null) ExitRequested();
                else if (session) session.ReturnToMenu();
                return;
            }
            // Back shows the previous history entry; pending and the input block stay as they are.
            if (navigation == Navigation.Back) { index--; Display(); return; }
            // Continue on an earlier card steps forward one entry instead of completing the
            // pending card.
            if (!ReferenceEquals(Displayed, pending)) { index++; Display(); return; }

            Request old = pending; Action done = null;
            // The consumed flag and clearing done ensure the callback runs at most once.
            if (!old.consumed) { old.consumed = true; done = old.done; old.done = null; }
            pending = null;
            // The next card opens before the callback runs, so the block is never lifted between
            // cards. A Show from the callback enqueues, since pending is set again.
            if (queue.Count > 0) { OpenNext(); done?.Invoke(); return; }
            // On the last card, gameplay state is restored before the callback runs; a Show from
            // the callback captures the block again.
            HidePresentation(); ReleaseBlock(); done?.Invoke();
        }
        private void ReleaseBlock()
        {
            // Each reference is checked so restoring tolerates components destroyed during
            // teardown.
            if (!blocked) return;
            blocked = false;
            if (gameplayInput) gameplayInput.enabled = inputWasEnabled;
            if (player) { player.enabled = playerWasEnabled; if (player.View) player.View.enabled = viewWasEnabled; }
            if (interactor) interactor.enabled = interactorWasEnabled;
            // Restores the earlier pause value even if no card paused the session.
            if (session) session.SetReadingPause(readingBefore);
            Cursor.lockState = oldCursor; Cursor.visible = oldCursorVisible;
        }
        private void HidePresentation()
        {
            group.alpha = 0; group.blocksRaycasts = group.interactable = false;
            // A zero rectangle with visibility off hides the spotlight hole.
            arrow.gameObject.SetActive(false); focusValid = false; dimAlpha = 0; animatedHole = targetRect = default; spotlight.SetVisual(default, false, 0, 0);
        }
        /// <summary>
        /// Discards the queue and history without calling any onClosed callback, then lifts the
        /// block.
        /// </summary>
        public void CancelImmediate()
        {
            queue.Clear(); pending = null; history.Clear(); index = -1; closing = false; selection = new();
            if (built) HidePresentation();
            ReleaseBlock();
        }

        /// <summary>
        /// Sizes the panel in canvas units and converts it to screen pixels with scaleFactor, which
        /// SetPanel converts back. On a 1280-wide canvas a normal card is min(1248, 820) = 820
        /// wide. With a heading and 60-unit body text its height is 24+30+60+20+44+20 = 198, raised
        /// to the 220 minimum. Normal cards sit 16 units above the screen bottom; state-table cards
        /// are centered.
        /// </summary>
        private void Layout()
        {
            if (!built) return;
            width = Screen.width; height = Screen.height;
            // Forces canvas updates so canvasRect and scaleFactor match the current screen before
            // measuring.
            Canvas.ForceUpdateCanvases();
            bool overview = Displayed != null && Displayed.data.stateTable;
            float availableWidth = canvasRect.rect.width - 32;
            float panelWidth = Mathf.Max(320, Mathf.Min(availableWidth, overview ? 940 : 820));
            float headingHeight = heading.gameObject.activeSelf ? 30 : 0;
            float h = overview ? 450 : Mathf.Max(220, 24 + headingHeight + TextHeight(body.text, panelWidth - 64, 21) + 20 + 44 + 20);
            panelSize = new Vector2(panelWidth, Mathf.Min(canvasRect.rect.height - 32, h));
            SetPanel(new Rect((Screen.width - panelWidth * canvas.scaleFactor) * .5f, overview ? (Screen.height - panelSize.y * canvas.scaleFactor) * .5f : 16 * canvas.scaleFactor, panelWidth * canvas.scaleFactor, panelSize.y * canvas.scaleFactor));
            LayoutContents(overview);
            measuredBody = body.text;
            measuredHeading = heading.text;
            measuredFont = body.font;
            for (int i = 0; i < 5; i++) measuredRows[i] = rowTexts[i].text;
        }
        private bool NeedsLayout() { if (width != Screen.width || height != Screen.height || measuredBody != body.text || measuredHeading != heading.text || !ReferenceEquals(measuredFont, body.font)) return true; for (int i = 0; i < 5; i++) if (measuredRows[i] != rowTexts[i].text) return true; return false; }
        /// <summary>
        /// Positions are relative to the panel center with y up. For a 220-high panel with heading,
        /// the heading centers at 71 and its bottom is 56. The button strip top is -26, so the body
        /// centers at 15 and is 82 tall.
        /// </summary>
        private void LayoutContents(bool overview)
        {
            float panelWidth = panelSize.x, panelHeight = panelSize.y;
            float hHeight = heading.gameObject.activeSelf ? 30 : 0;
            Center(heading.rectTransform, new Vector2(0, panelHeight * .5f - 24 - hHeight * .5f), new Vector2(panelWidth - 64, hHeight));
            heading.fontSize = 22;
            float buttonStripTop = -panelSize.y * .5f + 84f;
            float headingBottom = panelSize.y * .5f - 24 - hHeight;
            Center(body.rectTransform, new Vector2(0, (headingBottom + buttonStripTop) * .5f), new Vector2(panelWidth - 64, Mathf.Max(60, headingBottom - buttonStripTop)));
            body.fontSize = 21;
            Center((RectTransform)table.transform, new Vector2(0, 0), new Vector2(panelWidth - 64, 310));
            // Five 60-unit rows centered at 124, 62, 0, -62 and -124 fit the 310-unit table.
            const int topRowY = 124, rowSpacing = 62;
            for (int i = 0; i < 5; i++)
            {
                RectTransform row = (RectTransform)rowIcons[i].transform.parent;
                float rowWidth = panelWidth - 72;
                Center(row, new Vector2(0, topRowY - i * rowSpacing), new Vector2(rowWidth, 60));
                Center(rowIcons[i].rectTransform, new Vector2(-rowWidth * .5f + 30, 0), new Vector2(56, 56));
                Center(rowTexts[i].rectTransform, new Vector2(34, 0), new Vector2(Mathf.Min(720, rowWidth - 84), 56));
                rowTexts[i].fontSize = 18;
            }
            // Buttons center 40 units above the panel bottom. At width 820 the side offset is
            // min(195, 213.2) = 195, the side buttons are 145 wide and Continue is 200.
            float bottomY = -panelSize.y * .5f + 40f;
            float controlInset = Mathf.Min(195, panelWidth * .26f);
            Center((RectTransform)backButton.transform, new Vector2(-controlInset, bottomY), new Vector2(Mathf.Min(145, panelWidth * .22f), 44));
            Center((RectTransform)button.transform, new Vector2(0, bottomY), new Vector2(Mathf.Min(200, panelWidth * .3f), 44));
            Center((RectTransform)menuButton.transform, new Vector2(controlInset, bottomY), new Vector2(Mathf.Min(145, panelWidth * .22f), 44));
            // Each oval graphic under the panel gets the current canvas scale, floored at 0.01,
            // and is marked for a mesh rebuild.
            foreach (var oval in panel.GetComponentsInChildren<TutorialOvalGraphic>(true)) { oval.pixelScale = Mathf.Max(.01f, canvas.scaleFactor); oval.SetVerticesDirty(); }
            button.interactable = backButton.interactable = menuButton.interactable = !closing;
        }

        /// <summary>
        /// The hole is the target scaled 1.5 times about its center plus padding on each side. A
        /// 100x40 UI target centered at (640,400) with 18 px padding gives a 186x96 rect from
        /// (547,352). If that rect comes within 8 px of the panel, the focus is dropped: no hole
        /// and no arrow.
        /// </summary>
        private void ResolveFocus()
        {
            if (!built || pending == null) return;
            focusValid = TryTarget(selection, out Rect target);
            targetRect = focusValid ? target : default;
            if (focusValid)
            {
                float pad = selection.ui ? 18 : focusPaddingPixels;
                Rect r = new(target.center - target.size * .75f - Vector2.one * pad, target.size * 1.5f + Vector2.one * pad * 2);
                focusValid = !Overlaps(r, PanelScreenRect, 8);
                if (focusValid)
                {
                    float a = 1f - Mathf.Exp(-Time.unscaledDeltaTime / Mathf.Max(.01f, focusFadeSeconds));
                    // The first frame, with an empty hole, snaps to the rect; later frames ease
                    // toward it.
                    animatedHole = animatedHole.width <= 0 ? r : Lerp(animatedHole, r, a);
                    // If the eased rect would touch the panel, it jumps straight to the target
                    // rect.
                    if (Overlaps(animatedHole, PanelScreenRect, 4)) animatedHole = r;
                    PositionArrow(target);
                    return;
                }
            }
            arrow.gameObject.SetActive(false);
        }

        /// <summary>
        /// Dimming rises toward maximumDimming with or without a focus; the hole is cut only while
        /// the focus is valid. The feather is turned from screen pixels into canvas units.
        /// </summary>
        private void UpdateSpotlight()
        {
            float a = 1f - Mathf.Exp(-Time.unscaledDeltaTime / Mathf.Max(.01f, focusFadeSeconds));
            dimAlpha = Mathf.Lerp(dimAlpha, maximumDimming, a);
            Rect local = ToLocal(animatedHole);
            spotlight.SetVisual(local, focusValid && animatedHole.width > 0, dimAlpha, focusFeatherPixels / Mathf.Max(.01f, canvas.scaleFactor));
            if (ArrowVisible)
            {
                // The pulse has a 1.1 s period and scales width by up to 3.5% and height by up to
                // 5.5%.
                float p = Mathf.Sin(Time.unscaledTime * Mathf.PI * 2 / 1.1f);
                arrow.localScale = new Vector3(1 + .035f * p, 1 + .055f * p, 1);
                arrowGraphic.pulse = p;
                arrowGraphic.SetVerticesDirty();
            }
        }

        /// <summary>
        /// Checks ui first, then point, then renderers, using the first one set. Results are screen
        /// pixels with the origin at bottom-left.
        /// </summary>
        private bool TryTarget(FocusBinding target, out Rect result)
        {
            result = default;
            if (target == null) return false;
            if (target.ui)
            {
                if (!target.ui.gameObject.activeInHierarchy) return false;
                result = ScreenRect(target.ui);
                // A UI rect fully off screen is rejected; a partly visible one is clamped to the
                // screen.
                if (result.xMax <= 0 || result.xMin >= Screen.width || result.yMax <= 0 || result.yMin >= Screen.height) return false;
                result = Clamp(result);
                return result.width > 0 && result.height > 0;
            }
            // World targets need a Camera on the player's View object.
            Camera camera = player && player.View ? player.View.GetComponent<Camera>() : null;
            if (!camera) return false;
            if (target.point)
            {
                Vector3 projected = camera.WorldToScreenPoint(target.point.position);
                // A point becomes a fixed 90 px square, rejected when behind the near plane or off
                // screen.
                if (projected.z <= camera.nearClipPlane || projected.x < 0 || projected.x > Screen.width || projected.y < 0 || projected.y > Screen.height) return false;
                result = new Rect(projected.x - 45, projected.y - 45, 90, 90);
                return true;
            }
            bool any = false;
            Vector2 min = new(float.MaxValue, float.MaxValue), max = new(float.MinValue, float.MinValue);
            if (target.renderers != null)
            {
                foreach (Renderer renderer in target.renderers)
                {
                    // Destroyed, disabled, hidden or inactive renderers add nothing to the bounds.
                    if (!renderer || !renderer.enabled || renderer.forceRenderingOff || !renderer.gameObject.activeInHierarchy) continue;
                    Bounds bounds = renderer.bounds;
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 p = camera.WorldToScreenPoint(new Vector3((i & 1) == 0 ? bounds.min.x : bounds.max.x, (i & 2) == 0 ? bounds.min.y : bounds.max.y, (i & 4) == 0 ? bounds.min.z : bounds.max.z));
                        // Any box corner behind the near plane rejects the whole target, not just
                        // that renderer.
                        if (p.z <= camera.nearClipPlane) return false;
                        min = Vector2.Min(min, p); max = Vector2.Max(max, p); any = true;
                    }
                }
            }
            if (!any || max.x < 0 || min.x > Screen.width || max.y < 0 || min.y > Screen.height) return false;
            result = Clamp(Rect.MinMaxRect(min.x, min.y, max.x, max.y));
            return result.width > 0 && result.height > 0;
        }
        /// <summary>
        /// Tries below, above, left and right of the target in that order. The first side whose
        /// 56x88 box, or 88x56 for left and right, stays 4 px inside the screen and 4 px clear of
        /// the panel wins. If none fits, the arrow is hidden.
        /// </summary>
        private void PositionArrow(Rect target)
        {
            Vector2[] origins = { new(target.center.x, target.yMin), new(target.center.x, target.yMax), new(target.xMin, target.center.y), new(target.xMax, target.center.y) };
            Vector2[] directions = { Vector2.down, Vector2.up, Vector2.left, Vector2.right };
            float[] angles = { 0, 180, -90, 90 };
            for (int i = 0; i < 4; i++)
            {
                Vector2 p = origins[i] + directions[i] * arrowGapPixels;
                Rect bounds = i < 2 ? new Rect(p.x - 28, i == 0 ? p.y - 88 : p.y, 56, 88) : new Rect(i == 2 ? p.x - 88 : p.x, p.y - 28, 88, 56);
                if (bounds.xMin < 4 || bounds.yMin < 4 || bounds.xMax > Screen.width - 4 || bounds.yMax > Screen.height - 4 || Overlaps(bounds, PanelScreenRect, 4)) continue;
                arrow.gameObject.SetActive(true);
                RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, p, null, out Vector2 local);
                arrow.anchorMin = arrow.anchorMax = new Vector2(.5f, .5f);
                arrow.anchoredPosition = local;
                // Dividing by scaleFactor keeps the arrow at 52x82 screen pixels at any
                // resolution.
                arrow.sizeDelta = new Vector2(52, 82) / canvas.scaleFactor;
                arrow.localRotation = Quaternion.Euler(0, 0, angles[i]);
                ArrowTargetScreen = origins[i];
                // The tip is read from the arrow's pivot, which sits at the chosen point p.
                ArrowTipScreen = RectTransformUtility.WorldToScreenPoint(null, arrow.position);
                return;
            }
            arrow.gameObject.SetActive(false);
        }

        /// <summary>
        /// A null camera is what screen-space overlay conversions take.
        /// </summary>
        private void SetPanel(Rect screen)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screen.center, null, out Vector2 local);
            panel.anchorMin = panel.anchorMax = new Vector2(.5f, .5f);
            panel.pivot = new Vector2(.5f, .5f);
            panel.anchoredPosition = local;
            panel.sizeDelta = screen.size / Mathf.Max(.01f, canvas.scaleFactor);
        }
        private Rect ToLocal(Rect screen)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screen.min, null, out Vector2 a);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screen.max, null, out Vector2 b);
            return Rect.MinMaxRect(a.x, a.y, b.x, b.y);
        }
        /// <summary>
        /// Returns the axis-aligned screen bounds of the four world corners, so a rotated element
        /// gets its bounding box. Overlay canvases use a null camera; a null target gives a zero
        /// rect.
        /// </summary>
        private static Rect ScreenRect(RectTransform target)
        {
            if (!target) return default;
            Canvas c = target.GetComponentInParent<Canvas>();
            Camera cam = c && c.renderMode != RenderMode.ScreenSpaceOverlay ? c.worldCamera : null;
            Vector3[] corners = new Vector3[4];
            target.GetWorldCorners(corners);
            Vector2 min = new(float.MaxValue, float.MaxValue), max = new(float.MinValue, float.MinValue);
            foreach (Vector3 corner in corners)
            {
                Vector2 p = RectTransformUtility.WorldToScreenPoint(cam, corner);
                min = Vector2.Min(min, p); max = Vector2.Max(max, p);
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }
        /// <summary>
        /// A rect wholly off screen collapses to zero width or height, which callers reject.
        /// </summary>
        private static Rect Clamp(Rect r) => Rect.MinMaxRect(Mathf.Clamp(r.xMin, 0, Screen.width), Mathf.Clamp(r.yMin, 0, Screen.height), Mathf.Clamp(r.xMax, 0, Screen.width), Mathf.Clamp(r.yMax, 0, Screen.height));
        /// <summary>
        /// Grows a by gap on every side before testing, so rects closer than gap count as
        /// overlapping.
        /// </summary>
        private static bool Overlaps(Rect a, Rect b, float gap) { Rect expanded = new(a.xMin - gap, a.yMin - gap, a.width + gap * 2, a.height + gap * 2); return expanded.Overlaps(b); }
        private static Rect Lerp(Rect a, Rect b, float t) => new(Vector2.Lerp(a.position, b.position, t), Vector2.Lerp(a.size, b.size, t));
        /// <summary>
        /// Measures wrapped height with the body's settings at the given size, converts to canvas
        /// units by pixelsPerUnit, and adds 8 units of margin.
        /// </summary>
        private float TextHeight(string text, float available, int size)
        {
            TextGenerationSettings s = body.GetGenerationSettings(new Vector2(available, 0));
            s.fontSize = size; s.verticalOverflow = VerticalWrapMode.Overflow;
            return Mathf.Ceil(body.cachedTextGeneratorForLayout.GetPreferredHeight(text ?? "", s) / body.pixelsPerUnit) + 8;
        }
        private static RectTransform Node(string name, Transform parent)
        {
            var r = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer)).GetComponent<RectTransform>();
            r.SetParent(parent, false); return r;
        }
        private Text Label(string name, Transform parent, int size)
        {
            var t = Node(name, parent).gameObject.AddComponent<Text>();
            t.font = font; t.fontSize = size; t.color = new Color(.08f,.08f,.08f);
            t.alignment = TextAnchor.MiddleCenter; t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow; t.raycastTarget = false; return t;
        }
        private static void Stretch(RectTransform r) { r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero; }
        private static void Center(RectTransform r, Vector2 position, Vector2 size) { r.pivot = r.anchorMin = r.anchorMax = new Vector2(.5f,.5f); r.anchoredPosition = position; r.sizeDelta = size; }
        /// <summary>
        /// Turning the component off drops all cards and callbacks and restores gameplay state.
        /// </summary>
        private void OnDisable() => CancelImmediate();

        /// <summary>
        /// Only one field takes effect, in the priority order of TryTarget.
        /// </summary>
        private sealed class FocusBinding
        {
            public RectTransform ui;
            public Renderer[] renderers;
            public Transform point;
            /// <summary>
            /// Clones the renderer array but shares the renderers themselves.
            /// </summary>
            public FocusBinding Copy() => new() { ui = ui, renderers = renderers == null ? null : (Renderer[])renderers.Clone(), point = point };
        }
        /// <summary>
        /// consumed marks a request whose callback has already been taken, so it cannot run twice.
        /// </summary>
        private sealed class Request { public TutorialCardData data; public Action done; public bool consumed; public FocusBinding focus; }
        private enum Navigation { Continue, Back, Exit }
    }
}
