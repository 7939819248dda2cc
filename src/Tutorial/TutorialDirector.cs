/*
 * Runs the tutorial as a step machine in Update. Once the session runs with the laser held, it
 * shows the intro. Each later step waits for a real gameplay event (the cat watching the garland,
 * sustained laser play, the book latching, a crossing on the book, escaping the cat, reaching the
 * exit) and shows cards through TutorialCardUI, whose close callbacks set the next step. FocusCard
 * picks a HUD rect or world target per card, and LateUpdate turns the view toward it. Start
 * validates all authored references, and any failure goes to Fault, which pauses the session and
 * halts the machine.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace SeldeTor.Tutorial
{
    /// <summary>
    /// Execution order -100 runs this component's Awake, Start and Update ahead of scripts at the
    /// default order 0.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class TutorialDirector : MonoBehaviour, ILevelReset
    {
        public GameSession session;
        public LaserDistraction laser;
        public TutorialConfig config;
        public TutorialCardUI cards;
        public TutorialBookAction bookAction;
        public Collider bridgeEntry, bridgeFar, exitVolume;
        public Transform laserPracticePoint;
        public UnityEvent onCompleted = new UnityEvent();
        public event Action Completed;

        public TutorialStep Step { get; private set; }
        public bool FirstDistractionSucceeded { get; private set; }
        public bool BridgeTouched { get; private set; }
        public bool BridgeCrossed { get; private set; }
        public bool CompletionRequested { get; private set; }
        /// <summary>
        /// True only while waiting for the book, after the first laser success, with no card on
        /// screen.
        /// </summary>
        public bool BookCueAllowed => Step == TutorialStep.AwaitBook && FirstDistractionSucceeded && !cards.Showing;
        public bool PlayerThreatIntroduced { get; private set; }
        public bool HidingSucceeded { get; private set; }
        public event Action<string> Trace;
        /// <summary>
        /// Set only by Fault; a non-null value means the tutorial has halted.
        /// </summary>
        public string ConfigurationError { get; private set; }
        SeldeTor.Presentation.CatAnimationBridge bridge;
        /// <summary>
        /// entered stays true once the player has stood in bridgeEntry after the book latched.
        /// failed is set only by Fault and is not cleared by ResetLevelObject, so a fault remains
        /// in effect.
        /// </summary>
        bool entered, started, failed;
        /// <summary>
        /// observation and playClock accumulate scaled seconds for the Observe and AwaitFirstLaser
        /// steps; nextBookAttempt is the Time.time before which no new book request is sent.
        /// </summary>
        float observation, playClock, nextBookAttempt;
        Renderer[] focusRenderers;
        Transform focusPoint;
        GameHUD lessonHUD;

        void Awake()
        {
            // Player hunting is switched off before anything runs, so the cat can only chase after
            // the Hide card closes.
            if (session && session.Cat) session.Cat.SetPlayerHuntAllowed(false);
            // Guarantees a TutorialBookCue on this object and points it back here; FocusCard later
            // fetches the same component for the BookHint card.
            var cue = GetComponent<TutorialBookCue>(); if (!cue) cue = gameObject.AddComponent<TutorialBookCue>(); cue.director = this;
        }
        void OnEnable()
        {
            // These subscriptions are mirrored in OnDisable, so a disabled director receives no
            // card or cat events.
            if (cards) { cards.FocusRequested += FocusCard; cards.ExitRequested += ExitTutorial; }
            if (session && session.Cat) { session.Cat.PlayerEscaped += OnPlayerEscaped; session.Cat.PursuitTimedOut += OnPursuitTimedOut; }
        }
        void OnDisable()
        {
            if (cards) { cards.FocusRequested -= FocusCard; cards.ExitRequested -= ExitTutorial; }
            if (session && session.Cat) { session.Cat.PlayerEscaped -= OnPlayerEscaped; session.Cat.PursuitTimedOut -= OnPursuitTimedOut; }
        }
        void OnPlayerEscaped() { CompletePursuitLesson("real_hiding_succeeded"); }
        void OnPursuitTimedOut() { CompletePursuitLesson("pursuit_survived_timeout"); }

        /// <summary>
        /// Either a real escape or a pursuit timeout finishes the hiding lesson. The guard ignores
        /// events that arrive before the Hide card has introduced the threat, and repeats after
        /// success. Level progress entry 0 is marked completed at once.
        /// </summary>
        void CompletePursuitLesson(string reason)
        {
            if (!PlayerThreatIntroduced || HidingSucceeded) return;
            HidingSucceeded = true;
            SeldeTor.Presentation.LevelProgress.MarkCompleted(0);
            Trace?.Invoke(reason);
        }

        void ExitTutorial()
        {
            // A RoomComicFlow in the scene takes precedence for returning to the menu; otherwise
            // the session does it.
            var flow = FindAnyObjectByType<SeldeTor.Presentation.RoomComicFlow>();
            if (flow) flow.ReturnToMenu(); else session.ReturnToMenu();
        }
        /// <summary>
        /// Called by the card UI for each card shown. It clears the previous focus, then picks a
        /// HUD rect, a world point or a set of renderers depending on the card.
        /// </summary>
        void FocusCard(TutorialCardId id)
        {
            cards.ClearFocus();
            focusRenderers = null;
            focusPoint = null;
            if (!lessonHUD) lessonHUD = FindAnyObjectByType<GameHUD>(); var h = lessonHUD;
            // The HUD clock preview is on only for the Timer card; LateUpdate turns it off once no
            // card is showing.
            if (h) h.SetTutorialTimerPreview(id == TutorialCardId.Timer);
            // Timer and Health focus a HUD rect and return early, so LateUpdate has no world
            // target and does not turn the view.
            if (id == TutorialCardId.Timer) { if (h) cards.SetFocusRect(h.TimerTarget); return; }
            if (id == TutorialCardId.Health) { var hud = FindAnyObjectByType<GameHUD>(); if (hud) cards.SetFocusRect(hud.HealthTarget); return; }
            // Intro and Danger focus the garland bulbs; Laser, Success and Hide focus the cat's
            // attention target; BookHint focuses the cue ring, prepared on demand; Bridge focuses
            // the book's moving root; EscapeSuccess focuses the exit volume. Other cards, such as
            // States or Complete, get no focus.
            if (id == TutorialCardId.Intro || id == TutorialCardId.Danger) focusRenderers = session.Garland.Bulbs;
            else if (id == TutorialCardId.Laser || id == TutorialCardId.Success || id == TutorialCardId.Hide) focusPoint = session.Cat.GetComponent<SeldeTor.Presentation.CatAnimationBridge>().AttentionTarget;
            else if (id == TutorialCardId.BookHint) { var cue = GetComponent<TutorialBookCue>(); cue.PrepareFocus(); focusRenderers = new[] { cue.Ring }; }
            else if (id == TutorialCardId.Bridge) focusPoint = bookAction.mechanism.movingRoot;
            else if (id == TutorialCardId.EscapeSuccess) focusPoint = exitVolume.transform;
            // A world point wins over renderers; with neither, the focus stays cleared.
            if (focusPoint) cards.SetWorldFocus(focusPoint);
            else if (focusRenderers != null && focusRenderers.Length > 0) cards.SetFocusRenderers(focusRenderers);
        }
        void LateUpdate()
        {
            // Reveal the HUD clock only while its description is visible; normal play remains hidden.
            if (cards && !cards.Showing && lessonHUD && lessonHUD.TutorialTimerPreview) lessonHUD.SetTutorialTimerPreview(false);
            // The view is steered only while a card shows and a world target exists.
            if (!cards || !cards.Showing || (!focusPoint && (focusRenderers == null || focusRenderers.Length == 0)) || !session.Player) return;
            // Keep target inside deliberately narrow FOV and above its card; yaw
            // and pitch share one mix factor so they stop together.
            Vector3 target;
            // Renderers are merged into one bounds, so the view aims at the centre of the whole
            // group, such as the full garland rather than one bulb.
            if (focusPoint) target = focusPoint.position;
            else { var bounds = focusRenderers[0].bounds; foreach (var r in focusRenderers) if (r) bounds.Encapsulate(r.bounds); target = bounds.center; }
            var delta = target - session.Player.EyePosition;
            // Yaw is measured from +Z toward +X: a target at delta (1, y, 1) gives 45°.
            float yaw = Mathf.Atan2(delta.x, delta.z)*Mathf.Rad2Deg;
            // Elevation is negated, so a target below the eye yields a positive value: one unit
            // down and one unit away gives -(-45°) + 18° = 63°.
            float pitch = -Mathf.Atan2(delta.y,new Vector2(delta.x,delta.z).magnitude)*Mathf.Rad2Deg + 18f;
            var controller = session.Player.View;
            // This smoothing is independent of frame rate and of time scale. At 60 fps, mix is
            // about 1 - e^(-0.117) ≈ 0.11, so each frame closes roughly 11% of the remaining
            // angle.
            float mix = 1f - Mathf.Exp(-7f * Time.unscaledDeltaTime);
            controller.SetLook(Mathf.LerpAngle(session.Player.transform.eulerAngles.y, yaw, mix), Mathf.LerpAngle(controller.Pitch, pitch, mix));
        }
        void Start()
        {
            // Any exception from validation, including those thrown by Card, becomes a single
            // Fault instead of propagating.
            try
            {
            // Every reference the steps dereference later is checked here; there is no substitute
            // puzzle when one is missing.
            if (!session || !laser || !config || !cards || !bookAction || !bookAction.approach || !bookAction.dotGoal || !bookAction.contact || !bookAction.mechanism || !bookAction.mechanism.contactCollider || !bridgeEntry || !bridgeFar || !exitVolume) throw new InvalidOperationException("Missing authored tutorial references; no automatic puzzle fallback.");
            // Called only for its side effect: Card throws for any enum id without a card, so gaps
            // surface at startup instead of mid-tutorial.
            foreach (TutorialCardId id in Enum.GetValues(typeof(TutorialCardId))) config.Card(id);
            if (config.stateExplanations == null || config.stateExplanations.Length != 5 || cards.stateSprites == null || cards.stateSprites.Length != 5) throw new InvalidOperationException("Exactly five original state sprites and descriptions are required.");
            for (int i=0;i<5;i++) if (!cards.stateSprites[i] || string.IsNullOrWhiteSpace(config.stateExplanations[i])) throw new InvalidOperationException("Missing state sprite/description: " + i);
            bridge = session.Cat.GetComponent<SeldeTor.Presentation.CatAnimationBridge>(); if (!bridge) throw new InvalidOperationException("Native cat animation bridge is missing.");
            // The card UI receives the config's array reference, not a copy.
            cards.stateExplanations = config.stateExplanations;
            // Starts from the same clean state a level reset produces.
            ResetLevelObject();
            }
            catch (Exception e) { Fault("Tutorial configuration invalid: " + e.Message); }
        }
        void Update()
        {
            // Nothing advances after a fault or while the session is not running.
            if (failed || !session || !session.IsRunning) return;
            if (!started)
            {
                // On the first running frame the laser must already be acquired and held;
                // otherwise the tutorial faults instead of waiting.
                if (!laser.Acquired || !laser.Held) { Fault("Tutorial must start with equipped and held laser."); return; }
                started = true; Step = TutorialStep.Intro;
                Show(TutorialCardId.Intro, () => { Step = TutorialStep.Observe; Trace?.Invoke("intro_closed"); });
                return;
            }
            // The crossing is tracked even while cards show, so a crossing made while reading
            // still counts.
            TrackCrossing();
            if (cards.Showing) return;
            switch (Step)
            {
                case TutorialStep.Observe:
                    // Only frames with the cat focused on the garland count. The total is never
                    // reset within a run, so interrupted watching still adds up.
                    if (session.Cat.State == CatState.ObserveGarland || session.Cat.State == CatState.ApproachGarland || session.Cat.State == CatState.PrepareAttack) observation += Time.deltaTime;
                    // Five cards are queued and only the last one's close callback sets
                    // AwaitFirstLaser; cards.Showing keeps this branch from firing again in the
                    // meantime.
                    if (observation >= config.observationSeconds) Sequence(() => Step = TutorialStep.AwaitFirstLaser, TutorialCardId.Danger, TutorialCardId.Health, TutorialCardId.Timer, TutorialCardId.States, TutorialCardId.Laser); break;
                case TutorialStep.AwaitFirstLaser:
                    bool cooperative = laser.IsActive && session.Cat.CurrentDistraction == laser && session.Cat.State == CatState.Distracted;
                    // Cooperative play adds time. Otherwise time drains only while the laser is
                    // not projecting, and holds while it projects elsewhere. With firstPlaySeconds
                    // 0.6: 0.4 s of play, 0.2 s with the laser off, then 0.4 s more reaches 0.6.
                    if (cooperative) playClock += Time.deltaTime; else if (!laser.IsProjecting) playClock = Mathf.Max(0, playClock - Time.deltaTime);
                    // Step moves to ReadingBookHint at once, so the branch cannot succeed twice
                    // before the Success and BookHint cards finish.
                    if (playClock >= config.firstPlaySeconds) { FirstDistractionSucceeded = true; Step = TutorialStep.ReadingBookHint; Trace?.Invoke("first_real_laser_play"); Sequence(() => Step = TutorialStep.AwaitBook, TutorialCardId.Success, TutorialCardId.BookHint); }
                    break;
                case TutorialStep.AwaitBook:
                    // A latched book ends the step, however it got latched.
                    if (bookAction.mechanism.Latched) { Show(TutorialCardId.Bridge, () => Step = TutorialStep.AwaitCrossing); return; }
                    // The request needs the dot near the book, the cat distracted by the laser and
                    // within bookArrivalDistance of the approach point, and no action already
                    // running. nextBookAttempt spaces retries by retryDelay in scaled time.
                    if (Time.time >= nextBookAttempt && !bookAction.Active && bookAction.DotNearBook() && session.Cat.CurrentDistraction == laser && session.Cat.State == CatState.Distracted && Vector3.Distance(session.Cat.transform.position, bookAction.approach.position) <= config.bookArrivalDistance) { nextBookAttempt = Time.time + config.retryDelay; session.Director.Request(bookAction); } break;
                case TutorialStep.AwaitCrossing:
                    // HideCard acts as a holding step while the card is up. The close callback
                    // sets PlayerThreatIntroduced before starting the pursuit, so
                    // CompletePursuitLesson accepts escape events from then on.
                    if (BridgeCrossed && !PlayerThreatIntroduced)
                    {
                        Step = TutorialStep.HideCard;
                        Show(TutorialCardId.Hide, () => { PlayerThreatIntroduced = true; session.Cat.SetPlayerHuntAllowed(true); session.Cat.BeginTutorialPursuit(); Step = TutorialStep.AwaitHide; Trace?.Invoke("player_threat_introduced"); });
                    }
                    else if (PlayerThreatIntroduced) Step = TutorialStep.AwaitHide;
                    break;
                case TutorialStep.AwaitHide:
                    // Poll as a robust fallback in case an alternate cover volume becomes confirmed exactly between cat updates.
                    if (!HidingSucceeded && session.Cat.PlayerHuntAllowed && !session.Cat.IsPursuing && session.Cat.SafeCoverConfirmed) OnPlayerEscaped();
                    // HideCard is reused as the holding step while EscapeSuccess is up.
                    if (HidingSucceeded) { Step = TutorialStep.HideCard; Show(TutorialCardId.EscapeSuccess, () => Step = TutorialStep.AwaitExit); }
                    break;
                case TutorialStep.AwaitExit:
                    // All conditions are checked again when the card closes, because the player
                    // may have left the exit volume while reading; then the step waits for the exit again.
                    if (bookAction.mechanism.Latched && BridgeCrossed && HidingSucceeded && Inside(exitVolume)) { SeldeTor.Presentation.LevelProgress.MarkCompleted(0); Step = TutorialStep.ExitCard; Trace?.Invoke("real_bridge_crossing_and_exit"); Show(TutorialCardId.Complete, () => { if (!bookAction.mechanism.Latched || !BridgeCrossed || !HidingSucceeded || !Inside(exitVolume)) { Step = TutorialStep.AwaitExit; return; } CompletionRequested = true; Step = TutorialStep.Complete; SeldeTor.Presentation.LevelProgress.MarkCompleted(0); Completed?.Invoke(); onCompleted.Invoke(); }); }
                    break;
            }
        }
        void TrackCrossing()
        {
            // Nothing about the crossing is tracked until the book has latched into place.
            if (!bookAction.mechanism.Latched) return;
            if (Inside(bridgeEntry)) entered = true;
            var player = session.Player;
            // A short ray starts just above the feet (0.018 up, 0.065 long, so reaching about
            // 0.047 below the feet), uses layer mask 768 and ignores triggers. It must hit the
            // book's moving root or a child, and the trace fires only on the first touch.
            if (entered && player.Grounded && Physics.Raycast(player.transform.position + Vector3.up * 0.018f, Vector3.down, out var hit, 0.065f, 768, QueryTriggerInteraction.Ignore) && (hit.transform == bookAction.mechanism.movingRoot || hit.transform.IsChildOf(bookAction.mechanism.movingRoot))) { if (!BridgeTouched) Trace?.Invoke("actual_native_book_foot_support"); BridgeTouched = true; }
            // Reaching bridgeFar counts only after standing on the book, so getting there without
            // touching it does not complete the crossing.
            if (!BridgeCrossed && BridgeTouched && player.Grounded && Inside(bridgeFar)) { BridgeCrossed = true; Trace?.Invoke("bridge_crossed_to_far_platform"); }
        }
        /// <summary>
        /// Tests a point just above the player's feet. ClosestPoint returns the point itself when
        /// it lies inside the collider, so a near-zero distance means inside. A missing or disabled
        /// volume is never inside.
        /// </summary>
        bool Inside(Collider volume)
        {
            // The lift is 0.025 or half the body height, whichever is smaller.
            var p = session.Player.transform.position + Vector3.up * Mathf.Min(0.025f, session.Player.Body.height * 0.5f);
            return volume && volume.enabled && Vector3.Distance(volume.ClosestPoint(p), p) < 0.001f;
        }
        void Show(TutorialCardId id, Action done) { cards.Show(config.Card(id), done); Trace?.Invoke("card:" + id); }
        /// <summary>
        /// Cards are shown in order and only the last gets the done callback; an empty id list
        /// shows nothing and never calls done.
        /// </summary>
        void Sequence(Action done, params TutorialCardId[] ids) { for (int i = 0; i < ids.Length; i++) Show(ids[i], i == ids.Length - 1 ? done : null); }
        void Fault(string reason)
        {
            // Only the first reason is kept and logged, and the session enters reading pause so
            // play stops with the error.
            if (failed) return;
            failed = true; ConfigurationError = reason; Debug.LogError("[Tutorial] " + reason, this); if (session) session.SetReadingPause(true);
        }
        public void ResetLevelObject()
        {
            // Runs from Start and on level reset. It hides the timer preview, disables hunting,
            // drops any open card and resets the book.
            var hud = FindAnyObjectByType<GameHUD>(); if (hud) hud.SetTutorialTimerPreview(false);
            if (session && session.Cat) session.Cat.SetPlayerHuntAllowed(false);
            if (cards) cards.CancelImmediate();
            if (bookAction) bookAction.Reset();
            // With started false, the next running Update rechecks the laser and shows Intro
            // again.
            Step = TutorialStep.Intro;
            BridgeTouched = BridgeCrossed = CompletionRequested = FirstDistractionSucceeded = started = entered = HidingSucceeded = PlayerThreatIntroduced = false;
            focusRenderers = null; focusPoint = null;
            observation = playClock = nextBookAttempt = 0;
        }
    }
}
